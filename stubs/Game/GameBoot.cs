// Stand-in for the game's start-up: creates the core objects, the prefabs from the data tables and the local player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class GameBoot
{
    /// <summary>Starts the game world: core objects, vanilla items and prefabs, and the local player at the origin.</summary>
    public static void Boot()
    {
        Localization.instance = new Localization();
        ZDOMan.instance = new ZDOMan(sessionID: Environment.ProcessId);
        WorldGenerator.instance = new WorldGenerator();
        var root = new GameObject("_GameMain");
        foreach (var t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan), typeof(Chat),
                     typeof(MessageHud), typeof(Minimap), typeof(TextViewer), typeof(Console), typeof(RandEventSystem) })
            root.AddComponent(t);
        Localization.instance.AddWord("KEY_Use", "E");
        // Items and prefabs are built at run time from the embedded tables, so each gets only the
        // fields and components set below, not everything a game prefab carries.
        foreach (var row in ReadTable("items.tsv")) AddItem(row);
        foreach (var row in ReadTable("prefabs.tsv")) ZNetScene.instance.AddPrefab(row[1] == "piece" ? BuildPiece(row) : BuildCreature(row));
        SpawnLocalPlayer(Vector3.zero);
    }

    public static Player SpawnLocalPlayer(Vector3 pos)
    {
        pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Takes down every networked object but the player, forgets global keys, pins and shown lines.</summary>
    public static void ResetWorld()
    {
        var player = Player.m_localPlayer;
        ZNetScene.instance.Clear();
        foreach (var view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            if (view.gameObject != player.gameObject) UnityEngine.Object.Destroy(view.gameObject);
        var keep = player.GetComponent<ZNetView>().GetZDO();
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
            if (zdo != keep) ZDOMan.instance.DestroyZDO(zdo);
        foreach (var key in ZoneSystem.instance.GetGlobalKeys()) ZoneSystem.instance.RemoveGlobalKey(key);
        Minimap.instance.m_pins.Clear();
        EnvMan.instance.m_debugTimeOfDay = false;
        player.GetInventory().GetAllItems().Clear();
        player.m_inBed = false;
        player.transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        HudLog.Lines.Clear();
    }

    private static IEnumerable<string[]> ReadTable(string name)
    {
        using var stream = typeof(GameBoot).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Missing data table " + name);
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
            if (line.Length > 0 && line[0] != '#') yield return line.Split('\t');
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static GameObject NetworkedPrefab(string name)
    {
        var prefab = GameObject.CreatePrefab(name);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        return prefab;
    }

    private static void AddItem(string[] row)
    {
        var prefab = NetworkedPrefab(row[0]);
        prefab.layer = LayerMask.NameToLayer("item");
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = row[1];
        shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(row[3]);
        shared.m_value = int.Parse(row[4], CultureInfo.InvariantCulture);
        shared.m_food = F(row[5]);
        shared.m_maxStackSize = int.Parse(row[6], CultureInfo.InvariantCulture);
        Localization.instance.AddWord(row[1], row[2]);
        ObjectDB.instance.AddItem(prefab);
        ZNetScene.instance.AddPrefab(prefab);
    }

    private static GameObject BuildPiece(string[] row)
    {
        var prefab = NetworkedPrefab(row[0]);
        prefab.layer = LayerMask.NameToLayer("piece");
        Localization.instance.AddWord(row[2], row[3]);
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = row[2];
        piece.m_comfort = int.Parse(row[9], CultureInfo.InvariantCulture);
        piece.m_comfortGroup = Enum.Parse<Piece.ComfortGroup>(row[10]);
        piece.m_isRoof = row[11] == "1";
        var box = prefab.AddComponent<BoxCollider>();
        box.size = new Vector3(F(row[5]), F(row[6]), F(row[7]));
        box.center = new Vector3(0f, F(row[8]), 0f);
        switch (row[4])
        {
            case "Fireplace": prefab.AddComponent<Fireplace>(); break;
            case "Bed": prefab.AddComponent<Bed>(); break;
            case "Door": prefab.AddComponent<Door>(); break;
            case "PrivateArea": prefab.AddComponent<PrivateArea>(); break;
            case "Container":
                var chest = prefab.AddComponent<Container>();
                chest.m_name = row[2];
                if (row[0] == "piece_chest") { chest.m_width = 6; chest.m_height = 3; }
                break;
            case "Chair":
                var attach = GameObject.CreatePrefab("attach");
                attach.transform.SetParent(prefab.transform);
                attach.transform.position = new Vector3(0f, F(row[6]), 0f);
                prefab.AddComponent<Chair>().m_attachPoint = attach.transform;
                break;
        }
        return prefab;
    }

    private static GameObject BuildCreature(string[] row)
    {
        var prefab = NetworkedPrefab(row[0]);
        prefab.layer = LayerMask.NameToLayer("character");
        Localization.instance.AddWord(row[2], row[3]);
        // Every creature becomes a Humanoid with MonsterAI, whereas in the game animals such as
        // deer use Character with AnimalAI.
        var character = prefab.AddComponent<Humanoid>();
        character.m_name = row[2];
        character.m_faction = Enum.Parse<Character.Faction>(row[4]);
        character.m_health = F(row[5]);
        character.m_walkSpeed = F(row[6]);
        character.m_runSpeed = F(row[7]);
        prefab.AddComponent<MonsterAI>();
        prefab.AddComponent<ZSyncAnimation>();
        return prefab;
    }
}
