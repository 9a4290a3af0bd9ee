using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingFactions.Marauders;
using Xunit;

namespace VikingFactions.Tests
{
    /// <summary>
    /// The stand-in game with the plug-ins loaded, booted once per test run (the mod is static and Harmony
    /// patches once per process); every test starts from a reset world.
    /// </summary>
    public static class TestWorld
    {
        private static bool s_booted;

        public static void Boot()
        {
            if (s_booted) return;
            s_booted = true;
            GameBoot.Boot();
            PluginLoader.LoadAll(new GameObject("BepInEx_Manager"), typeof(Jotunn.Main).Assembly, typeof(VikingFactionsPlugin).Assembly);
            FrameLoop.Step();
        }

        public static void Reset()
        {
            Boot();
            Random.InitState(7);
            RaiderCampDirector.ClearAllCamps();
            GameBoot.ResetWorld();
            global::Console.instance.m_cheat = true;
            FrameLoop.Step();
        }

        public static Player Player => global::Player.m_localPlayer;

        public static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

        /// <summary>Runs one console line, as typed, and returns the lines it showed.</summary>
        public static List<string> Command(string line)
        {
            int before = HudLog.Lines.Count;
            global::Console.instance.TryRunCommand(line);
            return HudLog.Lines.Skip(before).ToList();
        }

        public static GameObject Spawn(string prefab, float x, float z, float yaw = 0f) =>
            ZNetScene.instance.SpawnObject(prefab, Ground(x, z), Quaternion.Euler(0f, yaw, 0f));

        public static Container Chest(float x, float z, params (string item, int count)[] items)
        {
            var chest = Spawn("piece_chest_wood", x, z).GetComponent<Container>();
            foreach (var (item, count) in items) chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), count);
            return chest;
        }

        /// <summary>
        /// An 8 m by 8 m hall of walls centred on (x, z), roofed over the middle, with a fire, a bed and a chair inside;
        /// its south wall has a door in it when <paramref name="door"/> is set.
        /// </summary>
        public static Fireplace Hall(float x, float z, bool door = true, string fire = "fire_pit")
        {
            Spawn("stone_wall_4x2", x - 2, z + 4); Spawn("stone_wall_4x2", x + 2, z + 4);
            Spawn("stone_wall_4x2", x - 4, z - 2, 90); Spawn("stone_wall_4x2", x - 4, z + 2, 90);
            Spawn("stone_wall_4x2", x + 4, z - 2, 90); Spawn("stone_wall_4x2", x + 4, z + 2, 90);
            Spawn("stone_wall_4x2", x + 2, z - 4);
            Spawn("wood_wall", x - 3, z - 4);
            Spawn(door ? "wood_door" : "wood_wall", x - 1, z - 4);
            Spawn("wood_roof", x, z);
            Spawn("bed", x + 2.5f, z + 2.5f);
            Spawn("piece_chair", x - 2.5f, z + 2.5f);
            return Spawn(fire, x, z).GetComponent<Fireplace>();
        }

        public static IEnumerable<T> Live<T>() => Object.FindObjectsOfType<T>();

        public static ZDO ZdoOf(Component c) => ZdoOf(c.gameObject);

        public static ZDO ZdoOf(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        public static IEnumerable<ZDO> Zdos(string prefab) =>
            ZDOMan.instance.GetAllZDOs().Where(z => z.GetPrefab() == prefab.GetStableHashCode());

        public static void Run(float seconds) => FrameLoop.Run(seconds);

        /// <summary>Whether the HUD has shown a line holding the text since the world was reset.</summary>
        public static bool Shown(string text) => HudLog.Lines.Any(l => l.Contains(text));

        public static Character Live(ZDO zdo) => ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>();
    }

    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }

    [Collection("Game")]
    public abstract class GameTest
    {
        protected GameTest() => TestWorld.Reset();
    }
}
