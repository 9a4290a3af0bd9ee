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
    public sealed partial class WayfarerVirtualTask : IVirtualAgentTask
    {
        public string Id => "VikingFactions.WayfarerVirtual";

        public void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds)
        {
        }
    }
}
