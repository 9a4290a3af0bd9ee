// Stand-in for the game's building pieces: Piece, Fireplace, Bed, Chair, Door, Container, PrivateArea, plus Cover and SE_Rested.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    /// <summary>A roof piece: a point below it counts as under a roof.</summary>
    public bool m_isRoof;

    private void Awake() => s_allPieces.Add(this);

    private void OnDestroy() => s_allPieces.Remove(this);

    public static List<Piece> GetAllPiecesInRadius(Vector3 p, float radius)
    {
        var result = new List<Piece>();
        foreach (var piece in s_allPieces)
            if (Vector3.Distance(piece.transform.position, p) <= radius) result.Add(piece);
        return result;
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 5f;
    /// <summary>Seconds of game time one unit of fuel burns.</summary>
    public float m_secPerFuel = 3000f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public bool IsBurning() => m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
}

public class Bed : MonoBehaviour { }

public class Chair : MonoBehaviour
{
    /// <summary>Where a sitting character is held.</summary>
    public Transform m_attachPoint;
}

public class Door : MonoBehaviour
{
    private ZNetView m_nview;
    private BoxCollider m_collider;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<BoxCollider>();
        UpdateCollider();
    }

    private void Update() => UpdateCollider();

    /// <summary>An open door lets characters through: its collider is off.</summary>
    private void UpdateCollider()
    {
        if (m_collider != null) m_collider.enabled = !IsOpen();
    }

    public bool IsOpen() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;

    public void Open()
    {
        if (!m_nview.IsValid() || IsOpen()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, 1);
        UpdateCollider();
    }
}

/// <summary>A chest: its inventory and its ZDO's item array are kept in step both ways.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_inUse;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private byte[] m_lastData;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    private void Update() => Load();

    /// <summary>Reads the items back whenever the ZDO holds another item array than the one last seen.</summary>
    private void Load()
    {
        if (!m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (ReferenceEquals(data, m_lastData)) return;
        m_lastData = data;
        m_loading = true;
        m_inventory.Load(new ZPackage(data ?? EmptyPackage()));
        m_loading = false;
    }

    private static byte[] EmptyPackage()
    {
        var pkg = new ZPackage();
        new Inventory("", null, 0, 0).Save(pkg);
        return pkg.GetArray();
    }

    private void Save()
    {
        if (m_loading || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    public Inventory GetInventory()
    {
        Load();
        return m_inventory;
    }

    public bool IsInUse() => m_inUse;
}

/// <summary>A ward: protects the area within its radius for its owner's faction while enabled.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true);

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        foreach (var area in s_allAreas)
            if (area.m_ownerFaction == faction && area.IsEnabled() && Utils.DistanceXZ(area.transform.position, point) <= area.m_radius)
                return true;
        return false;
    }
}

public static class Cover
{
    private static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly Vector3[] s_rays = BuildRays();

    private static Vector3[] BuildRays()
    {
        // Twelve directions around the horizon, raised 30 degrees, plus straight up.
        var rays = new List<Vector3> { Vector3.up };
        for (int i = 0; i < 12; i++)
            rays.Add(Quaternion.Euler(-30f, i * 30f, 0f) * Vector3.forward);
        return rays.ToArray();
    }

    /// <summary>The share of rays from the point that hit something within 30 m, and whether a roof piece is above it.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        int hits = 0;
        foreach (var dir in s_rays)
            if (Physics.Raycast(startPos + dir * minDistance, dir, out _, 30f, s_mask)) hits++;
        coverPercentage = hits / (float)s_rays.Length;
        underRoof = Physics.Raycast(startPos, Vector3.up, out var hit, 30f, s_mask)
            && hit.collider.GetComponentInParent<Piece>() is Piece piece && piece.m_isRoof;
    }
}

public class SE_Rested
{
    /// <summary>Comfort from the pieces within 10 m, each comfort group counted once at its best, plus one for shelter.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 0;
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (var piece in Piece.GetAllPiecesInRadius(position, 10f))
        {
            if (piece.m_comfort <= 0) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) comfort += piece.m_comfort;
            else if (!best.TryGetValue(piece.m_comfortGroup, out int c) || piece.m_comfort > c) best[piece.m_comfortGroup] = piece.m_comfort;
        }
        foreach (var c in best.Values) comfort += c;
        if (inShelter) comfort++;
        return comfort;
    }
}
