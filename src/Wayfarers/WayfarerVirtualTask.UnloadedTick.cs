using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Simulation;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Wayfarers
{
    /// <summary>
    /// Advances wayfarer ZDOs while their area is unloaded. It uses the same state values and ZDO
    /// keys as the live brain module.
    /// </summary>
    public sealed partial class WayfarerVirtualTask : IVirtualAgentTask
    {
        public NpcRoleFlags RequiredRole => NpcRoleFlags.IndependentRaider;

        /// <summary>
        /// The 20-minute stay limit applies only while the wayfarer is unloaded. Loaded wayfarers
        /// depart through neglect instead.
        /// 1200 seconds is twenty minutes of world time as a guest before the unloaded wayfarer
        /// departs.
        /// </summary>
        private const float UnattendedStaySeconds = 1200f; // 20 minutes

        public void TickUnloadedZdo(ZDO zdo, NpcRoleFlags roles, float dt)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableWayfarers.Value) return;
            // Only the owning peer advances the ZDO, so no two peers move or destroy the same
            // wayfarer.
            if (!zdo.IsValid() || !zdo.IsOwner()) return;

            int state = zdo.GetInt("VF_WF_State", 0);
            // Without ZNet, now is 0, and the timing math then runs against time zero.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

            if (state == (int)WayfarerState.Moving)
            {
                // If no target is stored, the target is the ZDO's own position.
                Vector3 target = zdo.GetVec3("VF_WF_TargetPos", zdo.GetPosition());
                // The unloaded walking speeds are 3.4 m/s toward the hearth and 3.6 m/s back to
                // the origin. Arrival is within 8 m.
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 3.4f, dt, 8f))
                {
                    zdo.Set("VF_WF_State", (int)WayfarerState.Hospitality);
                    // The arrival time starts the stay timer read in state 1 and in the inquiry
                    // report.
                    zdo.Set("VF_WF_Since", (float)now);
                }
            }
            else if (state == (int)WayfarerState.Hospitality)
            {
                // Auto-depart if left unattended
                if ((now - zdo.GetFloat("VF_WF_Since", (float)now)) > UnattendedStaySeconds)
                {
                    zdo.Set("VF_WF_State", (int)WayfarerState.Departing);
                }
            }
            else // Departing
            {
                Vector3 origin = zdo.GetVec3("VF_WF_OriginPos", zdo.GetPosition());
                if (VirtualAgentDirector.MoveZdoAlongTerrain(zdo, origin, 3.6f, dt, 8f))
                {
                    // Reaching the origin ends the visit by destroying the ZDO.
                    if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }
    }
}
