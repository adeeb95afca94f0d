/*
 * Implements the /avq encounter administration commands against the encounter runner system. Each
 * handler reads its parsed arguments by position and looks up the definition or runner by
 * encounter id. It then returns a success or error result rather than throwing. Start and stop act
 * on runners, while status and list only read their state. Resetcooldown either resets a named
 * runner or ray-casts from the caller's eyes to find an altar block entity and reset its mode.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Handles <c>/avq encounter</c> chat commands: start, stop, status, list, resetcooldown.
    /// </summary>
    public class EncounterCommandHandler
    {
        private readonly EncounterRunnerSystem system;
        private readonly ICoreServerAPI sapi;

        public EncounterCommandHandler(EncounterRunnerSystem system, ICoreServerAPI sapi)
        {
            this.system = system;
            this.sapi = sapi;
        }

        /// <summary>Start an encounter by id. Optional second arg is a difficulty id.</summary>
        public TextCommandResult HandleStart(TextCommandCallingArgs args)
        {
            string encounterId = (string)args[0];
            // An omitted difficulty becomes an empty string, which is passed to StartEncounter and
            // shown as '' in the success message.
            string difficultyId = args[1] as string ?? "";

            var def = system.GetDefinition(encounterId);
            if (def == null)
                return TextCommandResult.Error($"Encounter '{encounterId}' not found.");

            var runner = system.GetRunner(encounterId);
            // A runner that is active or cooling down blocks a new start; a missing runner, or one
            // in any other state, lets it proceed.
            if (runner != null && (runner.IsActive || runner.IsOnCooldown))
                return TextCommandResult.Error($"Encounter '{encounterId}' is already active or on cooldown.");

            // Use a block position at player location if available, otherwise origin
            var player = args.Caller.Player as IServerPlayer;
            var participants = new List<string>();
            if (player != null)
            {
                participants.Add(player.PlayerUID);
            }

            // Console callers have no player, so the encounter starts at block 0,0,0 with an empty
            // participant list. Otherwise the caller is the sole participant, at their current
            // block position.
            bool started = system.StartEncounter(
                encounterId,
                player?.Entity?.Pos.AsBlockPos ?? new BlockPos(0, 0, 0),
                difficultyId,
                participants);

            return started
                ? TextCommandResult.Success($"Encounter '{encounterId}' started with difficulty '{difficultyId}'.")
                : TextCommandResult.Error($"Failed to start encounter '{encounterId}'.");
        }

        /// <summary>Stop an encounter by id.</summary>
        public TextCommandResult HandleStop(TextCommandCallingArgs args)
        {
            string encounterId = (string)args[0];

            var runner = system.GetRunner(encounterId);
            // Only the presence of a runner is checked, so Abort is called whatever its current
            // status.
            if (runner == null)
                return TextCommandResult.Error($"Encounter '{encounterId}' is not active.");

            runner.Abort();
            return TextCommandResult.Success($"Encounter '{encounterId}' stopped.");
        }

        /// <summary>Show status of an encounter by id.</summary>
        public TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            string encounterId = (string)args[0];

            var def = system.GetDefinition(encounterId);
            if (def == null)
                return TextCommandResult.Error($"Encounter '{encounterId}' not found.");

            var runner = system.GetRunner(encounterId);
            if (runner == null)
                return TextCommandResult.Success($"Encounter '{encounterId}': Idle (no runner).");

            var sb = new StringBuilder();
            sb.AppendLine($"Encounter: {encounterId}");
            sb.AppendLine($"  Status: {runner.State.status}");
            // currentWaveIndex is zero-based: an index of 2 with 5 total waves prints 3/5.
            sb.AppendLine($"  Wave: {runner.State.currentWaveIndex + 1}/{runner.State.totalWaves}");
            sb.AppendLine($"  Participants: {runner.State.participantUids?.Count ?? 0}");

            if (runner.State.status == EncounterStatus.Cooldown)
            {
                var nowMs  = sapi.World.ElapsedMilliseconds;
                // The cooldown end is compared with World.ElapsedMilliseconds. For example, an end
                // of 900000 at now 300000 leaves 600000 ms, shown as 10.0 minutes. The Max clamp
                // turns an end that has already passed into 0.0.
                long remainMs = runner.State.cooldownEndRealMs > 0
                    ? runner.State.cooldownEndRealMs - nowMs
                    : 0;
                double remainMinutes = System.Math.Max(0, remainMs / 60000.0);
                sb.AppendLine($"  Cooldown: {remainMinutes:F1} minutes left");
            }

            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        /// <summary>List all loaded encounters.</summary>
        public TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            var definitions = system.GetDefinitions();
            if (definitions == null || definitions.Count == 0)
                return TextCommandResult.Success("No encounter definitions loaded.");

            var sb = new StringBuilder();
            sb.AppendLine($"Loaded encounters ({definitions.Count}):");
            foreach (var def in definitions)
            {
                var runner = system.GetRunner(def.encounterId);
                // Definitions without a runner, or with a null state, are listed as Idle.
                string state = runner?.State?.status.ToString() ?? "Idle";
                sb.AppendLine($"  {def.encounterId} [{state}] — {def.difficulties?.Count ?? 0} difficulty(ies)");
            }
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        public TextCommandResult HandleResetCooldown(TextCommandCallingArgs args)
        {
            string encounterId = args[0] as string;

            // With an explicit id, any existing runner is reset without its status being checked.
            if (!string.IsNullOrWhiteSpace(encounterId))
            {
                var runner = system.GetRunner(encounterId);
                if (runner == null)
                    return TextCommandResult.Error($"Encounter '{encounterId}' is not on cooldown.");

                runner.ResetCooldown();
                return TextCommandResult.Success($"Cooldown reset for encounter '{encounterId}'.");
            }

            var player = args.Caller.Player as IServerPlayer;
            var entity = player?.Entity;
            if (entity == null)
                return TextCommandResult.Error("Only players can use this command without an explicit encounter id.");

            var viewDir = entity.Pos.GetViewVector();
            // Normalizing only above a tiny length avoids dividing by a near-zero vector, and the
            // unit vector makes the 6-block reach below exact.
            if (viewDir.Length() > 0.001)
                viewDir.Normalize();

            // The ray starts at the entity position raised by its local eye height and runs 6
            // blocks along the view direction.
            var eyePos = entity.Pos.XYZ.AddCopy(0.0, entity.LocalEyePos.Y, 0.0);
            var rayEnd = eyePos.AddCopy(viewDir.X * 6f, viewDir.Y * 6f, viewDir.Z * 6f);
            BlockSelection blockSel = null;
            EntitySelection entitySel = null;
            // RayTraceForSelection fills both selections by reference. Only the block hit is used;
            // blockSel stays null when no block is selected.
            sapi.World.RayTraceForSelection(eyePos, rayEnd, ref blockSel, ref entitySel);

            var pos = blockSel?.Position;
            if (pos == null)
                return TextCommandResult.Error("Look at an encounter altar block.");

            // The block entity must be an encounter altar control; any other block, or a block
            // without a block entity, is rejected.
            var be = sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityEncounterControl;
            if (be == null)
                return TextCommandResult.Error("Target block is not an encounter altar.");

            // The reset goes through the altar's mode object. MarkDirty(true) then flags the block
            // entity as changed so its new state is saved and sent to clients.
            be.Mode?.ResetCooldown();
            be.MarkDirty(true);
            // An altar without an encounter id is named 'target' in the reply.
            string resetLabel = be.EncounterId ?? "target";
            return TextCommandResult.Success($"Cooldown reset for altar '{resetLabel}' and all linked encounters.");
        }
    }
}
