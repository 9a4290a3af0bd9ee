/*
 * Tests the heist cycle of a raider camp. A camp is made with the "vf trigger_raid" command, and
 * one outrider is kept, placed and given a state. The world is then run for simulated seconds
 * while the tests read the raider's state, loot and stolen count back from its ZDO. Loot travels
 * as an inventory saved under "VF_Raider_Loot" and is paid into the camp's spoils chest, which is
 * looked up by camp GUID. The tests cover target choice, stack order, what makes a raider flee,
 * off-screen timing and speed, payout and the map pin, and loot dropped on death.
 */
using System.Linq;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Marauders;
using Xunit;

namespace VikingFactions.Tests
{
    public class HeistTests : GameTest
    {
        /// <summary>
        /// Single throws if the command made no camp or more than one, so each test must begin with
        /// no active camp.
        /// </summary>
        private static RaiderCampDirector.ActiveCampRecord Camp()
        {
            TestWorld.Command("vf trigger_raid");
            return RaiderCampDirector.ActiveCamps.Values.Single();
        }

        /// <summary>One of the camp's outriders, put down at (x, z) in the given state; the other outriders are taken away.</summary>
        private static ZDO Outrider(RaiderCampDirector.ActiveCampRecord camp, float x, float z, MarauderState state)
        {
            // Outriders are the camp ZDOs still in the Arriving state. If there are none, the
            // index below throws.
            var outriders = camp.Zdos.Where(r => r.GetInt("VF_Raider_State", -1) == (int)MarauderState.Arriving).ToList();
            // Skip(1) keeps the first outrider and destroys the rest, so only one raider acts in
            // the test.
            foreach (var other in outriders.Skip(1)) ZDOMan.instance.DestroyZDO(other);
            outriders[0].SetPosition(TestWorld.Ground(x, z));
            RaiderCampDirector.SetState(outriders[0], (int)state);
            return outriders[0];
        }

        /// <summary>
        /// -1 is the default for a ZDO with no state key. Camp pieces have no state, so a filter of
        /// &gt;= 0 keeps only raiders.
        /// </summary>
        private static int State(ZDO zdo) => zdo.GetInt("VF_Raider_State", -1);

        private static Inventory Loot(ZDO zdo) => LootStore.LoadBase64(zdo, "VF_Raider_Loot");

        private static Inventory Spoils(RaiderCampDirector.ActiveCampRecord camp) => LootStore.LoadChest(RaiderCampDirector.FindSpoilsChest(camp.CampGuid));

        /// <summary>A camp guard sent home with three rubies.</summary>
        private static ZDO GuardHomeWithRubies(RaiderCampDirector.ActiveCampRecord camp)
        {
            // IsValid skips ZDOs already destroyed by Outrider.
            var guard = camp.Zdos.First(z => z.IsValid() && State(z) == (int)MarauderState.Holding);
            var loot = LootStore.NewInventory();
            LootStore.AddPrefab(loot, "Ruby", 3);
            LootStore.SaveBase64(guard, "VF_Raider_Loot", loot);
            // The stolen count and the Fleeing state are set together with the loot, so the guard
            // heads home carrying something to pay out.
            guard.Set("VF_Raider_Stolen", 1);
            RaiderCampDirector.SetState(guard, (int)MarauderState.Fleeing);
            return guard;
        }

