/*
 * Builds the humanoid NPC prefabs for the mod's factions by filling a HumanoidPrefabConfig for
 * each and passing it to HumanoidPrefabBuilder.CreateHumanoidNpcPrefab. The wayfarer prefab has
 * fixed rag equipment and the player faction. The marauder and warlord prefabs are built only when
 * the raider registry returns a "marauders" faction, and their equipment lists come from that
 * faction. The plugin subscribes RegisterAll to PrefabManager.OnVanillaPrefabsAvailable, so it
 * runs once vanilla items can be resolved.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using VikingAI.NPC.Prefabs;
using VikingAI.Profiles;
using VikingFactions.Marauders;
using VikingFactions.Wayfarers;

namespace VikingFactions
{
    public static class FactionPrefabs
    {
        /// <summary>
        /// Suppose TryGetFaction fails, for example because the built-in factions were never
        /// registered. Then only VF_Wayfarer is created, and nothing is logged.
        /// </summary>
        public static void RegisterAll()
        {
            // 1. Wayfarers (Friendly AI-controlled villager)
            var wayfarerConfig = new HumanoidPrefabConfig
            {
                PrefabName = "VF_Wayfarer",
                DisplayName = "Wayfarer",
                Faction = Character.Faction.Players,
                Group = "VF_Wayfarers",
                MaxHealth = 90f,
                IsAggravatable = false,
                DefaultItemNames = new[] { "ArmorRagsChest", "ArmorRagsLegs", "CapeDeerHide" },
                BehaviorProfile = AgentBehaviorProfile.CreateVillagerDefault("VF_Wayfarer", NpcRoleFlags.IndependentRaider)
            };
            // The wayfarer is built before the faction lookup and does not depend on it, so it
            // exists even when the marauder branch is skipped.
            HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(wayfarerConfig);

            // 2. Marauders and Warlords
            if (RaiderFactionRegistry.TryGetFaction("marauders", out var marauderFaction))
            {
                // Marauder
                HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(new HumanoidPrefabConfig
                {
                    PrefabName = "VF_Marauder",
                    DisplayName = "Exile Marauder",
                    Faction = Character.Faction.PlainsMonsters,
                    Group = "VF_Marauders",
                    MaxHealth = 160f,
                    IsAggravatable = true,
                    DefaultItemNames = marauderFaction.RaiderDefaultEquipment,
                    BehaviorProfile = AgentBehaviorProfile.CreateVillagerDefault("VF_Marauder", NpcRoleFlags.VikingRaider)
                });

                // Warlord
                HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(new HumanoidPrefabConfig
                {
                    PrefabName = "VF_Warlord",
                    DisplayName = "Marauder Warlord",
                    Faction = Character.Faction.PlainsMonsters,
                    Group = "VF_Marauders",
                    MaxHealth = 700f,
                    IsAggravatable = true,
                    DefaultItemNames = marauderFaction.WarlordDefaultEquipment,
                    BehaviorProfile = AgentBehaviorProfile.CreateVillagerDefault("VF_Warlord", NpcRoleFlags.VikingRaider)
                });
            }
        }
    }
}
