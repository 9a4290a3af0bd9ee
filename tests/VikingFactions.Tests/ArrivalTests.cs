/*
 * Checks, against a simulated world whose clock is run forward in seconds, how wayfarer guests are
 * drawn to a player's hall built around a hearth 20 m from the origin. Each test builds a hall or
 * places a guest, runs the clock, then reads the keys on the wayfarer ZDOs (state, origin, target,
 * arrival time) and the comfort score HospitalityScanner computed last. The cases are: a guest
 * that walks in off-screen and later turns live; a comfort cap of one guest per 3 comfort, with
 * spawns spaced by the interval; the conditions that block any spawn; and an off-screen guest that
 * leaves and is removed once home. The arrival interval carries over between tests, so most of
 * them first run out a full interval.
 */
using System.Linq;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Wayfarers;
using Xunit;

namespace VikingFactions.Tests
{
    public class ArrivalTests : GameTest
    {
        private static readonly Vector3 Hearth = new Vector3(0f, 0f, 20f);

        private static ZDO[] Wayfarers() => TestWorld.Zdos("VF_Wayfarer").ToArray();

        /// <summary>
        /// -1 stands for a ZDO that has no state key.
        /// </summary>
        private static int State(ZDO zdo) => zdo.GetInt("VF_WF_State", -1);

        /// <summary>An empty world waits out the arrival interval left by earlier tests, then a hall is built.</summary>
        private static void HallAfterInterval(string fire = "fire_pit")
        {
            TestWorld.Run(ModConfig.WayfarerSpawnIntervalSeconds.Value);
            TestWorld.Hall(Hearth.x, Hearth.z, fire: fire);
        }

        [Fact]
        public void QualifyingHallGetsAWayfarerWhoWalksThereOffScreenAndIsTakenOverLive()
        {
            HallAfterInterval();
            TestWorld.Run(16f);

            // The default fire_pit hall scores exactly the minimum comfort of 4; without its bed
            // it drops to 3, as the cold-hearth test shows.
            Assert.Equal(4, HospitalityScanner.LastEvaluatedComfort);
            var zdo = Assert.Single(Wayfarers());
            Vector3 start = zdo.GetPosition();
            // The spawn origin lies 150 to 280 m from the hearth, measured flat in XZ with height
            // ignored.
            Assert.InRange(Utils.DistanceXZ(zdo.GetVec3("VF_WF_OriginPos", Vector3.zero), Hearth), 150f, 280f);
            Assert.Equal((int)WayfarerState.Moving, State(zdo));
            // The target is the hearth itself, equal to within one decimal place.
            Assert.Equal(0f, Utils.DistanceXZ(zdo.GetVec3("VF_WF_TargetPos", Vector3.zero), Hearth), 1);

            // The player walks away: the hall and the wayfarer are off-screen, the virtual task walks it there.
            TestWorld.Command("goto 600 0");
            // After 10 s off-screen no live instance exists and the virtual walk has closed at
            // least 25 m, so 2.5 m/s or more.
            TestWorld.Run(10f);
            Assert.Null(ZNetScene.instance.FindInstance(zdo));
            Assert.True(Utils.DistanceXZ(zdo.GetPosition(), Hearth) < Utils.DistanceXZ(start, Hearth) - 25f);
            // Within 100 s of the player leaving, the guest stands within 8 m of the hearth and
            // has switched to Hospitality.
            TestWorld.Run(90f);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            Assert.True(Utils.DistanceXZ(zdo.GetPosition(), Hearth) <= 8f);
            // The arrival time is kept to show that going live does not restart the stay.
            float since = zdo.GetFloat("VF_WF_Since", 0f);

            // Back at the hall it becomes a live character; its ZDO keeps the keys the virtual task left.
            TestWorld.Command("goto 0 0");
            // 2 s back near the hall is enough for the scene to create the live instance.
            TestWorld.Run(2f);
            var live = ZNetScene.instance.FindInstance(zdo);
            Assert.NotNull(live);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            Assert.Equal(since, zdo.GetFloat("VF_WF_Since", 0f));
            // The live character and its ZDO count as one guest, not two.
            Assert.Equal(1, HospitalityScanner.CountActiveWayfarers());
        }

