// Stand-in for the VikingAI framework's profiles: role flags, behaviour profiles and the per-prefab / per-instance profile registry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace VikingAI.Profiles
{
    [Flags]
    public enum NpcRoleFlags
    {
        None = 0,
        Villager = 1,
        Guard = 2,
        Trader = 4,
        IndependentRaider = 8,
        VikingRaider = 16,
        Raider = 32,
        RaiderAny = IndependentRaider | VikingRaider | Raider
    }

    public class AgentBehaviorProfile
    {
        public string ProfileId = "";
        public NpcRoleFlags Roles;
        public bool YieldToPlayers = true;
        public bool UseFormationFollowing = true;
        public bool CanTraversePortals = true;
        public bool CanOpenDoors = true;

        public static AgentBehaviorProfile CreateVillagerDefault(string profileId, NpcRoleFlags roles) =>
            new AgentBehaviorProfile { ProfileId = profileId, Roles = roles };

        public AgentBehaviorProfile Clone() => (AgentBehaviorProfile)MemberwiseClone();
    }

    public static class AgentProfileRegistry
    {
        private static readonly Dictionary<int, AgentBehaviorProfile> s_prefabProfiles = new Dictionary<int, AgentBehaviorProfile>();
        private static readonly ConditionalWeakTable<Character, AgentBehaviorProfile> s_instanceProfiles = new ConditionalWeakTable<Character, AgentBehaviorProfile>();

        public static ZNetView GetNView(Character c) => c != null ? c.GetComponent<ZNetView>() : null;

        public static void RegisterPrefabProfile(string prefabName, AgentBehaviorProfile profile) =>
            s_prefabProfiles[prefabName.GetStableHashCode()] = profile;

        /// <summary>The instance's own profile if it has one, else its prefab's; a prefab without one gets a villager default.</summary>
        public static AgentBehaviorProfile GetProfile(Character c)
        {
            if (s_instanceProfiles.TryGetValue(c, out var own)) return own;
            var nview = GetNView(c);
            int prefab = nview != null && nview.IsValid() ? nview.GetZDO().GetPrefab() : Utils.GetPrefabName(c.gameObject).GetStableHashCode();
            if (!s_prefabProfiles.TryGetValue(prefab, out var profile))
            {
                profile = AgentBehaviorProfile.CreateVillagerDefault(Utils.GetPrefabName(c.gameObject), NpcRoleFlags.None);
                s_prefabProfiles[prefab] = profile;
            }
            return profile;
        }

        /// <summary>Gives one character its own profile; with persist the profile id is also kept in its ZDO.</summary>
        public static void SetInstanceProfile(Character c, AgentBehaviorProfile profile, bool persist)
        {
            s_instanceProfiles.AddOrUpdate(c, profile);
            var nview = GetNView(c);
            if (persist && nview != null && nview.IsValid()) nview.GetZDO().Set("vai_profile", profile.ProfileId);
        }
    }
}
