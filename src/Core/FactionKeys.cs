/*
 * Defines the string keys, all prefixed VF_, under which Wayfarer travel state, Marauder camp
 * state and raider lifecycle state are read and written. Readers and writers must share the same
 * constant, since changing a value leaves anything already stored under the old key unread.
 */
namespace VikingFactions.Core
{
    public static class FactionKeys
    {
        // Wayfarer travel state keys
        public const string WfState = "VF_WF_State";
        public const string WfTargetPos = "VF_WF_TargetPos";
        public const string WfOriginPos = "VF_WF_OriginPos";
        public const string WfLastMeal = "VF_WF_LastMeal";
        public const string WfMood = "VF_WF_Mood";
        public const string WfSince = "VF_WF_Since";

        // Marauder camp keys
        public const string CampGuid = "VF_CampGuid";
        public const string CampState = "VF_CampState";
        public const string CampLastRaidTime = "VF_CampLastRaid";
        public const string IsSpoilsChest = "VF_IsSpoilsChest";

        // Marauder raider lifecycle keys
        public const string RaiderState = "VF_Raider_State";
        public const string RaiderTargetPos = "VF_Raider_TargetPos";
        public const string RaiderCampPos = "VF_Raider_CampPos";
        public const string RaiderFaction = "VF_Raider_Faction";
        public const string RaiderStolen = "VF_Raider_Stolen";
        public const string RaiderLoot = "VF_Raider_Loot";
        public const string RaiderSince = "VF_Raider_Since";
    }
}