        [Fact]
        public void OutridersStealFromTheSettlementAndBringTheLootToTheirSpoilsChest()
        {
            // The counts at the camp are read before the run, so the asserts compare increases
            // against the three rubies in this chest and the 50 stocked coins.
            var chest = TestWorld.Chest(20f, 0f, ("Ruby", 3));
            var camp = Camp();
            int coinsAtCamp = Spoils(camp).CountItems("$item_coins"), rubiesAtCamp = Spoils(camp).CountItems("$item_ruby");
            TestWorld.Command("stock Coins 50");
            // The player keeps more than 7 m from the raiders' way, or they hold off.
            TestWorld.Command("goto 0 -60");

            // 240 simulated seconds is the time the outriders get to march, empty the settlement
            // and get back to the camp.
            TestWorld.Run(240f);
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            Assert.Equal(rubiesAtCamp + 3, Spoils(camp).CountItems("$item_ruby"));
            Assert.Equal(coinsAtCamp + 50, Spoils(camp).CountItems("$item_coins"));
            // Paying out clears each raider's loot, so every raider still alive ends with an empty
            // inventory.
            Assert.All(camp.Zdos.Where(z => z.IsValid() && z.GetInt("VF_Raider_State", -1) >= 0), r => Assert.Equal(0, Loot(r).NrOfItems()));
            // The camp is pinned as a Boss pin only after loot has been paid out. The empty-handed
            // test below shows that nothing is pinned without loot.
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Exile Marauders Camp" && p.m_type == Minimap.PinType.Boss);
            Assert.True(TestWorld.Shown("[Center] Raiders escaped with your spoils! Their camp is marked on your map."));
        }

        [Fact]
        public void RaiderSkipsSpoilsWardedAndBusyChestsForTheNearestFreeOne()
        {
            // With the raider at (30, 0): the spoils chest and the busy chest are 2 m away, the
            // warded chest 35 m (31 m from the guard stone), the free chest 40 m (106 m from the
            // stone) and the farther chest 42 m. The free chest wins by 2 m over the farther one.
            var camp = Camp();
            var spoils = TestWorld.Chest(28f, 0f, ("Coins", 10));
            TestWorld.ZdoOf(spoils).Set("VF_IsSpoilsChest", true);
            var busy = TestWorld.Chest(32f, 0f, ("Coins", 10));
            // m_inUse marks the chest as open, which makes it unavailable.
            busy.m_inUse = true;
            var warded = TestWorld.Chest(30f, 35f, ("Coins", 10));
            TestWorld.Spawn("guard_stone", 30f, 66f);
            var free = TestWorld.Chest(30f, -40f, ("Coins", 10));
            var farther = TestWorld.Chest(-12f, 0f, ("Coins", 10));
            Outrider(camp, 30f, 0f, MarauderState.Raiding);

            // 15 s is enough to walk about 40 m and empty a single stack of 10 coins.
            TestWorld.Run(15f);
            Assert.Equal(0, free.GetInventory().NrOfItems());
            Assert.All(new[] { spoils, busy, warded, farther }, c => Assert.Equal(10, c.GetInventory().CountItems("$item_coins")));
        }

