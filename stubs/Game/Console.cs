// Stand-in for the game's console: it prints lines, gates cheat commands behind `devcommands` and runs the game's own commands and the example's helpers (`stock`, `give`, `hover`, `use`, `look`, `wait`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class Console : MonoBehaviour
{
    private sealed class Command
    {
        public string Help;
        public bool IsCheat;
        public Action<string[]> Run;
    }

    public static Console instance;
    public bool m_cheat;
    private readonly Dictionary<string, Command> m_commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
        GameCommands.Register(this);
    }

    /// <summary>
    /// Lines go to HudLog here rather than to the in-game console window that the game's Print
    /// writes to.
    /// </summary>
    public void Print(string text) => HudLog.Show(text);

    public void AddCommand(string name, string help, bool isCheat, Action<string[]> run) =>
        m_commands[name] = new Command { Help = help, IsCheat = isCheat, Run = run };

    public bool HasCommand(string name) => m_commands.ContainsKey(name);

    /// <summary>Runs one typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string line)
    {
        var parts = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!m_commands.TryGetValue(parts[0], out var cmd))
        {
            Print($"Unknown command '{parts[0]}'");
            return;
        }
        if (cmd.IsCheat && !m_cheat)
        {
            Print($"'{parts[0]}' is a cheat command; enable devcommands first");
            return;
        }
        cmd.Run(parts.Skip(1).ToArray());
    }
}

/// <summary>The game console's own commands, and the example's helpers stock, give, hover, use, look and wait.</summary>
internal static class GameCommands
{
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Player Me => Player.m_localPlayer;

    private static Vector3 Ground(Vector3 p)
    {
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        return p;
    }

    private static T Nearest<T>(IEnumerable<T> items, Vector3 from) where T : Component =>
        items.Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();

