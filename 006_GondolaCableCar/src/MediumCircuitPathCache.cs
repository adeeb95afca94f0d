/*
 * Caches each circuit's built loop path by circuit id, tied to the circuit revision, so that a
 * revision change forces exactly one rebuild through MediumCircuitTopology.TryBuild.
 */
using System;
using System.Collections.Generic;

namespace GondolaCableCar;
internal sealed class MediumCircuitPathCache{
    private readonly GondolaCableCarConfig config;
    private readonly Dictionary<string,(long Revision,SmallCircuitPath? Path,string Reason)> entries=new(StringComparer.Ordinal);
    internal int Count=>entries.Count;internal int BuildCount{get;private set;}
    internal MediumCircuitPathCache(GondolaCableCarConfig config){this.config=config;}
    /// <summary>
    /// Failed builds are cached too, as a null path plus a reason, so a broken circuit is not
    /// rebuilt until its revision changes; BuildCount counts rebuilds.
    /// </summary>
    internal bool TryGet(MediumCircuitRecord circuit,out SmallCircuitPath? path,out string reason){if(!entries.TryGetValue(circuit.CircuitId,out var cached)||cached.Revision!=circuit.Revision){MediumCircuitTopology.TryBuild(circuit,out var built,out var failure,config);cached=(circuit.Revision,built,failure);entries[circuit.CircuitId]=cached;BuildCount++;}path=cached.Path;reason=cached.Reason;return path!=null;}
    internal void Remove(string id)=>entries.Remove(id);internal void Clear(){entries.Clear();}
}
