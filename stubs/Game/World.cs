// Stand-in for the game's world: WorldGenerator (a fixed terrain), Heightmap.Biome, ZoneSystem, EnvMan, RandEventSystem and RandomEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Land around the origin out to about 1200 m, then a shore down to the sea floor beyond 1400 m.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float LandRadius = 1200f;
    public const float SeaRadius = 1400f;

    public float GetHeight(float wx, float wz)
    {
        float land = 40f + 3f * Mathf.Sin(wx * 0.02f) * Mathf.Cos(wz * 0.025f);
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        if (r <= LandRadius) return land;
        if (r >= SeaRadius) return 10f;
        return Mathf.Lerp(land, 10f, (r - LandRadius) / (SeaRadius - LandRadius));
    }

    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        if (GetHeight(wx, wz) <= water) return Heightmap.Biome.Ocean;
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        // Biomes here are fixed rings by distance alone, with Ocean wherever the height is at or
        // below the water level, unlike the game's noise-driven map; Swamp, Mountain and the other
        // biomes never come back.
        return r < 500f ? Heightmap.Biome.Meadows : (r < 900f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Plains);
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

/// <summary>Day and night from the network time: a day lasts m_dayLengthSec; night is the first and last quarter of it.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() => instance = this;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

public class RandomEvent
{
    public string m_name = "";
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake()
    {
        instance = this;
        foreach (var name in new[] { "army_eikthyr", "army_theelder", "army_bonemass", "army_moder", "army_goblin", "skeletons", "foresttrolls", "wolves", "surtlings", "blobs" })
            m_events.Add(new RandomEvent { m_name = name });
    }

    public RandomEvent GetEvent(string name) => m_events.FirstOrDefault(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Starts a vanilla raid at the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        // Only a line is printed: no event runs and nothing spawns, unlike the game, where this
        // call starts the raid at the position.
        if (ev != null) HudLog.Show($"[Event] {ev.m_name} starts at ({pos.x:F0}, {pos.z:F0})");
    }
}
