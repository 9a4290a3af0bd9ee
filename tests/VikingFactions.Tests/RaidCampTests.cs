/*
 * Tests placing a raid camp and choosing its faction. A camp's ZDOs are found by scanning every
 * ZDO for a matching VF_CampGuid. Raiders are told apart from camp pieces by having a
 * VF_Raider_State, and they are counted by prefab hash. The tests cover the placement distance and
 * water level, the pieces taken from the faction definition, the seeded spoils chest, the guard
 * and outrider counts, unlocking factions through global keys with a fallback, a second raid on an
 * existing camp, taking over vanilla events, a faction registered from outside, and refusing raids
 * when not the server.
 */
using System.Linq;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Marauders;
using Xunit;

namespace VikingFactions.Tests
{
    public class RaidCampTests : GameTest
    {
        /// <summary>
        /// This scans all ZDOs and not camp.Zdos, so camp pieces and raiders added later are
        /// included.
        /// </summary>
        private static ZDO[] CampZdos(RaiderCampDirector.ActiveCampRecord camp) =>
            ZDOMan.instance.GetAllZDOs().Where(z => z.GetInt("VF_CampGuid", 0) == camp.CampGuid).ToArray();

        private static int Raiders(RaiderCampDirector.ActiveCampRecord camp, MarauderState state, string prefab) =>
            CampZdos(camp).Count(z => z.GetInt("VF_Raider_State", -1) == (int)state && z.GetPrefab() == prefab.GetStableHashCode());

        /// <summary>
        /// Assert.Single fails when there is no active camp or more than one.
        /// </summary>
        private static RaiderCampDirector.ActiveCampRecord OnlyCamp() => Assert.Single(RaiderCampDirector.ActiveCamps.Values);

        [Fact]
        public void TriggeredRaidStandsUpTheCampWithASeededChestAndItsRaiders()
        {
            Assert.Contains("[VikingFactions] Exile Marauders camp placed at", TestWorld.Command("vf trigger_raid").Last());
            var camp = OnlyCamp();
            RaiderFactionRegistry.TryGetFaction("marauders", out var marauders);
            Vector3 settlement = TestWorld.Player.transform.position;
            // With the default settings the camp lands 250 to 450 m from the player, on ground
            // above water level.
            Assert.InRange(Utils.DistanceXZ(camp.CampCenter, settlement), 250f, 450f);
            Assert.True(camp.CampCenter.y > ZoneSystem.instance.m_waterLevel);

            var kit = CampZdos(camp).Where(z => z.GetInt("VF_Raider_State", -1) < 0).ToArray();
            // Both lists are sorted, so each CampPieces entry must produce exactly one piece, in
            // any order.
            Assert.Equal(marauders.CampPieces.Select(p => p.PrefabName).OrderBy(n => n),
                kit.Select(z => ZNetScene.instance.GetPrefab(z.GetPrefab()).name).OrderBy(n => n));
            Assert.All(kit, z => Assert.True(z.Persistent));
            // The camp faces the settlement: the spoils chest (local +Z) stands between the fire and the settlement.
            var chest = Assert.Single(kit, z => z.GetBool("VF_IsSpoilsChest"));
            // The chest being closer to the settlement than the centre is shows that the camp's
            // local +Z axis was turned toward the settlement.
            Assert.True(Utils.DistanceXZ(chest.GetPosition(), settlement) < Utils.DistanceXZ(camp.CampCenter, settlement));
            var spoils = LootStore.LoadChest(chest);
            Assert.True(spoils.CountItems("$item_coins") >= 35);
            // Every seeded item must come from the faction's bounty table; items are matched by
            // the name of their drop prefab.
            Assert.All(spoils.GetAllItems(), i => Assert.Contains(marauders.WarlordBountyTable, b => b.ItemPrefabName == Utils.GetPrefabName(i.m_dropPrefab)));

            Assert.Equal(1, Raiders(camp, MarauderState.Holding, "VF_Warlord"));
            Assert.Equal(marauders.CampGuardCount, Raiders(camp, MarauderState.Holding, "VF_Marauder"));
            // The guards and the warlord hold the camp, while the outriders number between
            // MinRaidSize and MaxRaidSize.
            Assert.InRange(Raiders(camp, MarauderState.Arriving, "VF_Marauder"), marauders.MinRaidSize, marauders.MaxRaidSize);
            Assert.All(CampZdos(camp).Where(z => z.GetInt("VF_Raider_State", -1) >= 0),
                z => Assert.Equal(settlement, z.GetVec3("VF_Raider_TargetPos", Vector3.zero)));
            Assert.True(TestWorld.Shown("[Center] Exile Marauders are marching on your stores!"));

            // The outriders march on the settlement off-screen.
            var outrider = CampZdos(camp).First(z => z.GetInt("VF_Raider_State", -1) == (int)MarauderState.Arriving);
            float before = Utils.DistanceXZ(outrider.GetPosition(), settlement);
            TestWorld.Run(10f);
            // Running 10 s off-screen must bring the outrider more than 40 m closer, which is at
            // least 4 m/s.
            Assert.True(Utils.DistanceXZ(outrider.GetPosition(), settlement) < before - 40f);
        }

