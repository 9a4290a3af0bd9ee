/*
 * Defines raider factions as plain data and keeps them in a registry that the camp code queries. A
 * faction names its raider and warlord prefabs, raid and guard sizes, a camp kit of pieces placed
 * relative to the camp centre, a bounty table that fills the spoils chest, and the global keys
 * that gate it. RaiderFactionRegistry stores factions by id, and also by each vanilla event name
 * they claim. It decides availability from the world's global keys and picks a faction weighted
 * toward the most advanced unlocked one. RegisterBuiltInFactions must run before lookups can find
 * the built-in factions.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Wayfarers;
using VikingAI.Profiles;
using VikingAI.Simulation;

namespace VikingFactions.Marauders
{
    /// <summary>
    /// A single piece of a faction's camp kit, placed relative to the camp center.
    /// </summary>
    public readonly struct CampPieceEntry
    {
        /// <summary>
        /// The camp code hashes this name to create the piece's ZDO.
        /// </summary>
        public readonly string PrefabName;
        /// <summary>
        /// Offset in camp space. The camp code rotates it by the camp's facing, so +z points from
        /// the camp towards the settlement it raids.
        /// </summary>
        public readonly Vector3 LocalOffset;
        /// <summary>
        /// Extra yaw, in degrees, added on top of the camp's facing.
        /// </summary>
        public readonly float LocalYawDegrees;
        /// <summary>
        /// Marks the piece that becomes the spoils chest: it is flagged, kept free of default items
        /// and seeded from the bounty table. FindSpoilsChest only searches piece_chest ZDOs, so the
        /// flagged piece is found again only with that prefab.
        /// </summary>
        public readonly bool IsSpoilsChest;

        public CampPieceEntry(string prefabName, Vector3 localOffset, float localYawDegrees = 0f, bool isSpoilsChest = false)
        {
            PrefabName = prefabName;
            LocalOffset = localOffset;
            LocalYawDegrees = localYawDegrees;
            IsSpoilsChest = isSpoilsChest;
        }
    }

    /// <summary>
    /// One row of a faction's bounty table, rolled independently when a spoils chest is seeded.
    /// </summary>
    public readonly struct BountyLootEntry
    {
        public readonly string ItemPrefabName;
        /// <summary>
        /// Both bounds are inclusive when the stack size is rolled.
        /// </summary>
        public readonly int MinStack;
        public readonly int MaxStack;
        /// <summary>
        /// Compared with a random value in 0 to 1. A chance of 1 always drops, and lower values
        /// drop that fraction of the time.
        /// </summary>
        public readonly float DropChance;

        public BountyLootEntry(string itemPrefabName, int minStack, int maxStack, float dropChance = 1f)
        {
            ItemPrefabName = itemPrefabName;
            MinStack = minStack;
            MaxStack = maxStack;
            DropChance = dropChance;
        }
    }

    /// <summary>
    /// Mutable implementation of the faction interface, used for the built-in factions. Its lists
    /// default to empty arrays rather than null, and the sizes default to a 3-to-4 raid with 2
    /// guards.
    /// </summary>
    public sealed class RaiderFactionDefinition : IRaiderFactionDefinition
    {
        public string FactionId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        
        public string RaiderPrefabName { get; set; } = "";
        public string WarlordPrefabName { get; set; } = "";
        public bool UsesCustomHumanoidRig { get; set; }

        /// <summary>
        /// Every required key must be set and no forbidden key may be set for the faction to be
        /// available. The number of required keys also ranks factions in progressive selection.
        /// </summary>
        public IReadOnlyList<string> RequiredGlobalKeys { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ForbiddenGlobalKeys { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The number of outriders is rolled between these two values, both inclusive.
        /// </summary>
        public int MinRaidSize { get; set; } = 3;
        public int MaxRaidSize { get; set; } = 4;
        /// <summary>
        /// Guards are placed in Holding around the camp when it is built, and topped up to this
        /// count when it is reoccupied.
        /// </summary>
        public int CampGuardCount { get; set; } = 2;

        public string[] RaiderDefaultEquipment { get; set; } = Array.Empty<string>();
        public string[] WarlordDefaultEquipment { get; set; } = Array.Empty<string>();

        public IReadOnlyList<CampPieceEntry> CampPieces { get; set; } = Array.Empty<CampPieceEntry>();
        public IReadOnlyList<BountyLootEntry> WarlordBountyTable { get; set; } = Array.Empty<BountyLootEntry>();
        public IReadOnlyList<string> InterceptedVanillaEvents { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Registers and manages all raider factions, resolving global-key availability
    /// and mapping intercepted vanilla events to factions.
    /// </summary>
    public static class RaiderFactionRegistry
    {
        public const string MarauderPrefabName = "VF_Marauder";
        public const string WarlordPrefabName = "VF_Warlord";

        /// <summary>
        /// Both maps ignore case in their keys. The second maps a vanilla event name to the faction
        /// that claims it.
        /// </summary>
        private static readonly Dictionary<string, IRaiderFactionDefinition> _factions = new Dictionary<string, IRaiderFactionDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IRaiderFactionDefinition> _vanillaEventMap = new Dictionary<string, IRaiderFactionDefinition>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterFaction(IRaiderFactionDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.FactionId)) return;
            // A second registration with the same id replaces the first. Null definitions and
            // blank ids are ignored.
            _factions[definition.FactionId] = definition;

            if (definition.InterceptedVanillaEvents != null)
            {
                for (int i = 0; i < definition.InterceptedVanillaEvents.Count; i++)
                {
                    string eventName = definition.InterceptedVanillaEvents[i];
                    if (!string.IsNullOrWhiteSpace(eventName))
                        _vanillaEventMap[eventName] = definition;
                }
            }
        }

        /// <summary>
        /// The id must not be null, because Dictionary rejects null keys.
        /// </summary>
        public static bool TryGetFaction(string factionId, out IRaiderFactionDefinition definition) => _factions.TryGetValue(factionId, out definition);

        public static bool TryGetFactionForVanillaEvent(string eventName, out IRaiderFactionDefinition definition) => _vanillaEventMap.TryGetValue(eventName, out definition);

        /// <summary>
        /// Returns true if all of this faction's required global world keys are satisfied and none of its 
        /// forbidden keys are triggered, ensuring strict tiered world progression.
        /// </summary>
        public static bool IsFactionAvailable(IRaiderFactionDefinition definition)
        {
            if (definition == null) return false;
            // Without a zone system there are no keys to test, so every faction counts as
            // available.
            if (ZoneSystem.instance == null) return true;

            if (definition.RequiredGlobalKeys != null)
            {
                for (int i = 0; i < definition.RequiredGlobalKeys.Count; i++)
                {
                    string key = definition.RequiredGlobalKeys[i];
                    // Blank entries are skipped. A single unset required key makes the faction
                    // unavailable.
                    if (!string.IsNullOrWhiteSpace(key) && !ZoneSystem.instance.GetGlobalKey(key)) return false;
                }
            }

            if (definition.ForbiddenGlobalKeys != null)
            {
                for (int i = 0; i < definition.ForbiddenGlobalKeys.Count; i++)
                {
                    string key = definition.ForbiddenGlobalKeys[i];
                    // A single set forbidden key also makes the faction unavailable.
                    if (!string.IsNullOrWhiteSpace(key) && ZoneSystem.instance.GetGlobalKey(key)) return false;
                }
            }
            return true;
        }

        public static bool TryGetAvailableFaction(string factionId, out IRaiderFactionDefinition definition)
        {
            definition = null;
            // False covers both an unknown id and a known but locked faction, and the out value
            // stays null in both cases.
            if (!TryGetFaction(factionId, out IRaiderFactionDefinition candidate)) return false;
            if (!IsFactionAvailable(candidate)) return false;
            definition = candidate;
            return true;
        }

        /// <summary>
        /// Selects a faction that is currently unlocked in the world. The faction with the most required keys is
        /// preferred; with a 30% chance a random lower-tier faction is chosen instead.
        /// </summary>
        public static bool TrySelectProgressiveFaction(out IRaiderFactionDefinition chosen)
        {
            chosen = null;
            // A new list is built on each call from every registered faction that passes the key
            // checks.
            var availableFactions = new List<IRaiderFactionDefinition>();
            foreach (var faction in _factions.Values)
            {
                if (IsFactionAvailable(faction))
                    availableFactions.Add(faction);
            }

            if (availableFactions.Count == 0) return false;

            // Sorted by required-key count, most first, so index 0 is the furthest-progressed
            // faction. Factions with equal counts can come in either order, because List.Sort is
            // not stable.
            availableFactions.Sort((a, b) =>
            {
                int countA = a.RequiredGlobalKeys?.Count ?? 0;
                int countB = b.RequiredGlobalKeys?.Count ?? 0;
                return countB.CompareTo(countA);
            });

            // A single candidate is always chosen. Otherwise, 30% of calls take a uniformly random
            // index from 1 to Count - 1, never index 0. For example, with three candidates each
            // lower one gets 15% and the top one 70%.
            if (availableFactions.Count > 1 && UnityEngine.Random.value < 0.3f)
            {
                int randomIndex = UnityEngine.Random.Range(1, availableFactions.Count);
                chosen = availableFactions[randomIndex];
            }
            else
            {
                chosen = availableFactions[0];
            }
            return true;
        }

        /// <summary>
        /// A live view of the registered values. Registering a faction while this is being
        /// enumerated invalidates the enumeration.
        /// </summary>
        public static IEnumerable<IRaiderFactionDefinition> GetAllFactions() => _factions.Values;

        /// <summary>
        /// Registers three factions. The marauders need no global keys, while draugr and fulings
        /// each need one boss key.
        /// </summary>
        internal static void RegisterBuiltInFactions()
        {
            // The marauders use the mod's own prefab names with the custom humanoid rig flag; the
            // other two factions use game prefabs without it.
            var marauders = new RaiderFactionDefinition
            {
                FactionId = "marauders",
                DisplayName = "Exile Marauders",
                RaiderPrefabName = RaiderFactionRegistry.MarauderPrefabName,
                WarlordPrefabName = RaiderFactionRegistry.WarlordPrefabName,
                UsesCustomHumanoidRig = true,
                RequiredGlobalKeys = new string[] { },
                ForbiddenGlobalKeys = new string[] { },
                MinRaidSize = 3,
                MaxRaidSize = 4,
                CampGuardCount = 2,
                RaiderDefaultEquipment = new string[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "AxeBronze", "ShieldWood" },
                WarlordDefaultEquipment = new string[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeWolf", "SwordIron", "ShieldBanded" },
                
                CampPieces = new CampPieceEntry[]
                {
                    new CampPieceEntry("bonfire", Vector3.zero, 0f, false),
                    new CampPieceEntry("piece_chest", new Vector3(0f, 0f, 2.8f), 180f, true),
                    new CampPieceEntry("piece_chair02", new Vector3(-2.4f, 0f, 0.5f), 90f, false),
                    new CampPieceEntry("piece_chair02", new Vector3(2.4f, 0f, 0.5f), -90f, false),
                    new CampPieceEntry("piece_banner01", new Vector3(-2.2f, 0f, 3f), 160f, false),
                    new CampPieceEntry("piece_banner01", new Vector3(2.2f, 0f, 3f), -160f, false),
                    new CampPieceEntry("wood_wall_roof_45", new Vector3(0f, 0f, 3.4f), 0f, false),
                    new CampPieceEntry("stake_wall", new Vector3(-4.5f, 0f, 4.5f), 45f, false),
                    new CampPieceEntry("stake_wall", new Vector3(4.5f, 0f, 4.5f), -45f, false),
                    new CampPieceEntry("stake_wall", new Vector3(-5.5f, 0f, 0f), 90f, false),
                    new CampPieceEntry("stake_wall", new Vector3(5.5f, 0f, 0f), -90f, false),
                    new CampPieceEntry("piece_groundtorch_wood", new Vector3(-3f, 0f, -3.5f), 0f, false),
                    new CampPieceEntry("piece_groundtorch_wood", new Vector3(3f, 0f, -3.5f), 0f, false)
                },
                WarlordBountyTable = new BountyLootEntry[]
                {
                    new BountyLootEntry("Coins", 35, 85, 1f),
                    new BountyLootEntry("Ruby", 2, 5, 0.85f),
                    new BountyLootEntry("AmberPearl", 2, 6, 0.85f),
                    new BountyLootEntry("SilverNecklace", 1, 2, 0.65f),
                    new BountyLootEntry("Iron", 4, 10, 0.75f)
                },
                InterceptedVanillaEvents = new string[] { "army_eikthyr", "army_theelder", "skeletons" }
            };
            // This registration also maps army_eikthyr, army_theelder and skeletons to the
            // marauders, so those vanilla event names resolve to this faction.
            RegisterFaction(marauders);

            var draugr = new RaiderFactionDefinition
            {
                FactionId = "draugr",
                DisplayName = "Draugr Reavers",
                RaiderPrefabName = "Draugr",
                WarlordPrefabName = "Draugr_Elite",
                UsesCustomHumanoidRig = false,
                RequiredGlobalKeys = new string[] { "defeated_gdking" },
                ForbiddenGlobalKeys = new string[] { },
                MinRaidSize = 3,
                MaxRaidSize = 4,
                CampGuardCount = 2,
                CampPieces = new CampPieceEntry[]
                {
                    new CampPieceEntry("fire_pit", Vector3.zero, 0f, false),
                    new CampPieceEntry("piece_chest", new Vector3(0f, 0f, 2.6f), 180f, true),
                    new CampPieceEntry("stone_wall_2x1", new Vector3(0f, 0f, 4f), 0f, false),
                    new CampPieceEntry("stone_wall_2x1", new Vector3(-3.2f, 0f, 2.5f), 60f, false),
                    new CampPieceEntry("stone_wall_2x1", new Vector3(3.2f, 0f, 2.5f), -60f, false),
                    new CampPieceEntry("piece_groundtorch_green", new Vector3(-2.6f, 0f, -2.6f), 0f, false),
                    new CampPieceEntry("piece_groundtorch_green", new Vector3(2.6f, 0f, -2.6f), 0f, false)
                },
                WarlordBountyTable = new BountyLootEntry[]
                {
                    new BountyLootEntry("Entrails", 6, 12, 1f),
                    new BountyLootEntry("IronScrap", 6, 14, 0.9f),
                    new BountyLootEntry("Chain", 1, 3, 0.65f),
                    new BountyLootEntry("Coins", 25, 60, 0.85f)
                },
                InterceptedVanillaEvents = new string[] { "army_bonemass" }
            };
            // Draugr require defeated_gdking and claim army_bonemass.
            RegisterFaction(draugr);

            var fulings = new RaiderFactionDefinition
            {
                FactionId = "fulings",
                DisplayName = "Fuling Plunderers",
                RaiderPrefabName = "Goblin",
                WarlordPrefabName = "GoblinBrute",
                UsesCustomHumanoidRig = false,
                RequiredGlobalKeys = new string[] { "defeated_dragon" },
                ForbiddenGlobalKeys = new string[] { },
                MinRaidSize = 4,
                MaxRaidSize = 5,
                CampGuardCount = 3,
                CampPieces = new CampPieceEntry[]
                {
                    new CampPieceEntry("bonfire", Vector3.zero, 0f, false),
                    new CampPieceEntry("piece_chest", new Vector3(0f, 0f, 3f), 180f, true),
                    new CampPieceEntry("stake_wall", new Vector3(-4.2f, 0f, 4.2f), 45f, false),
                    new CampPieceEntry("stake_wall", new Vector3(4.2f, 0f, 4.2f), -45f, false),
                    new CampPieceEntry("stake_wall", new Vector3(-5.2f, 0f, 0f), 90f, false),
                    new CampPieceEntry("stake_wall", new Vector3(5.2f, 0f, 0f), -90f, false),
                    new CampPieceEntry("piece_groundtorch_wood", new Vector3(-3f, 0f, -3.2f), 0f, false),
                    new CampPieceEntry("piece_groundtorch_wood", new Vector3(3f, 0f, -3.2f), 0f, false)
                },
                WarlordBountyTable = new BountyLootEntry[]
                {
                    new BountyLootEntry("BlackMetalScrap", 8, 18, 1f),
                    new BountyLootEntry("Coins", 60, 140, 1f),
                    new BountyLootEntry("Needle", 5, 12, 0.75f),
                    new BountyLootEntry("LinenThread", 4, 10, 0.7f)
                },
                InterceptedVanillaEvents = new string[] { "army_goblin" }
            };
            // Fulings require defeated_dragon, raid with 4 to 5 outriders and keep 3 guards. Once
            // both boss keys are set, draugr and fulings tie at one required key each, so either
            // may lead the sorted list.
            RegisterFaction(fulings);
        }
    }
}
