// Stand-in for the game's small helpers: stable string hashes, Utils, ZDOVars and the HUD's output line log.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab name of an instance: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }
}

public static class ZDOVars
{
    private static int K(string name)
    {
        int hash = name.GetStableHashCode();
        ZDO.s_keyNames[hash] = name;
        return hash;
    }

    public static readonly int s_items = K("items");
    public static readonly int s_addedDefaultItems = K("addedDefaultItems");
    public static readonly int s_spawnPoint = K("spawnpoint");
    public static readonly int s_inBed = K("inBed");
    public static readonly int s_health = K("health");
    public static readonly int s_fuel = K("fuel");
    public static readonly int s_state = K("state");
    public static readonly int s_stack = K("stack");
    public static readonly int s_enabled = K("enabled");
}

/// <summary>What the HUD shows: every line is printed to standard output and kept for tests to read.</summary>
public static class HudLog
{
    public static readonly List<string> Lines = new List<string>();
    private static readonly Regex s_tags = new Regex("<[^>]+>");

    public static void Show(string line)
    {
        foreach (var part in s_tags.Replace(line ?? "", "").Split('\n'))
        {
            Lines.Add(part);
            System.Console.Out.WriteLine(part);
        }
    }
}
