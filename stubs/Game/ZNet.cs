// Stand-in for the game's networking layer: ZNet (server, network time, world file), ZNetView, ZNetScene and ZPackage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static event Action OnWorldLoaded;

    /// <summary>Single player: the local game is the server.</summary>
    public bool m_isServer = true;
    /// <summary>Network time starts at noon of the first day.</summary>
    public double m_netTime = 900.0;
    public string m_worldPath = "world.db";

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTime;

    public void SaveWorld(string path)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("VFWORLD1");
        w.Write(m_netTime);
        var keys = ZoneSystem.instance.GetGlobalKeys();
        w.Write(keys.Count);
        foreach (var k in keys) w.Write(k);
        w.Write(ZDO.s_keyNames.Count);
        foreach (var kv in ZDO.s_keyNames) { w.Write(kv.Key); w.Write(kv.Value); }
        ZDOMan.instance.Save(w);
    }

    public void LoadWorld(string path)
    {
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            if (r.ReadString() != "VFWORLD1") throw new InvalidDataException("Not a world file: " + path);
            m_netTime = r.ReadDouble();
            int keys = r.ReadInt32();
            for (int i = 0; i < keys; i++) ZoneSystem.instance.SetGlobalKey(r.ReadString());
            int names = r.ReadInt32();
            for (int i = 0; i < names; i++) ZDO.s_keyNames[r.ReadInt32()] = r.ReadString();
            ZDOMan.instance.Load(r);
        }
        OnWorldLoaded?.Invoke();
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO the scene hands to the next instance it creates.</summary>
    internal static ZDO s_initZDO;

    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>ZDOs within this distance (XZ) of the local player have a live object; farther ones have none.</summary>
    public float m_activeRadius = 128f;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    /// <summary>Places a new networked object: a ZDO and its live instance.</summary>
    public GameObject SpawnObject(string prefabName, Vector3 position, Quaternion rotation)
    {
        var prefab = GetPrefab(prefabName);
        if (prefab == null) return null;
        var zdo = ZDOMan.instance.CreateNewZDO(position, prefabName.GetStableHashCode());
        zdo.SetRotation(rotation);
        var view = prefab.GetComponent<ZNetView>();
        zdo.Persistent = view != null && view.m_persistent;
        return CreateInstance(zdo, prefab);
    }

    private GameObject CreateInstance(ZDO zdo, GameObject prefab)
    {
        ZNetView.s_initZDO = zdo;
        var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        m_instances[zdo] = go;
        return go;
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var go) && go != null ? go : null;

    public bool HasInstance(ZDO zdo) => FindInstance(zdo) != null;

    /// <summary>Removes a networked object: its ZDO and its live instance.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        foreach (var kv in m_instances.ToList())
        {
            if (kv.Value == null) m_instances.Remove(kv.Key);
            else if (!kv.Key.IsValid())
            {
                UnityEngine.Object.Destroy(kv.Value);
                m_instances.Remove(kv.Key);
            }
            else if (kv.Value.GetComponent<Character>() != null && kv.Key.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
        }

        var player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 center = player.transform.position;
        foreach (var kv in m_instances.ToList())
        {
            // Live objects here follow a plain XZ radius around the local player; the game instead
            // loads and unloads objects by zone sectors around the player.
            if (Utils.DistanceXZ(kv.Key.GetPosition(), center) > m_activeRadius)
            {
                UnityEngine.Object.Destroy(kv.Value);
                m_instances.Remove(kv.Key);
            }
        }
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_instances.ContainsKey(zdo) || Utils.DistanceXZ(zdo.GetPosition(), center) > m_activeRadius) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab != null) CreateInstance(zdo, prefab);
        }
    }

    /// <summary>Forgets every live instance (used when the world is reset).</summary>
    internal void Clear()
    {
        foreach (var go in m_instances.Values) UnityEngine.Object.Destroy(go);
        m_instances.Clear();
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
}
