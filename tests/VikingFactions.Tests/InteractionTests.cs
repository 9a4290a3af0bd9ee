/*
 * Tests how the player's hover, use, alt-use and give commands reach a wayfarer and what text
 * comes back. Each wayfarer is spawned with its state and mood written straight to VF_WF_State and
 * VF_WF_Mood on its ZDO, so the texts are checked against chosen values rather than simulated
 * ones. Time of day is set with "tod", and hall comfort comes from HospitalityScanner's periodic
 * scan, which the tests wait for by running 15.1 s. Speech pools are read by reflection from the
 * handler's private static string arrays. Gifts the wayfarer does not want, and any use of a
 * marauder, are refused.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingFactions.Wayfarers;
using Xunit;

namespace VikingFactions.Tests
{
    public class InteractionTests : GameTest
    {
        private static Character Wayfarer(int state, int mood, float x = 3f, float z = 0f)
        {
            var go = TestWorld.Spawn("VF_Wayfarer", x, z);
            // State and mood are set right after spawning, so hover and use see the chosen values
            // and not the ones the wayfarer spawned with.
            Set(go.GetComponent<Character>(), state, mood);
            return go.GetComponent<Character>();
        }

        private static void Set(Character npc, int state, int mood)
        {
            TestWorld.ZdoOf(npc).Set("VF_WF_State", state);
            TestWorld.ZdoOf(npc).Set("VF_WF_Mood", mood);
        }

        private static int Mood(Character npc) => TestWorld.ZdoOf(npc).GetInt("VF_WF_Mood", 0);

        /// <summary>
        /// Inventories count items by their shared display name, so the prefab name is mapped to
        /// that name before counting.
        /// </summary>
        private static int Count(string item) =>
            TestWorld.Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>The one line "use" showed, which must be a speech bubble taken from the named pool of the handler.</summary>
        private static void SaysFrom(string pool)
        {
            // If the field is renamed or is not a static field, GetField returns null and the test
            // fails with an exception.
            var lines = (string[])typeof(WayfarerInteractionHandler).GetField(pool, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Assert.Single requires that "use" printed exactly one line, and it must match a pool
            // line with the "[Wayfarer] " prefix.
            var said = Assert.Single(TestWorld.Command("use"));
            Assert.Contains(said, lines.Select(l => "[Wayfarer] " + l));
        }

        [Fact]
        public void TalkInquireAndGiftReachTheHandlerFromThePlayersInteraction()
        {
            // 0.5 is daytime; at 0.9, later in this file, the night-time bed texts appear.
            TestWorld.Command("tod 0.5");
            var npc = Wayfarer(1, -3);
            // Backdating VF_WF_Since by 750 s gives 12.5 minutes, which the report shows as "12
            // minutes", so part minutes are dropped.
            TestWorld.ZdoOf(npc).Set("VF_WF_Since", (float)ZNet.instance.GetTimeSeconds() - 750f);
            TestWorld.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bread"), 2);

            Assert.Equal(new[] { "Wayfarer", "Status: Searching larders for food", "Mood: Hungry (Larders empty)", "[E] Talk", "[Shift+E] Inquire" },
                TestWorld.Command("hover"));

            var talk = Assert.Single(TestWorld.Command("use"));
            Assert.StartsWith("[Wayfarer] ", talk);
            Vector3 toPlayer = (TestWorld.Player.transform.position - npc.transform.position).normalized;
            // A dot product above 0.99 means the wayfarer faces within about 8 degrees of the
            // player.
            Assert.True(Vector3.Dot(npc.transform.forward, toPlayer) > 0.99f, "it turns to the player");

            // Alt-use is the Shift+E inquiry. It returns a raven report whose first line is the
            // header.
            var report = TestWorld.Command("use alt");
            Assert.Equal("[Raven] Wayfarer's Report", report[0]);
            Assert.Contains("Status: Guest at your hearth", report);
            Assert.Contains("Time at Hearth: 12 minutes", report);
            Assert.Contains("Larder & Food: Starving (Needs food in nearby chests)", report);
            Assert.Contains("Rest: Resting by the fire", report);

            var gift = TestWorld.Command("give Bread");
            Assert.Equal("[Wayfarer] Thank you, friend! Bread warms a traveler's soul.", gift[0]);
            Assert.Equal(2, Count("Bread"));
            // Bread raises the mood from -3 to 1, that is by 4.
            Assert.Equal(1, Mood(npc));
        }

        [Fact]
        public void MoodAndStateTextsFollowTheWayfarersValues()
        {
            TestWorld.Command("tod 0.5");
            TestWorld.Run(15.1f); // a scan without a qualifying hall: the hearth counts as cold
            // State 0 is the approaching wayfarer.
            var npc = Wayfarer(0, 0);
            Assert.Contains("Status: Approaching the settlement", TestWorld.Command("hover"));
            Assert.Equal("[Wayfarer] Hail! I saw the smoke of your chimney. May a weary traveler share your hearth for a time?",
                Assert.Single(TestWorld.Command("use")));
            Assert.Contains("Status: Traveling toward your mead hall", TestWorld.Command("use alt"));

            // State 2 with mood -1 gives the departing status and the departing line.
            Set(npc, 2, -1);
            Assert.Contains("Status: Departing the settlement", TestWorld.Command("hover"));
            Assert.Equal("[Wayfarer] The hearth is cold, friend. I must get back on the road before dusk.", Assert.Single(TestWorld.Command("use")));

            // State 1 with mood -1 draws from the hungry pool. With mood 0 and no qualifying hall
            // scanned, the cold pool and the cold-hearth report are used instead.
            Set(npc, 1, -1);
            SaysFrom("_hungryLines");

            Set(npc, 1, 0);
            var hover = TestWorld.Command("hover");
            Assert.Contains("Status: Warming by the hearth", hover);
            Assert.Contains("Mood: Resting traveler", hover);
            SaysFrom("_coldLines");
            var report = TestWorld.Command("use alt");
            Assert.Contains("Hearth Fire: Cold (Fireplace needs wood)", report);
            Assert.Contains("Larder & Food: Rations holding", report);

            TestWorld.Command("tod 0.9");
            Assert.Contains("Status: Seeking a bed for the night", TestWorld.Command("hover"));
            SaysFrom("_noBedLines");
            Assert.Contains("Rest: Weary (Needs an empty bed)", TestWorld.Command("use alt"));
            // Setting the in-bed flag directly on the ZDO switches the status and the rest report
            // to the sleeping texts.
            TestWorld.ZdoOf(npc).Set(ZDOVars.s_inBed, true);
            Assert.Contains("Status: Sleeping in bunk", TestWorld.Command("hover"));
            Assert.Contains("Rest: Resting (Bunk reserved)", TestWorld.Command("use alt"));

            TestWorld.Command("tod 0.5");
            // The wayfarer is destroyed and a hall is built. After the next scan, a new wayfarer
            // with mood 1 reads as content and the report quotes the scanned comfort value.
            ZNetScene.instance.Destroy(npc.gameObject);
            TestWorld.Hall(0, 20);
            TestWorld.Run(15.1f); // the next scan finds the hall
            Assert.True(HospitalityScanner.LastEvaluatedComfort > 0);
            npc = Wayfarer(1, 1);
            Assert.Contains("Mood: Content (Well fed & warm)", TestWorld.Command("hover"));
            SaysFrom("_contentLines");
            report = TestWorld.Command("use alt");
            Assert.Contains($"Hearth Fire: Warm & Sheltered (Comfort {HospitalityScanner.LastEvaluatedComfort})", report);
            Assert.Contains("Larder & Food: Satiated (Well fed from hall larders)", report);
        }

        [Fact]
        public void CoinsAddTwoAndOtherItemsOrCharactersOrAHeldUseAreRefused()
        {
            var npc = Wayfarer(1, -3);
            // A held use gives no output at all.
            Assert.Empty(TestWorld.Command("use hold"));
            // Coins raise the mood from -3 to -1, that is by 2, and leave the player with no
            // coins.
            Assert.Equal("[Wayfarer] A generous gift, chieftain! May your coffers ever overflow.", TestWorld.Command("give Coins")[0]);
            Assert.Equal(0, Count("Coins"));
            Assert.Equal(-1, Mood(npc));

            // An unwanted item is refused by name, stays with the player and leaves the mood
            // unchanged.
            Assert.Equal(new[] { "Wood is not wanted" }, TestWorld.Command("give Wood"));
            Assert.Equal(1, Count("Wood"));
            Assert.Equal(-1, Mood(npc));

            ZNetScene.instance.Destroy(npc.gameObject);
            // The marauder is placed where the wayfarer stood. Hover shows only its name, use
            // prints nothing and gifts are refused.
            TestWorld.Spawn("VF_Marauder", 3, 0);
            Assert.Equal(new[] { "Exile Marauder" }, TestWorld.Command("hover"));
            Assert.Empty(TestWorld.Command("use"));
            Assert.Equal(new[] { "Bread is not wanted" }, TestWorld.Command("give Bread"));
            Assert.Equal(1, Count("Bread"));
        }
    }
}