        [Fact]
        public void LockedFactionsFallBackToAnUnlockedOneAndUnlockWithWorldProgress()
        {
            // A locked faction id and an unknown one both fall back to the marauders.
            Assert.Contains("Exile Marauders camp placed at", TestWorld.Command("vf trigger_raid draugr").Last());
            Assert.Contains("Exile Marauders camp placed at", TestWorld.Command("vf trigger_raid nobody").Last());
            // The camps are cleared so the next trigger places a new camp instead of taking over
            // the existing one.
            RaiderCampDirector.ClearAllCamps();

            TestWorld.Command("setkey defeated_gdking");
            Assert.Contains("Draugr Reavers camp placed at", TestWorld.Command("vf trigger_raid draugr").Last());
            // Still locked: the highest unlocked tier, the draugr, or now and then a lower one, comes instead.
            Assert.Matches("(Draugr Reavers|Exile Marauders) camp placed at", TestWorld.Command("vf trigger_raid fulings").Last());

            // Progressive choice never picks the locked fulings; it prefers the highest tier, the draugr, but now and then picks a lower one.
            var picks = Enumerable.Range(0, 40).Select(_ => RaiderFactionRegistry.TrySelectProgressiveFaction(out var f) ? f.FactionId : null).ToList();
            Assert.Equal(new[] { "draugr", "marauders" }, picks.Distinct().OrderBy(p => p));
            Assert.True(picks.Count(p => p == "draugr") > 20);

            // Setting defeated_dragon unlocks the fulings, so they can now be triggered by name.
            TestWorld.Command("setkey defeated_dragon");
            Assert.Contains("Fuling Plunderers camp placed at", TestWorld.Command("vf trigger_raid fulings").Last());
        }

        [Fact]
        public void SecondRaidReoccupiesTheCampReseedsItsChestAndTopsUpItsDefenders()
        {
            TestWorld.Command("vf trigger_raid");
            var camp = OnlyCamp();
            var chest = RaiderCampDirector.FindSpoilsChest(camp.CampGuid);
            // The chest is emptied and one marauder guard is destroyed, so the second raid has to
            // reseed the chest and replace the guard.
            LootStore.SaveChest(chest, LootStore.NewInventory("SpoilsChest"));
            var guard = CampZdos(camp).First(z => z.GetInt("VF_Raider_State", -1) == (int)MarauderState.Holding && z.GetPrefab() == "VF_Marauder".GetStableHashCode());
            ZDOMan.instance.DestroyZDO(guard);
            int outriders = Raiders(camp, MarauderState.Arriving, "VF_Marauder");

            TestWorld.Command("goto 10 10");
            Assert.Contains("Exile Marauders camp placed at", TestWorld.Command("vf trigger_raid").Last());
            // The same record object is reused. Its chest is refilled to at least 35 coins, the
            // guards are back to 2, at least 3 new outriders are added, and the target moves to
            // the ground at (10, 10).
            Assert.Same(camp, OnlyCamp());
            Assert.True(TestWorld.Shown("[Center] Exile Marauders are rearming at their camp and march again!"));
            Assert.True(LootStore.LoadChest(chest).CountItems("$item_coins") >= 35);
            Assert.Equal(1, Raiders(camp, MarauderState.Holding, "VF_Warlord"));
            Assert.Equal(2, Raiders(camp, MarauderState.Holding, "VF_Marauder"));
            Assert.True(Raiders(camp, MarauderState.Arriving, "VF_Marauder") >= outriders + 3);
            Assert.Equal(TestWorld.Ground(10f, 10f), camp.RaidTargetPos);

            // A slain warlord is replaced even when a raider home from a heist makes up for its number.
            ZDOMan.instance.DestroyZDO(CampZdos(camp).First(z => z.GetPrefab() == "VF_Warlord".GetStableHashCode()));
            RaiderCampDirector.SetState(CampZdos(camp).First(z => z.GetInt("VF_Raider_State", -1) == (int)MarauderState.Arriving), (int)MarauderState.Holding);
            TestWorld.Command("vf trigger_raid");
            Assert.Equal(1, Raiders(camp, MarauderState.Holding, "VF_Warlord"));
            Assert.Equal(3, Raiders(camp, MarauderState.Holding, "VF_Marauder"));
        }

