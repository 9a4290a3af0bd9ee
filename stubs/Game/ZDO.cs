// Stand-in for the game's ZDO (networked object data) and ZDOMan (the ZDO store, saved with the world).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZDO
{
    /// <summary>Names of string keys, so stored values can be listed (the game keeps only hashes).</summary>
    internal static readonly Dictionary<int, string> s_keyNames = new Dictionary<int, string>();

    public readonly long m_uid;
    public bool Persistent;
    internal bool m_valid = true;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    internal ZDO(long uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private static int Key(string name)
    {
        int h = name.GetStableHashCode();
        s_keyNames[h] = name;
        return h;
    }

    public void Set(string name, int value) => m_values[Key(name)] = value;
    public void Set(string name, float value) => m_values[Key(name)] = value;
    public void Set(string name, string value) => m_values[Key(name)] = value;
    public void Set(string name, Vector3 value) => m_values[Key(name)] = value;
    public void Set(string name, bool value) => m_values[Key(name)] = value ? 1 : 0;
    public void Set(string name, byte[] value) => m_values[Key(name)] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    internal IEnumerable<KeyValuePair<int, object>> Values => m_values;

    internal void Save(BinaryWriter w)
    {
        w.Write(m_uid);
        w.Write(m_prefab);
        WriteVec(w, m_position);
        w.Write(m_rotation.x); w.Write(m_rotation.y); w.Write(m_rotation.z); w.Write(m_rotation.w);
        w.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: w.Write((byte)0); w.Write(i); break;
                case float f: w.Write((byte)1); w.Write(f); break;
                case string s: w.Write((byte)2); w.Write(s); break;
                case Vector3 v: w.Write((byte)3); WriteVec(w, v); break;
                case byte[] b: w.Write((byte)6); w.Write(b.Length); w.Write(b); break;
            }
        }
    }

    /// <summary>Reads a saved ZDO back under a fresh id of this session.</summary>
    internal static ZDO Load(BinaryReader r, long uid)
    {
        // The saved id is read and dropped, and each loaded ZDO gets a new id of this session,
        // unlike the game, which keeps ZDO ids across saves.
        r.ReadInt64();
        int prefab = r.ReadInt32();
        var zdo = new ZDO(uid, ReadVec(r), prefab) { Persistent = true };
        zdo.m_rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            int key = r.ReadInt32();
            byte type = r.ReadByte();
            object v = type switch
            {
                0 => r.ReadInt32(),
                1 => r.ReadSingle(),
                2 => r.ReadString(),
                3 => ReadVec(r),
                _ => r.ReadBytes(r.ReadInt32()),
            };
            zdo.m_values[key] = v;
        }
        return zdo;
    }

    private static void WriteVec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static Vector3 ReadVec(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly SortedDictionary<long, ZDO> m_objects = new SortedDictionary<long, ZDO>();
    private readonly long m_sessionID;
    private long m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(m_nextUid++, position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        zdo.m_valid = false;
        m_objects.Remove(zdo.m_uid);
    }

    /// <summary>Gathers the ZDOs of one prefab a batch at a time; returns true once the cursor has passed the last one.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> results, ref int cursor)
    {
        const int batch = 32;
        int hash = prefab.GetStableHashCode();
        // Here the cursor counts matching ZDOs, 32 per call, and the match list is rebuilt on
        // every call; in the game the index steps through zone sectors instead.
        var all = m_objects.Values.Where(z => z.GetPrefab() == hash).ToList();
        int end = Math.Min(all.Count, cursor + batch);
        for (int i = cursor; i < end; i++) results.Add(all[i]);
        cursor = end;
        return cursor >= all.Count;
    }

    public List<ZDO> GetAllZDOs() => m_objects.Values.ToList();

    internal void Save(BinaryWriter w)
    {
        var saved = m_objects.Values.Where(z => z.Persistent).ToList();
        w.Write(saved.Count);
        foreach (var z in saved) z.Save(w);
    }

    /// <summary>Replaces every persistent ZDO with those read back; the others (the player's) stay.</summary>
    internal void Load(BinaryReader r)
    {
        foreach (var z in m_objects.Values.Where(z => z.Persistent).ToList()) DestroyZDO(z);
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            var zdo = ZDO.Load(r, m_nextUid++);
            zdo.SetOwner(m_sessionID);
            m_objects[zdo.m_uid] = zdo;
        }
    }
}
