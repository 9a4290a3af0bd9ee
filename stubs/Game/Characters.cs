// Stand-in for the game's characters: Character, Humanoid, Player, BaseAI, MonsterAI, ZSyncAnimation and the hover/interact interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public string m_group = "";
    /// <summary>Full health; the current health is kept in the ZDO.</summary>
    public float m_health = 100f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 5f;
    /// <summary>Added to the jog and run speed factors (equipment and effects in the game).</summary>
    public float m_speedModifier;

    protected ZNetView m_nview;
    private bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public virtual bool IsPlayer() => false;

    public float GetMaxHealth() => m_health;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    private void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public bool IsDead() => m_dead;

    /// <summary>
    /// showText is ignored here; in the game it shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (m_dead) return;
        SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    /// <summary>Takes damage; at zero health the character dies: OnDeath runs, then its ZDO is destroyed.</summary>
    public void Damage(float hp)
    {
        // Takes a plain amount of hit points, while the game's Character.Damage takes a HitData
        // carrying damage types and an attacker, with resistances applied before health drops.
        if (m_dead) return;
        float health = GetHealth() - hp;
        SetHealth(health);
        if (health > 0f) return;
        m_dead = true;
        OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        HudLog.Show($"[Death] {GetHoverName()} died at ({transform.position.x:F0}, {transform.position.z:F0})");
    }

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f + m_speedModifier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f + m_speedModifier;
}

public class Humanoid : Character
{
    public string[] m_defaultItemNames = new string[0];
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        foreach (var name in m_defaultItemNames)
            m_inventory.AddItem(ObjectDB.instance?.GetItemPrefab(name), 1);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public bool m_inBed;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public bool InBed() => m_inBed;

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly int s_blockMask = LayerMask.GetMask("piece", "Default", "static_solid");

    public Vector3 m_spawnPoint;
    public bool m_aggravatable;
    protected bool m_alerted;
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_moving;
    private int m_avoidSide = 1;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_nview != null && m_nview.IsValid()
            ? m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position)
            : transform.position;
    }

    /// <summary>
    /// Walks or runs one frame toward the point on the terrain; a structure in the way stops it.
    /// Returns true once within dist (XZ).
    /// </summary>
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        Vector3 delta = point - pos;
        delta.y = 0f;
        float d = delta.magnitude;
        if (d <= dist)
        {
            m_moving = false;
            return true;
        }
        float speed = run
            ? m_character.m_runSpeed * m_character.GetRunSpeedFactor()
            : m_character.m_walkSpeed * m_character.GetJogSpeedFactor();
        float step = Mathf.Min(speed * dt, d);
        // Moves straight toward the point with only the raycast turn from SteerAround, with no
        // navigation-mesh path as the game's BaseAI uses.
        Vector3 dir = SteerAround(pos, delta / d, step);
        if (dir == Vector3.zero)
        {
            m_moving = false;
            return false;
        }
        transform.rotation = Quaternion.LookRotation(dir);
        Vector3 next = pos + dir * step;
        if (WorldGenerator.instance != null) next.y = WorldGenerator.instance.GetHeight(next.x, next.z);
        transform.position = next;
        m_moving = true;
        return Utils.DistanceXZ(next, point) <= dist;
    }

    /// <summary>
    /// The way the path finder takes: straight on, or, where a structure stands in the way, the nearest turn that is free,
    /// keeping to the side it turned to before. Zero when every way is blocked.
    /// </summary>
    private Vector3 SteerAround(Vector3 pos, Vector3 dir, float step)
    {
        if (!Physics.Raycast(pos + Vector3.up, dir, out _, step + 0.4f, s_blockMask)) return dir;
        for (int angle = 30; angle <= 150; angle += 30)
        {
            foreach (int side in new[] { m_avoidSide, -m_avoidSide })
            {
                Vector3 turned = Quaternion.Euler(0f, side * angle, 0f) * dir;
                if (Physics.Raycast(pos + Vector3.up, turned, out _, step + 0.4f, s_blockMask)) continue;
                m_avoidSide = side;
                return turned;
            }
        }
        return Vector3.zero;
    }

    private void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public void StopMoving() => m_moving = false;

    public bool IsMoving() => m_moving;

    protected void SetAlerted(bool alert) => m_alerted = alert;

    public bool IsAlerted() => m_alerted;
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    public Character GetTargetCreature() => m_targetCreature;
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    /// <summary>
    /// Only records the value locally; the game's ZSyncAnimation also passes the bool to the
    /// animator and syncs it to other clients through the ZDO.
    /// </summary>
    public void SetBool(string name, bool value) => m_bools[name] = value;
}
