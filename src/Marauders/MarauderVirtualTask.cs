/*
 * Moves an unloaded marauder through its heist states, one time step per call. Arriving walks the
 * ZDO toward its target and then becomes Raiding, Raiding turns to Fleeing once it has lasted too
 * long, and Fleeing walks back to camp, deposits any loot and ends in Holding. Holding raiders are
 * left alone. Only the ZDO's owner advances it, and only while both config switches are on.
 */
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Simulation;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Marauders
{
    /// <summary>
    /// Virtual lifecycle for marauders while their area is unloaded, keyed off the
    /// <c>VF_Raider_*</c> ZDO keys.
    /// </summary>
    public sealed class MarauderVirtualTask : IVirtualAgentTask
    {
        private const float GiveUpSeconds = 180f; // raiding this long -> pack up anyway

        public string Id { get { return "VikingFactions.MarauderVirtual"; } }
        public NpcRoleFlags RequiredRole { get { return NpcRoleFlags.RaiderAny; } }

        public void TickUnloadedZdo(ZDO zdo, NpcRoleFlags roles, float dt)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableMarauderHeists.Value)
            {
                return;
            }
            if (!zdo.IsValid() || !zdo.IsOwner())
            {
                return;
            }
            // A ZDO without the state key reads as Holding and is skipped.
            int state = zdo.GetInt("VF_Raider_State", (int)MarauderState.Holding);
            if (state == (int)MarauderState.Holding)
            {
                return;
            }
            // Without a network instance the clock reads zero.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

            if (state == (int)MarauderState.Arriving)
            {
                Vector3 target = zdo.GetVec3("VF_Raider_TargetPos", zdo.GetPosition());
                // A true result from the terrain move switches the raider to Raiding.
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 4.5f, dt, 14f))
                {
                    RaiderCampDirector.SetState(zdo, (int)MarauderState.Raiding);
                }
            }
            else if (state == (int)MarauderState.Raiding)
            {
                // A missing start time defaults to now, so the gap is zero and the raider never
                // gives up. If the start time is 100 and now is 290, the gap is 190, which exceeds
                // 180, so the raider flees.
                if (now - zdo.GetFloat("VF_Raider_Since", (float)now) > GiveUpSeconds)
                {
                    RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                }
            }
            else if (state == (int)MarauderState.Fleeing)
            {
                // Carrying loot applies the carry speed multiplier.
                bool carrying = zdo.GetInt("VF_Raider_Stolen", 0) > 0;
                // With a multiplier of 0.5, a loaded raider walks at 2.3 instead of 4.6.
                float speed = 4.6f * (carrying ? ModConfig.RaiderCarrySpeedMultiplier.Value : 1f);
                Vector3 camp = zdo.GetVec3("VF_Raider_CampPos", zdo.GetPosition());
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, camp, speed, dt, 6f))
                {
                    // An empty-handed raider reaching camp skips the deposit but is still marked
                    // Holding.
                    if (carrying)
                    {
                        RaiderCampDirector.DepositLoot(zdo); // home: cash out
                    }
                    RaiderCampDirector.SetState(zdo, (int)MarauderState.Holding);
                }
            }
        }

        public void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds) { }
    }
}
