using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Simulation;
using VikingFactions.Configuration;

namespace VikingFactions.Wayfarers
{
    /// <summary>
    /// Advances visiting wayfarers while they are unloaded: moves the ZDO along terrain toward the settlement,
    /// lets it linger for a while, then walks it back to its origin and removes it.
    /// </summary>
    public sealed class WayfarerVirtualTask : IVirtualAgentTask
    {
        /// <summary>
        /// 1200 seconds is twenty minutes of world time as a guest before the unloaded wayfarer
        /// departs.
        /// </summary>
        private const float UnattendedStaySeconds = 1200f;

        public string Id => "VikingFactions.WayfarerVirtual";

        public NpcRoleFlags RequiredRole => Configuration.ModConfig.WayfarerRole;

        public void TickUnloadedZdo(ZDO zdo, NpcRoleFlags roles, float dt)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableWayfarers.Value)
            {
                return;
            }

            // Only the owning peer advances the ZDO, so no two peers move or destroy the same
            // wayfarer.
            if (!zdo.IsValid() || !zdo.IsOwner())
            {
                return;
            }

            int state = zdo.GetInt("VF_WF_State", 0);
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

            if (state == 0)
            {
                // If no target is stored, the target is the ZDO's own position.
                Vector3 target = zdo.GetVec3("VF_WF_TargetPos", zdo.GetPosition());
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 3.4f, dt, 8f))
                {
                    zdo.Set("VF_WF_State", 1);
                    // The arrival time starts the stay timer read in state 1 and in the inquiry
                    // report.
                    zdo.Set("VF_WF_Since", (float)now);
                }
            }
            else if (state == 1)
            {
                double since = zdo.GetFloat("VF_WF_Since", (float)now);
                if (now - since > UnattendedStaySeconds)
                {
                    zdo.Set("VF_WF_State", 2);
                }
            }
            else // Departing
            {
                Vector3 origin = zdo.GetVec3("VF_WF_OriginPos", zdo.GetPosition());
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, origin, 3.6f, dt, 8f))
                {
                    if (ZDOMan.instance != null)
                    {
                        // Reaching the origin ends the visit by destroying the ZDO.
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
            }
        }

        public void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds)
        {
        }
    }
}
