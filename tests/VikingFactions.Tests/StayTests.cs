/*
 * Tests a wayfarer's stay at a hearth by spawning one through the hospitality scanner and placing
 * its ZDO by hand. The wayfarer arrives and greets the host, eats from a chest, and leaves once
 * the fire is gone. It sleeps in a bed only when the player is not lying in it, sits in a chair
 * and gets up again, and opens a hall door or gives up on a hall without one. It goes hungry when
 * there is no food, and it yields to its AI while a target is close. Each test drives time with
 * `TestWorld.Run` and reads the guest's state, mood and meal time back from the ZDO keys.
 */
using System.Linq;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingFactions.Configuration;
using VikingFactions.Wayfarers;
using Xunit;

namespace VikingFactions.Tests
{
    public class StayTests : GameTest
    {
        /// <summary>
        /// Every fire, chest, hall and guest position is set relative to this point at (0, 20).
        /// </summary>
        private static readonly Vector3 Hearth = new Vector3(0f, 0f, 20f);

        /// <summary>A wayfarer dispatched to the hearth by the mod, put down at (x, z) before it turns live.</summary>
        private static ZDO Guest(float x, float z)
        {
            Assert.True(HospitalityScanner.SpawnWayfarerTowards(TestWorld.Ground(Hearth.x, Hearth.z), 150f, 151f));
            // The newest wayfarer ZDO is taken as the one the scanner just spawned.
            var zdo = TestWorld.Zdos("VF_Wayfarer").Last();
            zdo.SetPosition(TestWorld.Ground(x, z));
            // The guest is read afterwards through its ZDO, and this short run happens after the
            // move.
            TestWorld.Run(0.2f);
            return zdo;
        }

        /// <summary>
        /// Returns -1 while the ZDO has no state stored.
        /// </summary>
        private static int State(ZDO zdo) => zdo.GetInt("VF_WF_State", -1);

        /// <summary>
        /// Back-dates the last meal by exactly one meal interval so a meal is due at once; at time
        /// 1000 with a 600 s interval, the value becomes 400.
        /// </summary>
        private static void MealDue(ZDO zdo) =>
            zdo.Set("VF_WF_LastMeal", (float)ZNet.instance.GetTimeSeconds() - ModConfig.WayfarerMealIntervalSeconds.Value);

        [Fact]
        public void GuestArrivesEatsFromTheChestAndLeavesWhenTheFireIsGone()
        {
            TestWorld.Spawn("fire_pit", Hearth.x, Hearth.z);
            var chest = TestWorld.Chest(3f, 18f, ("Bread", 2), ("Wood", 5));
            var zdo = Guest(0f, -10f);
            // The guest starts 30 m south of the hearth, and 10 s is allowed for it to arrive.
            TestWorld.Run(10f);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            Assert.True(TestWorld.Shown("[Wayfarer] Hail! May a weary traveler share your hearth?"));
            // Arrival moves the AI's spawn point to within 1 m of the hearth.
            Assert.True(Utils.DistanceXZ(TestWorld.Live(zdo).GetBaseAI().m_spawnPoint, Hearth) < 1f);

            MealDue(zdo);
            TestWorld.Run(5f);
            // One of the two Bread is taken, leaving 1, and mood goes from 0 to 1.
            Assert.Equal(1, chest.GetInventory().CountItems("$item_bread"));
            Assert.Equal(1, zdo.GetInt("VF_WF_Mood", 0));
            Assert.True(TestWorld.Shown("[Wayfarer] Grateful for the Bread!"));

            TestWorld.Command("remove fire_pit");
            // With the fire gone, the guest still stays for 50 s, is departing by 70 s, and its
            // ZDO is destroyed within the next 30 s.
            TestWorld.Run(50f);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            TestWorld.Run(20f);
            Assert.Equal((int)WayfarerState.Departing, State(zdo));
            TestWorld.Run(30f);
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void GuestSleepsInABedAtNightAndGetsUpByDay()
        {
            TestWorld.Hall(Hearth.x, Hearth.z);
            var zdo = Guest(-1f, 8f);
            TestWorld.Run(15f);
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));

