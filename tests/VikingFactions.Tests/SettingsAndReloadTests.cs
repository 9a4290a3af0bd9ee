using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Marauders;
using Xunit;

namespace VikingFactions.Tests
{
    public class SettingsAndReloadTests : GameTest
    {
        private static readonly string s_dir = Path.Combine(Path.GetTempPath(), "vf-settings-" + Environment.ProcessId);

        /// <summary>What the plug-in's Awake does at start: ModConfig.Init on the settings file, here one with the given lines.</summary>
        private static void StartWith(string name, string text)
        {
            Directory.CreateDirectory(s_dir);
            string path = Path.Combine(s_dir, name + ".cfg");
            File.WriteAllText(path, text);
            ModConfig.Init(new ConfigFile(path));
        }

        private static void RestoreDefaults()
        {
            ModConfig.Init(new ConfigFile(Path.Combine(s_dir, "defaults.cfg")));
            Directory.Delete(s_dir, true);
        }

        [Fact]
        public void SwitchesEditedInTheSettingsFileAreObeyedAtStart()
        {
            TestWorld.Hall(0, 12);
            const string fast = "[2 - Wayfarers & Mead Hall]\nWayfarerSpawnIntervalSeconds = 30\n";
            try
            {
                // Enabled = false: no arrivals at a qualifying hall, `vf trigger_raid` fails, a vanilla raid is left alone.
                StartWith("off", "[1 - General]\nEnabled = false\n" + fast);
                TestWorld.Run(46);
                Assert.Empty(TestWorld.Zdos("VF_Wayfarer"));
                Assert.Contains("Raid failed", TestWorld.Command("vf trigger_raid").Last());
                Assert.Contains(TestWorld.Command("event army_eikthyr"), l => l.StartsWith("[Event] army_eikthyr"));
                Assert.Empty(RaiderCampDirector.ActiveCamps);

                // EnableWayfarers = false: no arrivals, while raids still come.
                StartWith("nowayfarers", fast + "EnableWayfarers = false\n");
                TestWorld.Run(46);
                Assert.Empty(TestWorld.Zdos("VF_Wayfarer"));
                Assert.Contains("camp placed", TestWorld.Command("vf trigger_raid").Last());
                RaiderCampDirector.ClearAllCamps();

                // EnableMarauderHeists = false: raids fail and vanilla raids are left alone, while wayfarers arrive.
                StartWith("noheists", fast + "[3 - Marauders & Retaliation Camps]\nEnableMarauderHeists = false\n");
                TestWorld.Run(46);
                Assert.Single(TestWorld.Zdos("VF_Wayfarer"));
                Assert.Contains("Raid failed", TestWorld.Command("vf trigger_raid").Last());
                Assert.Contains(TestWorld.Command("event army_eikthyr"), l => l.StartsWith("[Event] army_eikthyr"));
                Assert.Empty(RaiderCampDirector.ActiveCamps);
            }
            finally { RestoreDefaults(); }
        }

        [Fact]
        public void NumbersEditedInTheSettingsFileAreObeyedAndClampedToTheirRange()
        {
            try
            {
                // One stack per raider is in range; 50 s per stack is above its range (1 to 20) and is read as 20.
                StartWith("heist", "[3 - Marauders & Retaliation Camps]\nMaxStacksPerRaider = 1\nRaiderSiphonSecondsPerStack = 50\n");
                var chest = TestWorld.Chest(30, 0, ("Wood", 20), ("Stone", 20), ("Resin", 20));
                var zdo = TestWorld.ZdoOf(TestWorld.Spawn("VF_Marauder", 31, 0));
                zdo.Set("VF_CampGuid", 123456);
                zdo.Set("VF_Raider_CampPos", TestWorld.Ground(300, 0));
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Raiding);

                // With the defaults (4.5 s, 3 stacks) it would have taken three stacks by now.
                TestWorld.Run(19);
                Assert.Equal(0, zdo.GetInt("VF_Raider_Stolen"));
                Assert.Equal(3, chest.GetInventory().GetAllItems().Count);

                // At 20 s it takes one stack and, with its one stack taken, flees.
                TestWorld.Run(2);
                Assert.Equal(1, zdo.GetInt("VF_Raider_Stolen"));
                Assert.Equal(2, chest.GetInventory().GetAllItems().Count);
                Assert.Equal((int)MarauderState.Fleeing, zdo.GetInt("VF_Raider_State"));
            }
            finally { RestoreDefaults(); }
        }

        [Fact]
        public void SavedAndReloadedWorldRestoresTheWayfarerAndCampIndexes()
        {
            // A camp and a wayfarer, both out of the player's sight: nothing goes live, so only the restore can index them.
            TestWorld.Command("vf trigger_raid");
            TestWorld.Command("goto 600 0");
            TestWorld.Command("vf spawn_wayfarer");
            TestWorld.Command("goto 0 0");
            string status = TestWorld.Command("vf status").Single();
            Assert.EndsWith("active wayfarers: 1, active camps: 1", status);
            int campGuid = RaiderCampDirector.ActiveCamps.Keys.Single();
            var outrider = TestWorld.Zdos("VF_Marauder").First(z => z.GetInt("VF_Raider_State") == (int)MarauderState.Arriving);
            Vector3 outriderAt = outrider.GetPosition(), wayfarerAt = TestWorld.Zdos("VF_Wayfarer").Single().GetPosition();

            string path = Path.Combine(Path.GetTempPath(), $"vf-world-{Environment.ProcessId}.db");
            try
            {
                Assert.Equal("World saved to " + path, TestWorld.Command("save " + path).Single());
                // A fresh start: no ZDOs, no camps.
                TestWorld.Reset();
                Assert.EndsWith("active wayfarers: 0, active camps: 0", TestWorld.Command("vf status").Single());

                ZNet.instance.LoadWorld(path);
            }
            finally { File.Delete(path); }

            Assert.EndsWith("active wayfarers: 1, active camps: 1", TestWorld.Command("vf status").Single());
            Assert.Equal(campGuid, RaiderCampDirector.ActiveCamps.Keys.Single());

            // Off-screen agents go on from where they were.
            var wayfarer = TestWorld.Zdos("VF_Wayfarer").Single();
            Assert.Equal(wayfarerAt, wayfarer.GetPosition());
            outrider = Assert.Single(TestWorld.Zdos("VF_Marauder"), z => z.GetPosition().Equals(outriderAt));
            TestWorld.Run(1);
            Assert.True(Utils.DistanceXZ(wayfarer.GetPosition(), wayfarer.GetVec3("VF_WF_TargetPos", Vector3.zero)) <
                        Utils.DistanceXZ(wayfarerAt, wayfarer.GetVec3("VF_WF_TargetPos", Vector3.zero)) - 2f);
            Assert.True(Utils.DistanceXZ(outrider.GetPosition(), Vector3.zero) < Utils.DistanceXZ(outriderAt, Vector3.zero) - 2f);

            // `vf clear_camps` finds the camp's raiders again.
            int raiders = TestWorld.Zdos("VF_Marauder").Count() + TestWorld.Zdos("VF_Warlord").Count();
            Assert.True(raiders > 0);
            Assert.Equal($"[VikingFactions] Destroyed {raiders} camp/raider ZDOs.", TestWorld.Command("vf clear_camps").Single());
            Assert.Empty(TestWorld.Zdos("VF_Marauder"));
        }
    }
}
