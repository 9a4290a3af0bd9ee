// The host's part: boots the stand-in game, loads the plug-ins as the loader does, then runs console lines from standard input.
using System.IO;
using BepInEx;
using UnityEngine;

GameBoot.Boot();
var manager = new GameObject("BepInEx_Manager");
PluginLoader.LoadAll(manager, typeof(Jotunn.Main).Assembly, typeof(VikingFactions.VikingFactionsPlugin).Assembly);
// The first frame starts the plug-ins; the vanilla prefabs are then available.
FrameLoop.Step();
if (args.Length > 0)
{
    ZNet.instance.m_worldPath = args[0];
    if (File.Exists(args[0]))
    {
        ZNet.instance.LoadWorld(args[0]);
        global::Console.instance.Print("World loaded from " + args[0]);
    }
}

string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    System.Console.Out.WriteLine("> " + line);
    global::Console.instance.TryRunCommand(line);
    FrameLoop.Step();
}
// The end of input quits the game: the loader's object is destroyed and each plug-in on it gets OnDestroy.
Object.Destroy(manager);
