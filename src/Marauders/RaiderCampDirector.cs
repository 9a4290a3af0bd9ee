/*
 * Keeps a server-side table of raider camps, keyed by a camp id stored on each ZDO, and runs a
 * raid from staging to deposit. TriggerFactionRaid either reoccupies a tracked camp of the chosen
 * faction that still has its spoils chest, or creates camp pieces, a warlord, guards and outriders
 * as new ZDOs. Every one is tagged with the camp id and listed in the camp's record.
 * RegisterCampPiece rebuilds entries from existing ZDOs that carry a camp id. DepositLoot moves a
 * raider's carried loot into the chest located by FindSpoilsChest and then calls RevealCamp, which
 * pins each tracked camp once. ClearAllCamps destroys every listed ZDO and empties the table.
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
    /// <summary>Tracks raider camps server-side: outriders steal, retreat into the tracked camp,
    /// unload into their deposit chest, and—when loot arrives—the camp is pinned on the minimap.</summary>
    public static class RaiderCampDirector
    {
        /// <summary>
        /// One camp's state: its id, its faction, where it stands, which settlement it raids, every
        /// ZDO placed or spawned for it, and whether its map pin has been added.
        /// </summary>
        public sealed class ActiveCampRecord
        {
            public int CampGuid;
            public string FactionId = "";
            public string FactionDisplayName = "";
            public Vector3 CampCenter;
            public Vector3 RaidTargetPos;
            public readonly List<ZDO> Zdos = new List<ZDO>();
            public bool MinimapPinned;
        }

        /// <summary>
        /// Keyed by camp id. Entries come only from camps created here or from registered pieces,
        /// and an entry is removed only by ClearAllCamps.
        /// </summary>
        private static readonly Dictionary<int, ActiveCampRecord> _camps = new Dictionary<int, ActiveCampRecord>();

        /// <summary>
        /// A read-only view of the same live dictionary, so callers see every later change.
        /// </summary>
        public static IReadOnlyDictionary<int, ActiveCampRecord> ActiveCamps => _camps;

        public static void RegisterCampPiece(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return;
            int campGuid = zdo.GetInt("VF_CampGuid");
            // A ZDO with no camp id (0) belongs to no camp and is ignored. Ids generated here
            // start at 100000, so they are never 0.
            if (campGuid == 0) return;
            if (!_camps.TryGetValue(campGuid, out var record))
            {
                // Only the first ZDO seen for a camp id sets the record's faction, centre and
                // target. Missing keys fall back to the marauders faction or to this ZDO's own
                // position. The display name stays Raider when the faction is not registered.
                string factionId = zdo.GetString("VF_Raider_Faction", "marauders");
                string factionDisplayName = "Raider";
                if (RaiderFactionRegistry.TryGetFaction(factionId, out IRaiderFactionDefinition faction))
                    factionDisplayName = faction.DisplayName;

                record = new ActiveCampRecord
                {
                    CampGuid = campGuid,
                    FactionId = factionId,
                    FactionDisplayName = factionDisplayName,
                    CampCenter = zdo.GetVec3("VF_Raider_CampPos", zdo.GetPosition()),
                    RaidTargetPos = zdo.GetVec3("VF_Raider_TargetPos", zdo.GetPosition())
                };
                _camps[campGuid] = record;
            }
            // The Contains check keeps a repeated registration of the same ZDO from being listed
            // twice.
            if (!record.Zdos.Contains(zdo)) record.Zdos.Add(zdo);
        }

        public static void SetState(ZDO zdo, int state)
        {
            zdo.Set("VF_Raider_State", state);
            // Each state change is stamped with the network time, or 0 when no network instance
            // exists, so readers of VF_Raider_Since can tell when the state was entered.
            zdo.Set("VF_Raider_Since", ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f);
        }

        public const int SpoilsChestWidth = 6;
        public const int SpoilsChestHeight = 3;

        /// <summary>Stages a full faction raid: reoccupies a reusable camp of the faction nearby, or finds firm land near
        /// <paramref name="settlementPos"/>, plants the camp kit and spoils chest there, spawns a warlord with camp guards and
        /// sends outriders towards the settlement. Returns false when raids are off or no valid land exists.</summary>
        public static bool TriggerFactionRaid(string factionId, Vector3 settlementPos, out ActiveCampRecord record)
        {
            record = null;
            if (!ModConfig.ModEnabled.Value
                || !ModConfig.EnableMarauderHeists.Value) return false;
            // Only the server stages raids. Clients and scenes without a network get false.
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return false;

            // The requested faction is used only if it is registered and unlocked by global keys.
            // Otherwise a progressive pick among unlocked factions is tried, and false is returned
            // when none qualifies.
            if (!RaiderFactionRegistry.TryGetAvailableFaction(factionId, out IRaiderFactionDefinition faction)
                && !RaiderFactionRegistry.TrySelectProgressiveFaction(out faction)) return false;

            float minDist = ModConfig.CampSpawnMinDistance.Value;
            // The band is kept at least 50 units wide. For example, a minimum of 150 with a
            // configured maximum of 180 yields 150 to 200.
            float maxDist = Mathf.Max(minDist + 50f, ModConfig.CampSpawnMaxDistance.Value);

            // If there is already a camp of this faction nearby with its spoils chest, reoccupy it.
            if (TryFindReusableCampNearby(faction.FactionId, settlementPos, minDist * 0.8f, maxDist * 1.2f, out ActiveCampRecord existingCamp))
            {
                // The reuse search widens the band to 80% and 120% of it, e.g. 120 to 240 for 150
                // to 200. If reoccupying returns false, control falls through to building a new
                // camp.
                if (ReoccupyCamp(existingCamp, faction, settlementPos))
                {
                    record = existingCamp;
                    return true;
                }
            }
            // When no valid land point lies in the band, the method returns false before any ZDO
            // is created.
            if (!HospitalityScanner.FindValidLandPoint(settlementPos, minDist, maxDist, out Vector3 camp)) return false;

            // The integer upper bound is exclusive, so ids run from 100000 to int.MaxValue - 1.
            int campGuid = UnityEngine.Random.Range(100000, int.MaxValue);
            Vector3 outward = settlementPos - camp;
            outward.y = 0f;
            // Flattening y and looking from camp to settlement makes the camp's local +z face the
            // settlement. Every piece offset, piece yaw, warlord post and outrider row is rotated
            // by this.
            Quaternion rot = Quaternion.LookRotation(outward.normalized, Vector3.up);

            var created = new ActiveCampRecord { CampGuid = campGuid, FactionId = faction.FactionId, FactionDisplayName = faction.DisplayName, CampCenter = camp, RaidTargetPos = settlementPos };

            // Camp kit + spoils chest.
            foreach (var piece in faction.CampPieces)
            {
                int hash = piece.PrefabName.GetStableHashCode();
                // Each offset is turned into world space by rot and then dropped to ground height.
                // For example, the marauders' chest at (0, 0, 2.8) lands 2.8 units from the centre
                // on the settlement side.
                Vector3 where = GroundAt(camp + rot * piece.LocalOffset);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(where, hash);
                // Persistent keeps the piece in the saved world. Each piece also gets the camp id
                // so that RegisterCampPiece and FindSpoilsChest can match it later.
                zdo.Persistent = true;
                zdo.SetPrefab(hash);
                zdo.SetRotation(rot * Quaternion.Euler(0f, piece.LocalYawDegrees, 0f));
                zdo.Set("VF_CampGuid", campGuid);
                zdo.Set("VF_CampState", 0);
                zdo.Set("VF_CampLastRaid", (float)ZNet.instance.GetTimeSeconds());

                if (piece.IsSpoilsChest)
                {
                    zdo.Set("VF_IsSpoilsChest", true);
                    zdo.Set(ZDOVars.s_addedDefaultItems, true); // keep the container's default items off the chest
                    SeedBounty(zdo, faction.WarlordBountyTable);
                }
                created.Zdos.Add(zdo);
            }

            // The warlord stands 1.5 units from the centre towards the settlement, in the Holding
            // state like the guards.
            SpawnRaider(faction, faction.WarlordPrefabName, GroundAt(camp + rot * new Vector3(0f, 0f, 1.5f)), rot, campGuid, camp, settlementPos, (int)MarauderState.Holding, created);
            for (int g = 0; g < faction.CampGuardCount; g++)
            {
                // Guards are spaced evenly on a 3.5-unit circle in world axes, not rotated with
                // the camp. With 2 guards the angles are 0 and pi, giving posts 3.5 units along +x
                // and -x.
                float angle = ((float)g / Mathf.Max(1, faction.CampGuardCount)) * Mathf.PI * 2f;
                Vector3 post = GroundAt(camp + new Vector3(Mathf.Cos(angle) * 3.5f, 0f, Mathf.Sin(angle) * 3.5f));
                SpawnRaider(faction, faction.RaiderPrefabName, post, rot, campGuid, camp, settlementPos, (int)MarauderState.Holding, created);
            }

            // Outriders, already inbound.
            int outriders = UnityEngine.Random.Range(faction.MinRaidSize, faction.MaxRaidSize + 1);
            // Random.Range with ints excludes its top value, so the +1 makes the maximum
            // reachable: a faction set to 3 to 4 sends 3 or 4 outriders.
            for (int r = 0; r < outriders; r++)
            {
                // Outriders stand in a row 2 units apart, centred on the camp's axis, 2.5 units
                // behind the centre. They start in the Arriving state.
                Vector3 spawnPos = GroundAt(camp + rot * new Vector3((r - outriders * 0.5f) * 2f, 0f, -2.5f));
                // For 4 outriders the x offsets are (r - 2) * 2, i.e. -4, -2, 0 and 2.
                SpawnRaider(faction, faction.RaiderPrefabName, spawnPos, rot, campGuid, camp, settlementPos, (int)MarauderState.Arriving, created);
            }

            // The record joins the table only after all pieces and raiders exist.
            _camps[campGuid] = created;
            record = created;

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    $"{faction.DisplayName} are marching on your stores!", 0, null);
            VikingFactionsPlugin.Log.LogInfo($"[Camps] '{faction.DisplayName}' camp {campGuid} at {camp:F0}; {outriders} raiders -> {settlementPos:F0}.");
            return true;
        }

        /// <summary>
        /// Returns the first tracked camp of the faction (matched without regard to case) whose
        /// flat distance from the centre lies inside the band and whose spoils chest still exists.
        /// When several camps qualify, the dictionary's iteration order decides which one is
        /// returned.
        /// </summary>
        private static bool TryFindReusableCampNearby(string factionId, Vector3 center, float minDist, float maxDist, out ActiveCampRecord reusable)
        {
            reusable = null;
            float minSq = minDist * minDist;
            float maxSq = maxDist * maxDist;
            foreach (KeyValuePair<int, ActiveCampRecord> kvp in _camps)
            {
                ActiveCampRecord camp = kvp.Value;
                if (!string.Equals(camp.FactionId, factionId, StringComparison.OrdinalIgnoreCase)) continue;

                float d = Utils.DistanceXZ(center, camp.CampCenter);
                // The flat distance is squared here so it can be compared with the squared bounds.
                d *= d;
                if (d < minSq || d > maxSq) continue;

                // Each candidate that passes the faction and distance checks costs a full scan of
                // chest ZDOs in FindSpoilsChest.
                ZDO chest = FindSpoilsChest(camp.CampGuid);
                if (chest != null)
                {
                    reusable = camp;
                    return true;
                }
            }
            return false;
        }

        private static bool ReoccupyCamp(ActiveCampRecord camp, IRaiderFactionDefinition faction, Vector3 targetPos)
        {
            // The camp is re-aimed at the new target. Its centre stays, so only the facing and the
            // target change.
            camp.RaidTargetPos = targetPos;
            Vector3 center = camp.CampCenter;
            Vector3 outward = targetPos - center;
            outward.y = 0f;
            Quaternion rot = Quaternion.LookRotation(outward.normalized, Vector3.up);

            // Drops entries whose ZDO is gone, so the counts below see only live raiders and
            // pieces.
            camp.Zdos.RemoveAll(z => z == null || !z.IsValid());

            ZDO chest = FindSpoilsChest(camp.CampGuid);
            if (chest != null)
            {
                Inventory chestInv = LootStore.LoadChest(chest);
                // Left-over spoils stay in place. Only an emptied chest is refilled from the
                // bounty table.
                if (chestInv.NrOfItems() == 0)
                {
                    SeedBounty(chest, faction.WarlordBountyTable);
                }
                // The camp state and last-raid time are reset on the chest only, not on the other
                // pieces.
                chest.Set("VF_CampState", 0);
                chest.Set("VF_CampLastRaid", (float)ZNet.instance.GetTimeSeconds());
            }

            int existingGuards = 0;
            bool warlordHolds = false;
            for (int i = 0; i < camp.Zdos.Count; i++)
            {
                // The warlord also spawns in Holding; the first Holding warlord is told apart from
                // the guards.
                if (camp.Zdos[i].GetInt("VF_Raider_State", -1) == (int)MarauderState.Holding)
                {
                    // The first Holding ZDO carrying the warlord prefab hash is taken as the
                    // warlord. Every other Holding ZDO, including a second warlord, counts as a
                    // guard. Raiders in any other state are not counted.
                    if (!warlordHolds && camp.Zdos[i].GetPrefab() == faction.WarlordPrefabName.GetStableHashCode()) warlordHolds = true;
                    else existingGuards++;
                }
            }

            // A missing warlord is replaced and the missing guards are added.
            if (!warlordHolds || existingGuards < faction.CampGuardCount)
            {
                if (!warlordHolds) SpawnRaider(faction, faction.WarlordPrefabName, GroundAt(center + rot * new Vector3(0f, 0f, 1.5f)), rot, camp.CampGuid, center, targetPos, (int)MarauderState.Holding, camp);
                // Only the shortfall is spawned; e.g. 2 required and 1 alive gives 1. The circle
                // is divided by the shortfall, so a single new guard goes at angle 0, 3.5 units
                // along +x.
                int guardsToSpawn = Mathf.Max(0, faction.CampGuardCount - existingGuards);
                for (int g = 0; g < guardsToSpawn; g++)
                {
                    float angle = ((float)g / Mathf.Max(1, guardsToSpawn)) * Mathf.PI * 2f;
                    Vector3 post = GroundAt(center + new Vector3(Mathf.Cos(angle) * 3.5f, 0f, Mathf.Sin(angle) * 3.5f));
                    SpawnRaider(faction, faction.RaiderPrefabName, post, rot, camp.CampGuid, center, targetPos, (int)MarauderState.Holding, camp);
                }
            }

            // A fresh group of outriders is added on every reoccupation, alongside any still
            // listed from the earlier raid.
            int outriders = UnityEngine.Random.Range(faction.MinRaidSize, faction.MaxRaidSize + 1);
            for (int r = 0; r < outriders; r++)
            {
                Vector3 spawnPos = GroundAt(center + rot * new Vector3((r - outriders * 0.5f) * 2f, 0f, -2.5f));
                SpawnRaider(faction, faction.RaiderPrefabName, spawnPos, rot, camp.CampGuid, center, targetPos, (int)MarauderState.Arriving, camp);
            }

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    $"{faction.DisplayName} are rearming at their camp and march again!", 0, null);
            VikingFactionsPlugin.Log.LogInfo($"[Camps] Reoccupied '{faction.DisplayName}' camp {camp.CampGuid} at {center:F0}; {outriders} raiders -> {targetPos:F0}.");
            return true;
        }

        private static void SpawnRaider(IRaiderFactionDefinition faction, string prefab, Vector3 pos, Quaternion rot, int campGuid, Vector3 campPos, Vector3 target, int state, ActiveCampRecord rec)
        {
            // When the spawn yields no ZDO, that raider is skipped and not listed.
            ZDO z = VirtualAgentDirector.SpawnVirtualAgentZdo(prefab, pos, rot, NpcRoleFlags.Raider, faction.UsesCustomHumanoidRig);
            if (z == null) return;
            z.Set("VF_CampGuid", campGuid);
            z.Set("VF_Raider_Faction", faction.FactionId);
            // Each raider carries its camp id, faction, target and camp position on its own ZDO.
            // DepositLoot reads the camp id and camp position back from there, and the stolen
            // count starts at 0.
            z.Set("VF_Raider_TargetPos", target);
            z.Set("VF_Raider_CampPos", campPos);
            z.Set("VF_Raider_Stolen", 0);
            z.Set(ZDOVars.s_spawnPoint, campPos); // DespawnInProximity must never cull a raider mid-raid
            SetState(z, state);
            rec.Zdos.Add(z);
        }

        private static Vector3 GroundAt(Vector3 p)
        {
            // Uses the world generator's terrain height at x,z. Without a generator, the given y
            // is kept.
            if (WorldGenerator.instance != null) p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            return p;
        }

        // --- Bounty seeding, loot recovery, camp discovery ---

        private static void SeedBounty(ZDO chestZdo, IReadOnlyList<BountyLootEntry> table)
        {
            // Nothing is written when the table is missing or empty, or when the item database is
            // not loaded, so the chest's stored inventory is left as it was.
            if (table == null || table.Count == 0 || ObjectDB.instance == null) return;
            Inventory inv = LootStore.NewInventory("SpoilsChest");
            for (int i = 0; i < table.Count; i++)
            {
                BountyLootEntry entry = table[i];
                // Each row rolls independently. A Random.value above the chance skips the row, so
                // a chance of 1 always drops and 0.85 drops about 85% of the time.
                if (UnityEngine.Random.value > entry.DropChance) continue;
                // The stack size includes MaxStack, e.g. 35 to 85 coins for the marauders.
                LootStore.AddPrefab(inv, entry.ItemPrefabName, UnityEngine.Random.Range(entry.MinStack, entry.MaxStack + 1));
            }
            // The freshly built inventory is saved to the chest ZDO. Callers invoke this only for
            // a new chest or one found empty.
            LootStore.SaveChest(chestZdo, inv);
        }

        /// <summary>Called on a fleeing raider once it is back at its camp: if it carries stolen goods,
        /// they are unloaded into the camp's deposit chest, its carried loot is reset and the camp is revealed.</summary>
        public static void DepositLoot(ZDO raiderZdo)
        {
            // When the key is missing, the camp position falls back to the raider's own position,
            // and that is where the pin is placed.
            int campGuid = raiderZdo.GetInt("VF_CampGuid");
            Vector3 campPos = raiderZdo.GetVec3("VF_Raider_CampPos", raiderZdo.GetPosition());
            Inventory loot = LootStore.LoadBase64(raiderZdo, "VF_Raider_Loot");
            // A raider carrying nothing changes nothing: there is no chest write and no reveal.
            if (loot.NrOfItems() > 0)
            {
                ZDO stash = FindSpoilsChest(campGuid);
                if (stash != null)
                {
                    // Hand the chest to this server so the write lands authoritatively in its record.
                    stash.SetOwner(ZDOMan.GetSessionID());
                    Inventory inv = LootStore.LoadChest(stash);
                    // MoveAll returns how many stacks did not fit. Those are only logged and are
                    // not kept anywhere.
                    int overflow = LootStore.MoveAll(loot, inv);
                    LootStore.SaveChest(stash, inv);
                    if (overflow > 0) VikingFactionsPlugin.Log.LogWarning($"[Camps] Spoils chest full; {overflow} stolen stack(s) lost.");
                }

                // This runs whether or not a chest was found: the carried loot becomes an empty
                // inventory and the stolen count returns to 0.
                LootStore.SaveBase64(raiderZdo, "VF_Raider_Loot", LootStore.NewInventory("VF_Loot"));
                raiderZdo.Set("VF_Raider_Stolen", 0);

                // Only a raider that actually brought stolen goods home reveals the camp.
                RevealCamp(campGuid, campPos);
            }
        }

        /// <summary>
        /// Pages through every piece_chest ZDO in batches, using the cursor, until the iterator
        /// reports it is done. It returns the first ZDO flagged as a spoils chest with the matching
        /// camp id, or null; a camp id of 0 never matches.
        /// </summary>
        public static ZDO FindSpoilsChest(int campGuid)
        {
            if (ZDOMan.instance == null || campGuid == 0) return null;
            int cursor = 0;
            var found = new List<ZDO>(64);
            bool done;
            do
            {
                found.Clear();
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("piece_chest", found, ref cursor);
                for (int i = 0; i < found.Count; i++)
                {
                    if (found[i].GetBool("VF_IsSpoilsChest", false) && found[i].GetInt("VF_CampGuid", 0) == campGuid)
                        return found[i];
                }
            }
            while (!done);
            return null;
        }

        /// <summary>Pins the raiders' camp on the minimap, once per tracked camp, and announces it.</summary>
        public static void RevealCamp(int campGuid, Vector3 campPos)
        {
            // Tracked camps are pinned once. A camp id missing from the table skips this check, so
            // it gets a generic Raider Camp pin on every call.
            if (_camps.TryGetValue(campGuid, out ActiveCampRecord record))
            {
                if (record.MinimapPinned) return;
                record.MinimapPinned = true;
            }

            if (Minimap.instance != null)
            {
                string title = record != null ? record.FactionDisplayName + " Camp" : "Raider Camp";
                // The pin uses the boss pin type and is saved with the map.
                Minimap.instance.AddPin(campPos, Minimap.PinType.Boss, title, save: true);
            }

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Raiders escaped with your spoils! Their camp is marked on your map.", 0, null);
        }

        /// <summary>Admin: destroys every tracked camp piece and raider and forgets all camps.</summary>
        public static int ClearAllCamps()
        {
            // Counts only the ZDOs that were still valid and were destroyed. The table is emptied
            // even when ZDOMan is missing.
            int removed = 0;
            foreach (ActiveCampRecord camp in _camps.Values)
            {
                for (int i = 0; i < camp.Zdos.Count; i++)
                {
                    ZDO zdo = camp.Zdos[i];
                    if (zdo != null && zdo.IsValid() && ZDOMan.instance != null)
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                        removed++;
                    }
                }
            }
            _camps.Clear();
            return removed;
        }
    }
}