            // The player lies in the bed: the guest leaves it to them until they get up.
            TestWorld.Command("goto 2.5 22.5");
            // Sets the player's in-bed flag directly, and time of day 0.95 makes it night.
            TestWorld.Player.m_inBed = true;
            TestWorld.Command("tod 0.95");
            TestWorld.Run(20f);
            // While the player occupies the bed, the guest must not lie in it.
            Assert.False(zdo.GetBool(ZDOVars.s_inBed));
            TestWorld.Player.m_inBed = false;
            TestWorld.Run(20f);
            var guest = TestWorld.Live(zdo);
            var bed = TestWorld.Live<Bed>().Single();
            Assert.True(NpcAttachmentController.IsCharacterAttached(guest));
            Assert.True(zdo.GetBool(ZDOVars.s_inBed));
            Assert.True(Utils.DistanceXZ(guest.transform.position, bed.transform.position) < 0.1f);
            // The reservation is checked from the player's side, so true means the guest holds the
            // bed.
            Assert.True(AffordanceRegistry.IsReservedByOther(bed, TestWorld.Player));

            // At time of day 0.5 the guest must leave the bed and release it within one second.
            TestWorld.Command("tod 0.5");
            TestWorld.Run(1f);
            Assert.False(zdo.GetBool(ZDOVars.s_inBed));
            Assert.False(AffordanceRegistry.IsReservedByOther(bed, TestWorld.Player));
        }

        [Fact]
        public void GuestSitsInAFreeChairForAWhileThenGetsUp()
        {
            TestWorld.Hall(Hearth.x, Hearth.z);
            var zdo = Guest(-1f, 8f);
            TestWorld.Run(20f);
            var guest = TestWorld.Live(zdo);
            var chair = TestWorld.Live<Chair>().Single();
            Assert.True(NpcAttachmentController.IsCharacterAttached(guest));
            Assert.True(Utils.DistanceXZ(guest.transform.position, chair.m_attachPoint.position) < 0.1f);
            Assert.True(AffordanceRegistry.IsReservedByOther(chair, TestWorld.Player));

            // Polls once a second for up to 91 s and stops as soon as the guest stands, so the
            // sitting must end within that time.
            for (int i = 0; i < 91 && NpcAttachmentController.IsCharacterAttached(guest); i++) TestWorld.Run(1f);
            Assert.False(NpcAttachmentController.IsCharacterAttached(guest));
            Assert.False(AffordanceRegistry.IsReservedByOther(chair, TestWorld.Player));
        }

        /// <summary>A 24 m by 24 m hall, walls 12 m from the hearth, with a door in the middle of its south wall or none.</summary>
        private static void BigHall(bool door)
        {
            // Each step places 4 m wall pieces at offsets -10, -6, -2, 2, 6 and 10 along every
            // side. The south side skips offsets -2 and 2, leaving the gap that the next pieces
            // fill.
            for (int i = 0; i < 6; i++)
            {
                float along = -10f + i * 4f;
                TestWorld.Spawn("stone_wall_4x2", Hearth.x + along, Hearth.z + 12f);
                TestWorld.Spawn("stone_wall_4x2", Hearth.x - 12f, Hearth.z + along, 90f);
                TestWorld.Spawn("stone_wall_4x2", Hearth.x + 12f, Hearth.z + along, 90f);
                if (i != 2 && i != 3) TestWorld.Spawn("stone_wall_4x2", Hearth.x + along, Hearth.z - 12f);
            }
            TestWorld.Spawn("wood_wall", Hearth.x - 3f, Hearth.z - 12f);
            TestWorld.Spawn("wood_wall", Hearth.x + 3f, Hearth.z - 12f);
            // With a door, it stands at -1 beside a wood wall at +1; without one, a stone wall
            // centred on the gap closes the hall.
            TestWorld.Spawn(door ? "wood_door" : "stone_wall_4x2", Hearth.x - (door ? 1f : 0f), Hearth.z - 12f);
            if (door) TestWorld.Spawn("wood_wall", Hearth.x + 1f, Hearth.z - 12f);
            TestWorld.Spawn("fire_pit", Hearth.x, Hearth.z);
        }

