/*
 * Spawns a puff of light smoke at the message's quest giver. It builds a particle effect of 40 to
 * 60 quads with negative gravity, then moves its spawn box onto the giver.
 */
using System;
using ArcanumLib.Particles;
using Vintagestory.API.Server;

namespace VsQuest;

public class SpawnSmokeAction : EntityActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "spawnsmoke";

    protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
    {
        var props = new ParticleEffectBuilder()
            .Count(40, 60)
            .Color(Constants.Colors.SmokeLight)
            .Position(new Vintagestory.API.MathTools.Vec3d(), new Vintagestory.API.MathTools.Vec3d(2, 1, 2))
            .Velocity(new Vintagestory.API.MathTools.Vec3f(-0.25f, 0f, -0.25f), new Vintagestory.API.MathTools.Vec3f(0.25f, 0f, 0.25f))
            .Life(0.6f)
            .Gravity(-0.075f)
            .Size(0.5f, 3f)
            .Quad()
            .Build();

        var questGiver = sapi.World.GetEntityById(message.questGiverId);

        // A missing quest giver throws a QuestException that names the giver and quest ids.
        if(questGiver == null)
        {
            throw new QuestException($"Could not find quest giver with id {message.questGiverId} to spawn smoke for quest {message.questId}");
        }

        // The (-1.5, -0.5, -1.5) offset, combined with the builder's (2, 1, 2) range, spans x and
        // z from -1.5 to +0.5 around the giver.
        props.MinPos = questGiver.Pos.XYZ.AddCopy(-1.5, -0.5, -1.5);
        sapi.World.SpawnParticles(props);
    }
}