        [Fact]
        public void VanillaRaidsBecomeCampsOnlyWhileInterceptionIsOnAndACampCanBePlaced()
        {
            // army_eikthyr maps to the marauders, so the event becomes their camp.
            TestWorld.Command("event army_eikthyr");
            Assert.Equal("marauders", OnlyCamp().FactionId);
            RaiderCampDirector.ClearAllCamps();
            // An unmapped event and a mapped one whose faction is locked get the progressive choice.
            TestWorld.Command("event wolves");
            TestWorld.Command("event army_bonemass");
            Assert.Equal(new[] { "marauders" }, RaiderCampDirector.ActiveCamps.Values.Select(c => c.FactionId).Distinct());
            // No "[Event]" line means neither vanilla event started.
            Assert.False(TestWorld.Shown("[Event]"));

            TestWorld.Command("setkey defeated_gdking");
            TestWorld.Command("event army_bonemass");
            Assert.Contains(RaiderCampDirector.ActiveCamps.Values, c => c.FactionId == "draugr");
            RaiderCampDirector.ClearAllCamps();

            // With interception off, the vanilla event runs and no camp appears. The finally block
            // switches it back so later tests see the default.
            ModConfig.InterceptVanillaRaids.Value = false;
            try
            {
                TestWorld.Command("event army_eikthyr");
                Assert.True(TestWorld.Shown("[Event] army_eikthyr starts"));
                Assert.Empty(RaiderCampDirector.ActiveCamps);
            }
            finally
            {
                ModConfig.InterceptVanillaRaids.Value = true;
            }

            // With the player at (2000, 0), army_theelder runs as a vanilla event and no camp is
            // placed.
            TestWorld.Command("goto 2000 0");
            TestWorld.Command("event army_theelder");
            Assert.True(TestWorld.Shown("[Event] army_theelder starts"));
            Assert.Empty(RaiderCampDirector.ActiveCamps);
        }

        [Fact]
        public void FactionRegisteredByAnotherPlugInIsTriggeredAndIntercepted()
        {
            // Greydwarf is both the raider and the warlord prefab, so counting Greydwarfs in the
            // Holding state gives 1 warlord plus 1 guard, that is 2. MinRaidSize and MaxRaidSize
            // of 2 give exactly 2 outriders, and the bounty of 5 to 5 resin seeds exactly 5.
            RaiderFactionRegistry.RegisterFaction(new RaiderFactionDefinition
            {
                FactionId = "trolls",
                DisplayName = "Forest Trolls",
                RaiderPrefabName = "Greydwarf",
                WarlordPrefabName = "Greydwarf",
                RequiredGlobalKeys = new[] { "test_trolls_awake" },
                MinRaidSize = 2,
                MaxRaidSize = 2,
                CampGuardCount = 1,
                CampPieces = new[] { new CampPieceEntry("fire_pit", Vector3.zero), new CampPieceEntry("piece_chest", new Vector3(0f, 0f, 2f), 0f, true) },
                WarlordBountyTable = new[] { new BountyLootEntry("Resin", 5, 5) },
                InterceptedVanillaEvents = new[] { "foresttrolls" },
            });
            // The faction stays locked until this global key is set.
            TestWorld.Command("setkey test_trolls_awake");

            Assert.Contains("Forest Trolls camp placed at", TestWorld.Command("vf trigger_raid trolls").Last());
            var camp = OnlyCamp();
            Assert.Equal(5, LootStore.LoadChest(RaiderCampDirector.FindSpoilsChest(camp.CampGuid)).CountItems("$item_resin"));
            Assert.Equal(2, Raiders(camp, MarauderState.Holding, "Greydwarf"));
            Assert.Equal(2, Raiders(camp, MarauderState.Arriving, "Greydwarf"));
            RaiderCampDirector.ClearAllCamps();

            // The registered faction's InterceptedVanillaEvents entry sends this event to its
            // camp.
            TestWorld.Command("event foresttrolls");
            Assert.Equal("trolls", OnlyCamp().FactionId);
        }

        [Fact]
        public void RaidsAreRefusedOffTheServer()
        {
            // Raids are refused off the server. The finally block restores the flag so later tests
            // run as the server.
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.Equal(new[] { "[VikingFactions] Raid failed (unknown faction, disabled, not server, or no valid land)." },
                    TestWorld.Command("vf trigger_raid"));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
            }
            Assert.Empty(RaiderCampDirector.ActiveCamps);
        }
    }
}
