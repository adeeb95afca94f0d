/*
 * Turns per-tick cabin distance and speed into discrete audio cues, such as start, brake begin,
 * tower pass, station entry, stop and lever detent, and passes each to a caller-supplied emit
 * callback. Runtime state is kept per route, keyed ordinally by route id, and remembers whether
 * the cabin was moving and braking, so start, brake and stop cues fire only on the tick where that
 * state changes. One sequence counter is shared by all routes: it numbers every event and feeds
 * the hash-based variant seed. Clear resets both the states and the counter, while Remove drops
 * only one route's state. Within a ProcessTick call, cues are emitted in the order start, brake
 * begin, crossed nodes, stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GondolaCableCar;

/// <summary>Derives discrete route audio cues from cabin motion without audio framework state.</summary>
internal sealed class GondolaRouteAudioState
{
   /// <summary>
   /// Edge-detection memory for one route, created on first use by GetOrCreate.
   /// </summary>
   private sealed class RuntimeState
   {
      internal bool WasMoving;
      internal bool Braking;
      internal double LastDistance;
   }

   private readonly Dictionary<string, RuntimeState> states = new(StringComparer.Ordinal);
   /// <summary>
   /// Incremented before each event, so the first event after construction or Clear gets sequence
   /// 1.
   /// </summary>
   private long sequence;

   /// <summary>
   /// Speed must be strictly above this to count as moving, so a speed of exactly 0.03 counts as
   /// stopped.
   /// </summary>
   internal const double MovingThreshold = 0.03;
   /// <summary>
   /// Distance ahead of a station, in the direction of travel, at which its StationEntry cue fires,
   /// clamped to the ends of the path.
   /// </summary>
   internal const double StationEntryLeadDistance = 6.5;

   internal void ProcessTick(
      RouteRecord route,
      OrderedRoutePath path,
      double oldDistance,
      double oldSpeed,
      double targetSpeed,
      double newDistance,
      double newSpeed,
      int direction,
      Action<RouteAudioEventMessage> emit)
   {
      // On a route's first tick, WasMoving is seeded from oldSpeed, so a cabin that is already
      // moving (oldSpeed 0.5, newSpeed 0.5) emits no Start.
      var state = GetOrCreate(route.RouteId, oldSpeed, oldDistance);
      bool wasMoving = state.WasMoving;
      bool isMoving = newSpeed > MovingThreshold;
      if (!wasMoving && isMoving)
      {
         Emit(route.RouteId, RouteAudioEventType.Start, string.Empty, oldSpeed, false, emit);
      }

      const double BrakeDeceleration = 0.005;
      // Braking needs a moving cabin, a target more than 0.005 below the old speed and an actual
      // drop of more than 0.0001: old 1.0, target 0.9, new 0.98 brakes, but target 0.997 does not.
      bool braking = oldSpeed > MovingThreshold && targetSpeed < oldSpeed - BrakeDeceleration && newSpeed < oldSpeed - 0.0001;
      // BrakeBegin fires only on the rising edge, and storing the flag every tick lets it fire
      // again after braking ends.
      if (braking && !state.Braking)
      {
         Emit(route.RouteId, RouteAudioEventType.BrakeBegin, string.Empty, oldSpeed, false, emit);
      }
      state.Braking = braking;

      // A direction of 0, or a move of 0.00001 or less, skips node crossing checks.
      if (direction != 0 && Math.Abs(newDistance - oldDistance) > 0.00001)
      {
         EmitCrossedNodes(route.RouteId, path, oldDistance, newDistance, direction, oldSpeed, emit);
      }

      // Stop comes after that tick's crossing cues and clears Braking, so the next deceleration
      // can emit BrakeBegin again.
      if (wasMoving && !isMoving)
      {
         Emit(route.RouteId, RouteAudioEventType.Stop, string.Empty, oldSpeed, false, emit);
         state.Braking = false;
      }
      state.WasMoving = isMoving;
      state.LastDistance = newDistance;
   }

   /// <summary>
   /// Always emits BrakeBegin and then Stop, both abrupt and tagged with the node, whatever the
   /// current state, then marks the route stopped so that the next moving tick emits Start.
   /// </summary>
   internal void EmitManualStop(
      RouteRecord route,
      string nodeId,
      double speedBefore,
      Action<RouteAudioEventMessage> emit)
   {
      Emit(route.RouteId, RouteAudioEventType.BrakeBegin, nodeId, speedBefore, true, emit);
      Emit(route.RouteId, RouteAudioEventType.Stop, nodeId, speedBefore, true, emit);
      var state = GetOrCreate(route.RouteId, speedBefore, route.Cabin.DistanceAlongRoute);
      state.WasMoving = false;
      state.Braking = false;
   }

   internal void EmitLeverDetent(RouteRecord route, string nodeId, Action<RouteAudioEventMessage> emit)
   {
      // Reports the cabin's current speed and leaves the runtime state untouched.
      Emit(route.RouteId, RouteAudioEventType.LeverDetent, nodeId, route.Cabin.Speed, false, emit);
   }

   /// <summary>
   /// The shared sequence counter keeps running after a route is removed.
   /// </summary>
   internal void Remove(string routeId) => states.Remove(routeId);

   internal void Clear()
   {
      states.Clear();
      sequence = 0;
   }

   /// <summary>
   /// An existing state is returned unchanged, and speed and distance only seed a new entry.
   /// </summary>
   private RuntimeState GetOrCreate(string routeId, double speed, double distance)
   {
      if (!states.TryGetValue(routeId, out var state))
      {
         state = new RuntimeState
         {
            WasMoving = speed > MovingThreshold,
            LastDistance = distance,
         };
         states[routeId] = state;
      }
      return state;
   }

   /// <summary>
   /// Walks the nodes in travel order, so several nodes crossed in one tick emit in the order they
   /// are reached, and relies on OrderedNodes and CumulativeNodeDistances sharing indexes.
   /// </summary>
   private void EmitCrossedNodes(
      string routeId,
      OrderedRoutePath path,
      double oldDistance,
      double newDistance,
      int direction,
      double speedBefore,
      Action<RouteAudioEventMessage> emit)
   {
      if (direction > 0)
      {
         for (int i = 0; i < path.OrderedNodes.Count; i++)
         {
            var node = path.OrderedNodes[i];
            double point = path.CumulativeNodeDistances[i];
            if (node.Kind == GondolaNodeKind.Station)
            {
               // The entry cue fires a fixed lead distance before the station node.
               double brakingStart = Math.Max(0, point - StationEntryLeadDistance);
               // A station at 20 going forward cues when the cabin passes 13.5.
               if (CrossedForward(oldDistance, newDistance, brakingStart))
               {
                  Emit(routeId, RouteAudioEventType.StationEntry, node.NodeId, speedBefore, false, emit);
               }
            }
            else if (CrossedForward(oldDistance, newDistance, point))
            {
               Emit(routeId, RouteAudioEventType.TowerPass, node.NodeId, speedBefore, false, emit);
            }
         }
      }
      else
      {
         for (int i = path.OrderedNodes.Count - 1; i >= 0; i--)
         {
            var node = path.OrderedNodes[i];
            double point = path.CumulativeNodeDistances[i];
            if (node.Kind == GondolaNodeKind.Station)
            {
               // Going in reverse, the lead is added and clamped to the path length: a station at
               // 100 on a path 103 long cues at 103.
               double brakingStart = Math.Min(path.TotalLength, point + StationEntryLeadDistance);
               if (CrossedReverse(oldDistance, newDistance, brakingStart))
               {
                  Emit(routeId, RouteAudioEventType.StationEntry, node.NodeId, speedBefore, false, emit);
               }
            }
            else if (CrossedReverse(oldDistance, newDistance, point))
            {
               Emit(routeId, RouteAudioEventType.TowerPass, node.NodeId, speedBefore, false, emit);
            }
         }
      }
   }

   /// <summary>
   /// Old must be strictly before the point (less the tolerance) and new at or past it, so a cabin
   /// that stops on the point fires once and not again on later ticks.
   /// </summary>
   private static bool CrossedForward(double oldDistance, double newDistance, double point)
      => oldDistance < point - 0.00001 && newDistance >= point - 0.00001;

   private static bool CrossedReverse(double oldDistance, double newDistance, double point)
      => oldDistance > point + 0.00001 && newDistance <= point + 0.00001;

   private void Emit(
      string routeId,
      RouteAudioEventType eventType,
      string nodeId,
      double speedBefore,
      bool abrupt,
      Action<RouteAudioEventMessage> emit)
   {
      long eventSequence = ++sequence;
      emit(new RouteAudioEventMessage
      {
         RouteId = routeId,
         Sequence = eventSequence,
         EventType = eventType,
         NodeId = nodeId,
         VariantSeed = StableVariantSeed(routeId, nodeId, eventType, eventSequence),
         SpeedBefore = speedBefore,
         Abrupt = abrupt,
      });
   }

   /// <summary>
   /// FNV-1a over the UTF-16 chars of routeId, nodeId, the numeric event type and the sequence,
   /// joined by "|", which gives the same seed for the same inputs on every run.
   /// </summary>
   internal static int StableVariantSeed(
      string routeId,
      string nodeId,
      RouteAudioEventType eventType,
      long eventSequence)
   {
      uint hash = 2166136261;
      void Add(string value)
      {
         foreach (char ch in value)
         {
            hash ^= ch;
            hash *= 16777619;
         }
      }

      Add(routeId);
      Add("|");
      Add(nodeId);
      Add("|");
      Add(((int)eventType).ToString(CultureInfo.InvariantCulture));
      Add("|");
      Add(eventSequence.ToString(CultureInfo.InvariantCulture));
      // Clearing the sign bit keeps the seed in the range 0 to int.MaxValue.
      return unchecked((int)hash) & int.MaxValue;
   }
}
