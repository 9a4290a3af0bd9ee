/*
 * Tests the `vf` cheat command as typed in the console. A full session dispatches a wayfarer,
 * reports hearth comfort with wayfarer and camp counts, places a raid camp and clears its ZDOs.
 * The command is refused without devcommands, prints usage for an unknown subcommand and needs a
 * local player. It also checks that spawning a wayfarer fails at sea.
 */
using System.Linq;
using UnityEngine;
using VikingFactions.Marauders;
using VikingFactions.Wayfarers;
using Xunit;
using static VikingFactions.Tests.TestWorld;

namespace VikingFactions.Tests
{
    public class VfCommandTests : GameTest
    {
        /// <summary>
        /// Builds the exact line that both `vf` and `vf status` print.
        /// </summary>
        private static string Status(int comfort, int wayfarers, int camps) =>
            $"[VikingFactions] Hearth comfort: {comfort}, active wayfarers: {wayfarers}, active camps: {camps}";

        /// <summary>
        /// Distance on the ground plane only; (0, 5, 0) and (3, 0, 4) are 5 apart.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        [Fact]
        public void TypedVfSessionReportsDispatchesPlacesAndClears()
        {
            Vector3 me = TestWorld.Player.transform.position;
            Assert.Equal(new[] { "[VikingFactions] Wayfarer dispatched toward your position." }, Command("vf spawn_wayfarer"));
            var wayfarer = Assert.Single(Zdos(HospitalityScanner.WayfarerPrefabName));
            // The wayfarer appears 60 to 100 m from the player on the ground plane, and its target
            // is the player's exact position.
            Assert.InRange(Flat(wayfarer.GetPosition(), me), 60f, 100f);
            Assert.Equal(me, wayfarer.GetVec3("VF_WF_TargetPos", Vector3.zero));

            // A hall of comfort 4, found by the next scan; its one guest place is taken by the wayfarer already on its way.
            TestWorld.Hall(0, 12);
            // Running 16 s gives the next scan time to find the hall.
            TestWorld.Run(16f);
            Assert.Equal(new[] { Status(4, 1, 0) }, Command("vf"));

            Assert.Contains("[VikingFactions] Exile Marauders camp placed at", Command("vf trigger_raid").Last());
            Assert.Equal(new[] { Status(4, 1, 1) }, Command("vf status"));

            // The camp ZDOs that are still valid are gathered before clearing, so their count must
            // match the number in the clear message.
            var campZdos = RaiderCampDirector.ActiveCamps.Values.SelectMany(c => c.Zdos).Where(z => z.IsValid()).ToList();
            Assert.NotEmpty(campZdos);
            Assert.Equal(new[] { $"[VikingFactions] Destroyed {campZdos.Count} camp/raider ZDOs." }, Command("vf clear_camps"));
            Assert.All(campZdos, z => Assert.False(z.IsValid()));
            Assert.Equal(new[] { Status(4, 1, 0) }, Command("vf status"));
        }

        [Fact]
        public void VfIsRefusedBeforeDevcommandsShowsUsageAndNeedsALocalPlayer()
        {
            global::Console.instance.m_cheat = false;
            // With cheats off, the command prints the refusal and spawns nothing.
            Assert.Equal(new[] { "'vf' is a cheat command; enable devcommands first" }, Command("vf spawn_wayfarer"));
            Assert.Empty(Zdos(HospitalityScanner.WayfarerPrefabName));

            Command("devcommands");
            Assert.Equal(new[] { "Usage: vf spawn_wayfarer | trigger_raid [factionId] | status | clear_camps" }, Command("vf dance"));

            var player = global::Player.m_localPlayer;
            try
            {
                // The local player is removed for this check only, and the finally block restores
                // it so later steps still have a player.
                global::Player.m_localPlayer = null;
                Assert.Equal(new[] { "[VikingFactions] No local player." }, Command("vf trigger_raid"));
                Assert.Empty(RaiderCampDirector.ActiveCamps);
            }
            finally
            {
                global::Player.m_localPlayer = player;
            }
        }

        [Fact]
        public void SpawnWayfarerFindsNoLandAtSea()
        {
            // Moves the player 2000 m out, where the test expects no land for a spawn point.
            Command("goto 2000 0");
            Assert.Equal(new[] { "[VikingFactions] No valid spawn point found." }, Command("vf spawn_wayfarer"));
            Assert.Empty(Zdos(HospitalityScanner.WayfarerPrefabName));
        }
    }
}
