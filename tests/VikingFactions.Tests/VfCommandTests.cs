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
        private static string Status(int wayfarers, int camps) =>
            $"[VikingFactions] Hearth comfort: {HospitalityScanner.LastEvaluatedComfort}, active wayfarers: {wayfarers}, active camps: {camps}";

        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        [Fact]
        public void TypedVfSessionReportsDispatchesPlacesAndClears()
        {
            Vector3 me = TestWorld.Player.transform.position;
            Assert.Equal(new[] { Status(0, 0) }, Command("vf"));

            Assert.Equal(new[] { "[VikingFactions] Wayfarer dispatched toward your position." }, Command("vf spawn_wayfarer"));

            Assert.Contains("[VikingFactions] Exile Marauders camp placed at", Command("vf trigger_raid").Last());
            Command("setkey defeated_gdking");
            var said = Command("vf trigger_raid draugr").Last();
            var draugr = RaiderCampDirector.ActiveCamps.Values.Single(c => c.FactionId == "draugr");
            Assert.Equal($"[VikingFactions] Draugr Reavers camp placed at {draugr.CampCenter:F0}.", said);
            Assert.InRange(Flat(draugr.CampCenter, me), 250f, 450f);
            Assert.Equal(new[] { Status(1, 2) }, Command("vf status"));

            var campZdos = RaiderCampDirector.ActiveCamps.Values.SelectMany(c => c.Zdos).Where(z => z.IsValid()).ToList();
            Assert.NotEmpty(campZdos);
            Assert.Equal(new[] { $"[VikingFactions] Destroyed {campZdos.Count} camp/raider ZDOs." }, Command("vf clear_camps"));
            Assert.All(campZdos, z => Assert.False(z.IsValid()));
            Assert.Equal(new[] { Status(1, 0) }, Command("vf status"));
        }

        [Fact]
        public void VfIsRefusedBeforeDevcommandsShowsUsageAndNeedsALocalPlayer()
        {
            global::Console.instance.m_cheat = false;
            Assert.Equal(new[] { "'vf' is a cheat command; enable devcommands first" }, Command("vf spawn_wayfarer"));
            Assert.Empty(Zdos(HospitalityScanner.WayfarerPrefabName));

            Command("devcommands");
            Assert.Equal(new[] { "Usage: vf spawn_wayfarer | trigger_raid [factionId] | status | clear_camps" }, Command("vf dance"));

            var player = global::Player.m_localPlayer;
            try
            {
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
        public void SpawnWayfarerHeadsForThePlayerFromLandAndFindsNoneAtSea()
        {
            Command("goto 300 200");
            Vector3 me = TestWorld.Player.transform.position;
            Assert.Equal(new[] { "[VikingFactions] Wayfarer dispatched toward your position." }, Command("vf spawn_wayfarer"));
            var zdo = Assert.Single(Zdos(HospitalityScanner.WayfarerPrefabName));
            Assert.InRange(Flat(zdo.GetPosition(), me), 60f, 100f);
            Assert.True(zdo.GetPosition().y > ZoneSystem.instance.m_waterLevel + 1.2f);
            Assert.Equal((int)WayfarerState.Moving, zdo.GetInt("VF_WF_State", -1));
            Assert.Equal(me, zdo.GetVec3("VF_WF_TargetPos", Vector3.zero));

            Command("goto 2000 0");
            Assert.Equal(new[] { "[VikingFactions] No valid spawn point found." }, Command("vf spawn_wayfarer"));
            Assert.Single(Zdos(HospitalityScanner.WayfarerPrefabName));
        }
    }
}
