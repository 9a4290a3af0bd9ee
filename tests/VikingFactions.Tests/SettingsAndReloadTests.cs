/*
 * Tests that settings are honoured. One test starts a separate example process in a temp folder to
 * show that the settings file is written at the first start and read again at the next. Another
 * changes ModConfig entries at runtime and checks wayfarer spawning, raid triggering and camp
 * distance, then re-initializes ModConfig. The last test saves a world with an off-screen camp and
 * wayfarer, resets, reloads it and checks that the director's indexes come back and that
 * off-screen movement continues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Marauders;
using Xunit;

namespace VikingFactions.Tests
{
    public class SettingsAndReloadTests : GameTest
    {
        /// <summary>Starts the built example in the folder, as a user does, types the lines and returns what it printed.</summary>
        private static string StartExample(string dir, string input)
        {
            // Example.dll is run from the test output folder with the temp folder as its working
            // directory, so its config file is written under that folder.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var example = Process.Start(start);
            example.StandardInput.Write(input);
            // Closing standard input ends the typed lines, so the example can reach the end of its
            // input and exit.
            example.StandardInput.Close();
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child while the test waits for it to exit.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        [Fact]
        public void SettingsFileIsWrittenAtTheFirstStartAndItsEditIsObeyedAtTheNext()
        {
            // A fresh temp folder means the first start finds no settings file and writes one.
            string dir = Directory.CreateTempSubdirectory("vf-settings-").FullName;
            try
            {
                StartExample(dir, "");
                string path = Path.Combine(dir, "BepInEx", "config", "com.vallerex.vikingfactions.cfg");
                var lines = File.ReadAllLines(path);
                Assert.Contains("Enabled = true", lines);

                // Only the exact "Enabled = true" line is switched. The second start must read it,
                // so the raid command fails.
                File.WriteAllLines(path, lines.Select(l => l == "Enabled = true" ? "Enabled = false" : l));
                Assert.Contains("[VikingFactions] Raid failed", StartExample(dir, "devcommands\nvf trigger_raid\n"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FeatureSwitchesAndCampDistancesSetInTheSettingsAreObeyed()
        {
            TestWorld.Hall(0, 12);
            try
            {
                // EnableWayfarers = false: no arrivals at a qualifying hall, while raids still come, within the distances set.
                ModConfig.EnableWayfarers.Value = false;
                ModConfig.CampSpawnMinDistance.Value = 120f;
                ModConfig.CampSpawnMaxDistance.Value = 200f;
                // The run lasts one spawn interval plus 16 s, which covers a hall scan, so a
                // wayfarer would have arrived had the feature been on.
                TestWorld.Run(ModConfig.WayfarerSpawnIntervalSeconds.Value + 16f);
                Assert.Empty(TestWorld.Zdos("VF_Wayfarer"));
                Assert.Contains("camp placed", TestWorld.Command("vf trigger_raid").Last());
                Assert.InRange(Utils.DistanceXZ(RaiderCampDirector.ActiveCamps.Values.Single().CampCenter, TestWorld.Player.transform.position), 120f, 200f);
                RaiderCampDirector.ClearAllCamps();

                // EnableMarauderHeists = false: raids fail and vanilla raids are left alone, while wayfarers arrive.
                ModConfig.EnableWayfarers.Value = true;
                ModConfig.EnableMarauderHeists.Value = false;
                // After wayfarers are switched back on, 16 s is enough for exactly one to arrive
                // while heists stay off.
                TestWorld.Run(16f);
                Assert.Single(TestWorld.Zdos("VF_Wayfarer"));
                Assert.Contains("Raid failed", TestWorld.Command("vf trigger_raid").Last());
                Assert.Contains(TestWorld.Command("event army_eikthyr"), l => l.StartsWith("[Event] army_eikthyr"));
                Assert.Empty(RaiderCampDirector.ActiveCamps);
            }
            finally { ModConfig.Init(TestWorld.Live<VikingFactionsPlugin>().Single().Config); }
        }

        [Fact]
        public void SavedAndReloadedWorldRestoresTheWayfarerAndCampIndexes()
        {
            // A camp and a wayfarer, both out of the player's sight: nothing goes live, so only the restore can index them.
            TestWorld.Command("vf trigger_raid");
            // The wayfarer is spawned while the player stands at (600, 0), out of its sight, and
            // the player then goes back to the origin.
            TestWorld.Command("goto 600 0");
            TestWorld.Command("vf spawn_wayfarer");
            TestWorld.Command("goto 0 0");
            string status = TestWorld.Command("vf status").Single();
            Assert.EndsWith("active wayfarers: 1, active camps: 1", status);
            int campGuid = RaiderCampDirector.ActiveCamps.Keys.Single();
            var outrider = TestWorld.Zdos("VF_Marauder").First(z => z.GetInt("VF_Raider_State") == (int)MarauderState.Arriving);
            Vector3 outriderAt = outrider.GetPosition(), wayfarerAt = TestWorld.Zdos("VF_Wayfarer").Single().GetPosition();

            // The process id in the file name keeps test processes running at the same time from
            // sharing a file.
            string path = Path.Combine(Path.GetTempPath(), $"vf-world-{Environment.ProcessId}.db");
            try
            {
                Assert.Equal("World saved to " + path, TestWorld.Command("save " + path).Single());
                // A fresh start: no ZDOs, no camps.
                TestWorld.Reset();
                Assert.EndsWith("active wayfarers: 0, active camps: 0", TestWorld.Command("vf status").Single());

                // The file is deleted in the finally block whether or not the save, reset and load
                // succeed.
                ZNet.instance.LoadWorld(path);
            }
            finally { File.Delete(path); }

            Assert.EndsWith("active wayfarers: 1, active camps: 1", TestWorld.Command("vf status").Single());
            // The camp comes back under the same GUID it had before the save.
            Assert.Equal(campGuid, RaiderCampDirector.ActiveCamps.Keys.Single());

            // Off-screen agents go on from where they were.
            var wayfarer = TestWorld.Zdos("VF_Wayfarer").Single();
            Assert.Equal(wayfarerAt, wayfarer.GetPosition());
            // The outrider is found again by its exact saved position.
            outrider = Assert.Single(TestWorld.Zdos("VF_Marauder"), z => z.GetPosition().Equals(outriderAt));
            TestWorld.Run(1);
            // One second of running must move the wayfarer more than 2 m toward its stored target,
            // and the outrider more than 2 m toward the origin.
            Assert.True(Utils.DistanceXZ(wayfarer.GetPosition(), wayfarer.GetVec3("VF_WF_TargetPos", Vector3.zero)) <
                        Utils.DistanceXZ(wayfarerAt, wayfarer.GetVec3("VF_WF_TargetPos", Vector3.zero)) - 2f);
            Assert.True(Utils.DistanceXZ(outrider.GetPosition(), Vector3.zero) < Utils.DistanceXZ(outriderAt, Vector3.zero) - 2f);

            // `vf clear_camps` finds the camp's raiders again.
            int raiders = TestWorld.Zdos("VF_Marauder").Count() + TestWorld.Zdos("VF_Warlord").Count();
            Assert.True(raiders > 0);
            // The reported count must equal the marauder and warlord ZDOs counted just above.
            Assert.Equal($"[VikingFactions] Destroyed {raiders} camp/raider ZDOs.", TestWorld.Command("vf clear_camps").Single());
            Assert.Empty(TestWorld.Zdos("VF_Marauder"));
        }
    }
}