        [Fact]
        public void GuestOpensTheDoorOfAWalledHallButGivesUpOnAHallWithoutOne()
        {
            BigHall(door: true);
            // The guest starts at z = 0, outside the south wall at z = 8.
            var zdo = Guest(3f, -20f);
            TestWorld.Run(25f);
            Assert.True(TestWorld.Live<Door>().Single().IsOpen());
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            // A z above 8 means the guest has passed the south wall into the hall.
            Assert.True(TestWorld.Live(zdo).transform.position.z > Hearth.z - 12f);

            TestWorld.Reset();
            BigHall(door: false);
            zdo = Guest(3f, -20f);
            TestWorld.Run(60f);
            Assert.True(TestWorld.Shown("[Wayfarer] A stout fortress, but barred to wanderers. Safe journeys!"));
            Assert.Equal((int)WayfarerState.Departing, State(zdo));

            // A guest shut inside, which neither gets home nor 35 m from the fire, is removed 45 s after it sets out.
            zdo = Guest(0f, 16f);
            // Forcing the departing state on a guest 4 m from the fire, inside the closed hall,
            // starts the 45 s removal from now.
            zdo.Set("VF_WF_State", (int)WayfarerState.Departing);
            TestWorld.Run(44f);
            Assert.True(zdo.IsValid());
            TestWorld.Run(2f);
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void GuestWithoutFoodGoesHungry()
        {
            TestWorld.Spawn("fire_pit", Hearth.x, Hearth.z);
            TestWorld.Chest(3f, 18f, ("Wood", 5));
            // The guest starts 6 m from the hearth, so 3 s is enough to settle before the meal
            // falls due.
            var zdo = Guest(0f, 14f);
            TestWorld.Run(3f);
            MealDue(zdo);
            TestWorld.Run(60f);
            // The missed meal sets mood to -1, yet the guest stays in hospitality.
            Assert.Equal(-1, zdo.GetInt("VF_WF_Mood", 0));
            Assert.Equal((int)WayfarerState.Hospitality, State(zdo));
            // `TestWorld.Shown` is used as the predicate, so the test passes if any one of the
            // three lines was shown.
            Assert.Contains(new[] { "The larders in this hall are bare...", "My stomach rumbles.", "A warm fire, yet an empty table." }, TestWorld.Shown);
        }

        [Fact]
        public void GuestYieldsToItsAIWhileATargetIsCloseAndDropsAFarOrDeadOne()
        {
            TestWorld.Spawn("fire_pit", Hearth.x, Hearth.z);
            var zdo = Guest(0f, -10f);
            var ai = (MonsterAI)TestWorld.Live(zdo).GetBaseAI();
            var foe = TestWorld.Spawn("Greydwarf", 0f, -20f).GetComponent<Character>();
            // The foe stands about 10 m from the guest; while it is the target, the guest must not
            // move and the target must be kept.
            ai.m_targetCreature = foe;
            Vector3 before = ai.transform.position;
            TestWorld.Run(3f);
            Assert.Equal(before, ai.transform.position);
            Assert.Same(foe, ai.GetTargetCreature());

            // The foe is now about 50 m away, and the guest is forced into the alerted state
            // through reflection.
            foe.transform.position = TestWorld.Ground(0f, 40f);
            typeof(BaseAI).GetMethod("SetAlerted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ai, new object[] { true });
            TestWorld.Run(1f);
            Assert.Null(ai.GetTargetCreature());
            Assert.False(ai.IsAlerted());
            // A far target is dropped along with the alert, and the guest moves on.
            Assert.NotEqual(before, ai.transform.position);

            // A new foe stands 3 m away, so the guest would yield to it as long as it lives.
            foe = TestWorld.Spawn("Greydwarf", ai.transform.position.x, ai.transform.position.z + 3f).GetComponent<Character>();
            ai.m_targetCreature = foe;
            TestWorld.Run(1f);
            before = ai.transform.position;
            // Dead, but not yet taken away.
            typeof(Character).GetField("m_dead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(foe, true);
            TestWorld.Run(0.5f);
            Assert.True(ai.GetTargetCreature() == null);
            Assert.NotEqual(before, ai.transform.position);
        }
    }
}