        [Fact]
        public void RaiderTakesTheMostValuableStacksFirstAndFleesWithItsFullLoad()
        {
            var camp = Camp();
            // Of the four stacks, the asserts below show rubies, then coins, then wood being taken
            // while the bread stays, so the order follows value and not the slot order.
            var chest = TestWorld.Chest(30f, 0f, ("Wood", 20), ("Coins", 50), ("Bread", 5), ("Ruby", 3));
            var zdo = Outrider(camp, 31f, 1f, MarauderState.Raiding);
            // After 5 s only the first, most valuable stack has been taken.
            TestWorld.Run(5f);
            Assert.Equal(new[] { "$item_ruby" }, Loot(zdo).GetAllItems().Select(i => i.m_shared.m_name));
            TestWorld.Run(9f);
            Assert.Equal(new[] { "$item_ruby", "$item_coins", "$item_wood" }, Loot(zdo).GetAllItems().Select(i => i.m_shared.m_name));
            // The stolen counter counts stacks, not items: 3 rubies, 50 coins and 20 wood give 3.
            Assert.Equal(3, zdo.GetInt("VF_Raider_Stolen", 0));
            Assert.Equal((int)MarauderState.Fleeing, State(zdo));
            Assert.Equal(new[] { "$item_bread" }, chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            // Carrying sets both the run and jog speed factors to the configured multiplier,
            // checked to 3 decimal places.
            Assert.Equal(ModConfig.RaiderCarrySpeedMultiplier.Value, TestWorld.Live(zdo).GetRunSpeedFactor(), 3);
            Assert.Equal(ModConfig.RaiderCarrySpeedMultiplier.Value, TestWorld.Live(zdo).GetJogSpeedFactor(), 3);
        }

        [Fact]
        public void RaiderHoldsOffNearPlayersAndFleesWhenHurtWhileCarryingOrIdleTooLong()
        {
            var camp = Camp();
            var chest = TestWorld.Chest(30f, 0f, ("Coins", 50), ("Ruby", 3));
            var zdo = Outrider(camp, 31f, 1f, MarauderState.Raiding);
            // The player at (27, 0) is about 4.1 m from the raider at (31, 1), inside the 7 m
            // range that makes it hold off, so both stacks are still there after 10 s.
            TestWorld.Command("goto 27 0");
            TestWorld.Run(10f);
            Assert.Equal(2, chest.GetInventory().NrOfItems());

            // At the origin the player is about 31 m away, so the raider takes one stack within 5
            // s.
            TestWorld.Command("goto 0 0");
            TestWorld.Run(5f);
            Assert.Equal(1, chest.GetInventory().NrOfItems());
            // Damage of 60% of max health while carrying makes the raider flee.
            TestWorld.Live(zdo).Damage(TestWorld.Live(zdo).GetMaxHealth() * 0.6f);
            TestWorld.Run(0.2f);
            Assert.Equal((int)MarauderState.Fleeing, State(zdo));
            // A fleeing raider keeps running even with a player close by.
            Vector3 at = TestWorld.Live(zdo).transform.position;
            TestWorld.Command($"goto {at.x} {at.z + 3f}");
            TestWorld.Run(1f);
            Assert.True(Vector3.Distance(at, TestWorld.Live(zdo).transform.position) > 2f);

            // After Reset there is no chest to rob, so the raider idles. It is still Raiding at 9
            // s but Fleeing by 11 s, empty-handed, which puts the idle limit between the two.
            TestWorld.Reset();
            camp = Camp();
            zdo = Outrider(camp, 31f, 1f, MarauderState.Raiding);
            TestWorld.Run(9f);
            Assert.Equal((int)MarauderState.Raiding, State(zdo));
            TestWorld.Run(2f);
            Assert.Equal((int)MarauderState.Fleeing, State(zdo));
            Assert.Equal(0, Loot(zdo).NrOfItems());
        }

        [Fact]
        public void OffScreenRaiderGivesUpAfterThreeMinutesAndCarryingHomeIsSlowerAndPaysOut()
        {
            // The player at (600, 0) is 200 m from the raider at (400, 0), so the raider stays
            // off-screen and is driven only through its ZDO.
            TestWorld.Command("goto 600 0");
            var camp = Camp();
            var raider = Outrider(camp, 400f, 0f, MarauderState.Raiding);
            // VF_Raider_Since is set 179 s in the past: after 0.5 s the total is 179.5 s and it
            // still raids; after 1 more second it is 180.5 s and it flees, which shows the
            // three-minute limit.
            raider.Set("VF_Raider_Since", (float)ZNet.instance.GetTimeSeconds() - 179f);
            TestWorld.Run(0.5f);
            Assert.Equal((int)MarauderState.Raiding, State(raider));
            TestWorld.Run(1f);
            Assert.Equal((int)MarauderState.Fleeing, State(raider));

            // Empty-handed it runs at 4.6 m/s; with loot at 4.6 times the carry multiplier.
            float Step(ZDO r) { float d = Utils.DistanceXZ(r.GetPosition(), camp.CampCenter); TestWorld.Run(10f); return d - Utils.DistanceXZ(r.GetPosition(), camp.CampCenter); }
            Assert.Equal(46f, Step(raider), 0);
            var loot = LootStore.NewInventory();
            LootStore.AddPrefab(loot, "Ruby", 3);
            LootStore.SaveBase64(raider, "VF_Raider_Loot", loot);
            raider.Set("VF_Raider_Stolen", 1);
            // Putting loot into the ZDO halfway through makes the next 10 s cover 46 m times the
            // carry multiplier.
            Assert.Equal(46f * ModConfig.RaiderCarrySpeedMultiplier.Value, Step(raider), 0);

            int rubies = Spoils(camp).CountItems("$item_ruby");
            // Placed 10 m from the centre, the raider arrives within 2 s. Arriving sets it to
            // Holding, moves the rubies to the chest, empties its loot and resets the stolen count
            // to 0.
            raider.SetPosition(camp.CampCenter + new Vector3(10f, 0f, 0f));
            TestWorld.Run(2f);
            Assert.Equal((int)MarauderState.Holding, State(raider));
            Assert.Equal(rubies + 3, Spoils(camp).CountItems("$item_ruby"));
            Assert.Equal(0, Loot(raider).NrOfItems());
            Assert.Equal(0, raider.GetInt("VF_Raider_Stolen", -1));
            Assert.Single(Minimap.instance.m_pins);

            // A second raider paying out: the camp stays pinned once.
            GuardHomeWithRubies(camp);
            TestWorld.Run(2f);
            Assert.Equal(rubies + 6, Spoils(camp).CountItems("$item_ruby"));
            Assert.Single(Minimap.instance.m_pins);
        }

        [Fact]
        public void EmptyHandedRaiderRevealsNothingAndAKilledOneDropsItsLoot()
        {
            var camp = Camp();
            // The outrider is made Fleeing far away and then moved to 8 m from the centre. It
            // arrives empty-handed, goes back to Holding and adds no pin.
            var zdo = Outrider(camp, 300f, 300f, MarauderState.Fleeing);
            zdo.SetPosition(camp.CampCenter + new Vector3(8f, 0f, 0f));
            TestWorld.Run(2f);
            Assert.Equal((int)MarauderState.Holding, State(zdo));
            Assert.Empty(Minimap.instance.m_pins);

            // With the spoils chest gone, a raider's loot is still wiped and the camp revealed.
            ZDOMan.instance.DestroyZDO(RaiderCampDirector.FindSpoilsChest(camp.CampGuid));
            var guard = GuardHomeWithRubies(camp);
            TestWorld.Run(2f);
            Assert.Equal(0, Loot(guard).NrOfItems());
            Assert.Single(Minimap.instance.m_pins);

            TestWorld.Reset();
            camp = Camp();
            // Fleeing at (30, 0), near the player, the raider becomes a live character. Its loot
            // is saved without setting VF_Raider_Stolen, yet the carry speed still applies.
            zdo = Outrider(camp, 30f, 0f, MarauderState.Fleeing);
            var loot = LootStore.NewInventory();
            LootStore.AddPrefab(loot, "Ruby", 3);
            LootStore.AddPrefab(loot, "Coins", 40);
            LootStore.SaveBase64(zdo, "VF_Raider_Loot", loot);
            TestWorld.Run(0.3f);
            var raider = TestWorld.Live(zdo);
            Assert.Equal(ModConfig.RaiderCarrySpeedMultiplier.Value, raider.GetRunSpeedFactor(), 3);
            Vector3 at = raider.transform.position;
            // Damage equal to its current health kills it.
            raider.Damage(raider.GetHealth());

            var drops = TestWorld.Live<ItemDrop>().ToList();
            // The drops are sorted by name so the check does not depend on spawn order: 40 coins
            // and 3 rubies, each within 1.5 m of where it died. Its saved loot is emptied and its
            // run speed goes back to 1.
            Assert.Equal(new[] { ("$item_coins", 40), ("$item_ruby", 3) },
                drops.Select(d => (d.m_itemData.m_shared.m_name, d.m_itemData.m_stack)).OrderBy(d => d.Item1));
            Assert.All(drops, d => Assert.True(Vector3.Distance(d.transform.position, at) < 1.5f));
            Assert.Equal(0, Loot(zdo).NrOfItems());
            Assert.Equal(1f, raider.GetRunSpeedFactor(), 3);
        }
    }
}