        [Fact]
        public void GuestsAreCappedByComfortAndSpacedByTheInterval()
        {
            // hearth 2 + dragon bed 2 + stool 1 + banner 1 + shelter 1 = 7 comfort: room for 7 / 3 = 2 guests.
            HallAfterInterval("hearth");
            TestWorld.Spawn("piece_bed02", 2.5f, 18f);
            TestWorld.Spawn("piece_banner01", -2.5f, 18f);
            TestWorld.Run(16f);
            Assert.Equal(7, HospitalityScanner.LastEvaluatedComfort);
            // Only one guest comes at first, though comfort allows two; the second must wait a
            // full interval.
            Assert.Single(Wayfarers());

            // At 30 s short of an interval after the first spawn there is still one guest; the
            // last 30 s brings the second.
            TestWorld.Run(ModConfig.WayfarerSpawnIntervalSeconds.Value - 30f);
            Assert.Single(Wayfarers());
            TestWorld.Run(30f);
            Assert.Equal(2, Wayfarers().Length);

            // The cap is full; a departing guest no longer counts, so another one comes.
            TestWorld.Run(ModConfig.WayfarerSpawnIntervalSeconds.Value);
            Assert.Equal(2, Wayfarers().Length);
            var guests = Wayfarers();
            guests[0].Set("VF_WF_State", (int)WayfarerState.Departing);
            TestWorld.Run(16f);
            // Exactly one ZDO outside the earlier pair is new, and with the departing one no
            // longer counted the active total is back at 2.
            Assert.Single(Wayfarers(), z => !guests.Contains(z));
            Assert.Equal(2, HospitalityScanner.CountActiveWayfarers());
        }

        [Fact]
        public void NoWayfarerComesToAColdUncoveredPoorOrDistantHearth()
        {
            // The interval is run down once here; the four cases below then follow one another
            // with only a reset between them.
            TestWorld.Run(ModConfig.WayfarerSpawnIntervalSeconds.Value);
            void AssertNobodyComes(string why)
            {
                // Each case gets the same 16 s the other tests give a hall, must score comfort 0
                // and spawn no ZDO, then resets the world.
                TestWorld.Run(16f);
                Assert.True(HospitalityScanner.LastEvaluatedComfort == 0, why);
                Assert.True(Wayfarers().Length == 0, why);
                TestWorld.Reset();
            }

            // Fuel 0 leaves the freshly built hall's fire unlit.
            TestWorld.ZdoOf(TestWorld.Hall(Hearth.x, Hearth.z)).Set(ZDOVars.s_fuel, 0f);
            AssertNobodyComes("unlit fire");

            TestWorld.Hall(Hearth.x, Hearth.z);
            TestWorld.Command("remove wood_roof");
            AssertNobodyComes("no roof and the walls give less than 70% cover");

            TestWorld.Hall(Hearth.x, Hearth.z);
            TestWorld.Command("remove bed");
            AssertNobodyComes("comfort 3 is below the minimum of 4");

            TestWorld.Hall(Hearth.x, Hearth.z);
            // From (0, -45) the fire at (0, 20) is 65 m away, just past the 60 m limit.
            TestWorld.Command("goto 0 -45");
            AssertNobodyComes("the player is more than 60 m from the fire");
        }

        [Fact]
        public void OffScreenGuestLeftAloneDepartsWalksHomeAndIsRemoved()
        {
            // With the player far away, everything below runs as the off-screen task.
            TestWorld.Command("goto 600 0");
            Vector3 origin = TestWorld.Ground(-30f, 20f);
            // Spawned 150 to 160 m out, the guest is then moved onto the hearth and given an
            // origin 30 m west of it, so the walk home is short.
            Assert.True(HospitalityScanner.SpawnWayfarerTowards(Hearth, 150f, 160f));
            var zdo = Assert.Single(Wayfarers());
            zdo.SetPosition(TestWorld.Ground(Hearth.x, Hearth.z));
            zdo.Set("VF_WF_OriginPos", origin);
            zdo.Set("VF_WF_State", (int)WayfarerState.Hospitality);
            // Backdated 1190 s: still Hospitality after 5 s (1195 s) and Departing after 11 s
            // (1201 s), so the stay limit lies between those two values.
            zdo.Set("VF_WF_Since", (float)ZNet.instance.GetTimeSeconds() - 1190f);

            TestWorld.Run(5f);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            TestWorld.Run(6f);
            Assert.Equal((int)WayfarerState.Departing, State(zdo));
            TestWorld.Run(3f);
            Assert.True(zdo.IsValid());
            // 3 s into the walk it is 10 to 28 m from its origin, having covered between 2 and 20
            // m of the 30.
            Assert.InRange(Utils.DistanceXZ(zdo.GetPosition(), origin), 10f, 28f);
            TestWorld.Run(10f);
            // Reaching home removes the ZDO entirely rather than leaving it in a final state.
            Assert.False(zdo.IsValid());
            Assert.Empty(Wayfarers());
        }
    }
}