    private static Character NearestNpc() =>
        Nearest(Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()), Me.transform.position);

    public static void Register(Console c)
    {
        // Toggles with no admin check, whereas on a server the game lets only admins turn
        // devcommands on.
        c.AddCommand("devcommands", "toggle cheat commands", false, _ =>
        {
            c.m_cheat = !c.m_cheat;
            c.Print("Dev commands: " + c.m_cheat);
        });
        // The arguments here are offsets and a yaw; the game's spawn takes an amount and a level
        // and places the objects in front of the player.
        c.AddCommand("spawn", "spawn PREFAB [dx dz [yaw]]: place a piece or creature relative to the player", true, Spawn);
        c.AddCommand("stock", "stock ITEM [n]: put items in the nearest container", false, Stock);
        c.AddCommand("remove", "remove PREFAB: take down the nearest piece of it", true, Remove);
        c.AddCommand("goto", "goto X Z: move the player", true, a =>
        {
            if (a.Length < 2) { c.Print("Usage: goto X Z"); return; }
            Me.transform.position = Ground(new Vector3(F(a[0]), 0f, F(a[1])));
            c.Print($"Player at {Me.transform.position:F0}");
        });
        c.AddCommand("wait", "wait SECONDS: let the game run", false, a => FrameLoop.Run(a.Length > 0 ? F(a[0]) : 1f));
        c.AddCommand("tod", "tod F: fix the time of day (0..1), -1 frees it", true, a =>
        {
            float t = a.Length > 0 ? F(a[0]) : -1f;
            EnvMan.instance.m_debugTimeOfDay = t >= 0f;
            EnvMan.instance.m_debugTime = t;
            c.Print(t >= 0f ? $"Time of day fixed at {t}" : "Time of day runs freely");
        });
        c.AddCommand("setkey", "setkey KEY: set a global key", true, a =>
        {
            if (a.Length < 1) return;
            ZoneSystem.instance.SetGlobalKey(a[0]);
            c.Print("Setting global key " + a[0]);
        });
        c.AddCommand("event", "event NAME: start a random event at the player", true, a =>
        {
            var ev = a.Length > 0 ? RandEventSystem.instance.GetEvent(a[0]) : null;
            if (ev == null) { c.Print("Random event not found: " + (a.Length > 0 ? a[0] : "")); return; }
            RandEventSystem.instance.SetRandomEvent(ev, Me.transform.position);
        });
        c.AddCommand("hover", "show the hover text of the nearest NPC", false, _ =>
        {
            var npc = NearestNpc();
            var hover = npc != null ? npc.GetComponent<Hoverable>() : null;
            c.Print(hover != null ? Localization.instance.Localize(hover.GetHoverText()) : "Nothing to look at");
        });
        c.AddCommand("use", "use [alt|hold]: interact with the nearest NPC", false, a =>
        {
            var target = NearestNpc()?.GetComponent<Interactable>();
            if (target == null) { c.Print("Nothing to use"); return; }
            target.Interact(Me, a.Contains("hold"), a.Contains("alt"));
        });
        c.AddCommand("give", "give ITEM: pick up one ITEM and use it on the nearest NPC", false, Give);
        c.AddCommand("damage", "damage N: damage the nearest NPC", true, a =>
        {
            var npc = NearestNpc();
            if (npc == null) { c.Print("No NPC nearby"); return; }
            npc.Damage(a.Length > 0 ? F(a[0]) : 10f);
            c.Print($"{npc.GetHoverName()} health {Mathf.Max(0f, npc.GetHealth()):F0}/{npc.GetMaxHealth():F0}");
        });
        c.AddCommand("killall", "kill every live NPC", true, _ =>
        {
            var npcs = Character.GetAllCharacters().Where(n => !n.IsPlayer() && !n.IsDead()).ToList();
            foreach (var n in npcs) n.Damage(n.GetHealth() + 1f);
            c.Print($"Killed {npcs.Count} monsters");
        });
        c.AddCommand("look", "list live and stored objects with their states and contents", false, _ => Look(c));
        // Takes an optional file path here, while the game's save command takes none and writes
        // the world to its usual place.
        c.AddCommand("save", "save [FILE]: write the world file", false, a =>
        {
            string path = a.Length > 0 ? a[0] : ZNet.instance.m_worldPath;
            ZNet.instance.SaveWorld(path);
            c.Print("World saved to " + path);
        });
    }

    private static void Spawn(string[] a)
    {
        var c = Console.instance;
        if (a.Length < 1) { c.Print("Usage: spawn PREFAB [dx dz [yaw]]"); return; }
        float dx = a.Length > 2 ? F(a[1]) : 0f, dz = a.Length > 2 ? F(a[2]) : 2f, yaw = a.Length > 3 ? F(a[3]) : 0f;
        var go = ZNetScene.instance.SpawnObject(a[0], Ground(Me.transform.position + new Vector3(dx, 0f, dz)), Quaternion.Euler(0f, yaw, 0f));
        c.Print(go != null ? $"Spawned {a[0]} at {go.transform.position:F0}" : "Missing object " + a[0]);
    }

    private static void Stock(string[] a)
    {
        var c = Console.instance;
        if (a.Length < 1) { c.Print("Usage: stock ITEM [n]"); return; }
        var prefab = ObjectDB.instance.GetItemPrefab(a[0]);
        var chest = Nearest(UnityEngine.Object.FindObjectsOfType<Container>(), Me.transform.position);
        if (prefab == null || chest == null) { c.Print(prefab == null ? "Unknown item " + a[0] : "No container nearby"); return; }
        int n = a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1;
        bool ok = chest.GetInventory().AddItem(prefab, n);
        c.Print(ok ? $"Stocked {n} {a[0]} in {Utils.GetPrefabName(chest.gameObject)} at {chest.transform.position:F0}" : "No room in the container");
    }

    private static void Remove(string[] a)
    {
        var c = Console.instance;
        if (a.Length < 1) { c.Print("Usage: remove PREFAB"); return; }
        int hash = a[0].GetStableHashCode();
        var view = Nearest(UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.IsValid() && v.GetZDO().GetPrefab() == hash), Me.transform.position);
        if (view == null) { c.Print("No " + a[0] + " nearby"); return; }
        c.Print($"Removed {a[0]} at {view.transform.position:F0}");
        ZNetScene.instance.Destroy(view.gameObject);
    }

    private static void Give(string[] a)
    {
        var c = Console.instance;
        if (a.Length < 1) { c.Print("Usage: give ITEM"); return; }
        var prefab = ObjectDB.instance.GetItemPrefab(a[0]);
        var target = NearestNpc()?.GetComponent<Interactable>();
        if (prefab == null || target == null) { c.Print(prefab == null ? "Unknown item " + a[0] : "Nothing to give to"); return; }
        var inv = Me.GetInventory();
        inv.AddItem(prefab, 1);
        string shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        var item = inv.GetAllItems().Last(i => i.m_shared.m_name == shared);
        if (!target.UseItem(Me, item)) c.Print($"{Localization.instance.Localize(shared)} is not wanted");
    }

    private static void Look(Console c)
    {
        Vector3 me = Me.transform.position;
        c.Print($"Player at {me:F0}, time {ZNet.instance.GetTimeSeconds():F0} s, day fraction {EnvMan.instance.GetDayFraction():F2}");
        foreach (var zdo in ZDOMan.instance.GetAllZDOs().OrderBy(z => Utils.DistanceXZ(z.GetPosition(), me)))
        {
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            var instance = ZNetScene.instance.FindInstance(zdo);
            string live = instance == null ? "stored" : (instance.GetComponent<BaseAI>()?.IsMoving() == true ? "live, moving" : "live");
            var values = zdo.Values
                .Where(kv => kv.Key != ZDOVars.s_items && ZDO.s_keyNames.ContainsKey(kv.Key))
                .Select(kv => $"{ZDO.s_keyNames[kv.Key]}={Show(kv.Value)}");
            c.Print($"{prefab.name} [{live}] at {zdo.GetPosition():F0} d={Utils.DistanceXZ(zdo.GetPosition(), me):F0} {string.Join(" ", values)}");
            var items = zdo.GetByteArray(ZDOVars.s_items);
            if (items != null && items.Length > 0)
            {
                var inv = new Inventory("look", null, 8, 8);
                inv.Load(new ZPackage(items));
                c.Print("    holds: " + (inv.NrOfItems() == 0 ? "nothing" : string.Join(", ", inv.GetAllItems().Select(i => $"{Utils.GetPrefabName(i.m_dropPrefab)} x{i.m_stack}"))));
            }
        }
    }

    private static string Show(object v) => v switch
    {
        float f => f.ToString("0.#", CultureInfo.InvariantCulture),
        Vector3 p => p.ToString("F0"),
        string s => s.Length > 24 ? s.Substring(0, 24) + "…" : s,
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };
}
