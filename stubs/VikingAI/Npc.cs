// Stand-in for the VikingAI framework's NPC services: affordance reservations, attachment to beds and chairs, door traversal, interaction handlers, humanoid prefabs, and VikingAIPlugin, the frame driver.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.NPC.Dialogue;
using VikingAI.Profiles;

namespace VikingAI.NPC.Affordances
{
    /// <summary>Reservations of beds, chairs and the like; each lapses after its lease.</summary>
    public static class AffordanceRegistry
    {
        private sealed class Lease
        {
            public Character Holder;
            public float Until;
        }

        private static readonly Dictionary<Component, Lease> s_leases = new Dictionary<Component, Lease>();

        private static Lease Active(Component target) =>
            s_leases.TryGetValue(target, out var lease) && lease.Holder != null && Time.time < lease.Until ? lease : null;

        public static bool IsReservedByOther(Component target, Character character)
        {
            var lease = Active(target);
            return lease != null && lease.Holder != character;
        }

        public static bool TryReserve(Component target, Character character, float leaseSeconds)
        {
            if (target == null || IsReservedByOther(target, character)) return false;
            s_leases[target] = new Lease { Holder = character, Until = Time.time + leaseSeconds };
            return true;
        }

        public static void ReleaseReservation(Component target, Character character)
        {
            if (target != null && s_leases.TryGetValue(target, out var lease) && lease.Holder == character) s_leases.Remove(target);
        }
    }

    /// <summary>Holds a character at a bed's or chair's attach point until it is detached.</summary>
    public static class NpcAttachmentController
    {
        private static readonly ConditionalWeakTable<Character, Transform> s_attached = new ConditionalWeakTable<Character, Transform>();

        public static bool IsCharacterAttached(Character character) => s_attached.TryGetValue(character, out var point) && point != null;

        public static void AttachToChair(Character character, Chair chair) =>
            Attach(character, chair.m_attachPoint != null ? chair.m_attachPoint : chair.transform, "attach_chair");

        public static void AttachToBed(Character character, Bed bed) => Attach(character, bed.transform, "attach_bed");

        private static void Attach(Character character, Transform point, string animation)
        {
            s_attached.AddOrUpdate(character, point);
            character.transform.position = point.position;
            character.GetComponent<ZSyncAnimation>()?.SetBool(animation, true);
        }

        public static void Detach(Character character)
        {
            if (!s_attached.TryGetValue(character, out _)) return;
            s_attached.Remove(character);
            var anim = character.GetComponent<ZSyncAnimation>();
            anim?.SetBool("attach_chair", false);
            anim?.SetBool("attach_bed", false);
        }

        /// <summary>Keeps attached characters at their point; a destroyed bed or chair lets them go.</summary>
        internal static void HoldAttached(IEnumerable<Character> characters)
        {
            foreach (var c in characters)
            {
                if (!s_attached.TryGetValue(c, out var point)) continue;
                if (point == null) Detach(c);
                else c.transform.position = point.position;
            }
        }
    }
}

namespace VikingAI.Locomotion
{
    public static class DoorTraversalController
    {
        private static readonly int s_structureMask = LayerMask.GetMask("piece", "Default", "static_solid");

        /// <summary>True when a structure stands on the straight way between the two points (cast 1 m above the ground).</summary>
        public static bool IsPathBlockedByStructure(Vector3 from, Vector3 to, out RaycastHit hit)
        {
            Vector3 dir = to - from;
            dir.y = 0f;
            hit = default;
            return dir.magnitude > 0.1f && Physics.Raycast(from + Vector3.up, dir, out hit, dir.magnitude, s_structureMask);
        }

        /// <summary>
        /// The nearest door within range that leads the way: its exit, 1.5 m out on the target's side, has a clear line to the
        /// target, while the straight way from the start to that exit is blocked; the entrance is 1.5 m out on the other side.
        /// </summary>
        public static bool TryFindTransitDoor(Vector3 from, Vector3 to, float searchRadius, out Door door, out Vector3 entrance, out Vector3 exit)
        {
            door = null;
            entrance = exit = Vector3.zero;
            float best = searchRadius;
            foreach (var d in Object.FindObjectsOfType<Door>())
            {
                Vector3 p = d.transform.position;
                Vector3 n = d.transform.forward * (Vector3.Dot(to - p, d.transform.forward) >= 0f ? 1.5f : -1.5f);
                float dist = Utils.DistanceXZ(from, p);
                if (dist > best || IsPathBlockedByStructure(p + n, to, out _) || !IsPathBlockedByStructure(from, p + n, out _)) continue;
                best = dist;
                door = d;
                entrance = p - n;
                exit = p + n;
            }
            return door != null;
        }

        public static void OpenDoor(Door door, Character character, AgentBehaviorProfile profile)
        {
            if (door != null && (profile == null || profile.CanOpenDoors)) door.Open();
        }
    }
}

namespace VikingAI.NPC.Dialogue
{
    public interface INpcInteractionHandler
    {
        string Id { get; }
        bool CanInteract(Character npc, AgentBehaviorProfile profile, Player player);
        string GetHoverSuffix(Character npc, AgentBehaviorProfile profile, Player player);
        bool OnInteract(Character npc, AgentBehaviorProfile profile, Player player, bool hold, bool alt);
        bool OnUseItem(Character npc, AgentBehaviorProfile profile, Player player, ItemDrop.ItemData item);
    }

    /// <summary>The handlers plug-ins register; a player's hover, use and use-item reach the first whose CanInteract is true.</summary>
    public static class NpcInteractionRegistry
    {
        private static readonly List<INpcInteractionHandler> s_handlers = new List<INpcInteractionHandler>();

        public static IReadOnlyList<INpcInteractionHandler> Handlers => s_handlers;

        public static void Register(INpcInteractionHandler handler)
        {
            if (handler != null && s_handlers.All(h => h.Id != handler.Id)) s_handlers.Add(handler);
        }

        public static INpcInteractionHandler Find(Character npc, AgentBehaviorProfile profile, Player player) =>
            s_handlers.FirstOrDefault(h => h.CanInteract(npc, profile, player));
    }

    /// <summary>The component on VikingAI humanoids through which the game's hover and use reach the handlers.</summary>
    public class NpcInteractable : MonoBehaviour, Hoverable, Interactable
    {
        private Character Npc => GetComponent<Character>();

        public string GetHoverName() => Npc.GetHoverName();

        public string GetHoverText()
        {
            var profile = AgentProfileRegistry.GetProfile(Npc);
            var handler = NpcInteractionRegistry.Find(Npc, profile, Player.m_localPlayer);
            string suffix = handler?.GetHoverSuffix(Npc, profile, Player.m_localPlayer);
            return string.IsNullOrEmpty(suffix) ? GetHoverName() : GetHoverName() + "\n" + suffix;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            var profile = AgentProfileRegistry.GetProfile(Npc);
            var handler = NpcInteractionRegistry.Find(Npc, profile, player);
            return handler != null && handler.OnInteract(Npc, profile, player, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            var player = user as Player;
            var profile = AgentProfileRegistry.GetProfile(Npc);
            var handler = NpcInteractionRegistry.Find(Npc, profile, player);
            return handler != null && handler.OnUseItem(Npc, profile, player, item);
        }
    }
}

namespace VikingAI.NPC.Prefabs
{
    public class HumanoidPrefabConfig
    {
        public string PrefabName = "";
        public string DisplayName = "";
        public Character.Faction Faction;
        public string Group = "";
        public float MaxHealth = 100f;
        public bool IsAggravatable;
        public string[] DefaultItemNames = new string[0];
        public AgentBehaviorProfile BehaviorProfile;
    }

    public static class HumanoidPrefabBuilder
    {
        /// <summary>Builds a humanoid NPC prefab and registers it with the scene, so its ZDOs can become live characters.</summary>
        public static GameObject CreateHumanoidNpcPrefab(HumanoidPrefabConfig config)
        {
            var prefab = GameObject.CreatePrefab(config.PrefabName);
            prefab.layer = LayerMask.NameToLayer("character");
            prefab.AddComponent<ZNetView>().m_persistent = true;
            var humanoid = prefab.AddComponent<Humanoid>();
            humanoid.m_name = config.DisplayName;
            humanoid.m_faction = config.Faction;
            humanoid.m_group = config.Group;
            humanoid.m_health = config.MaxHealth;
            humanoid.m_defaultItemNames = config.DefaultItemNames ?? new string[0];
            prefab.AddComponent<MonsterAI>().m_aggravatable = config.IsAggravatable;
            prefab.AddComponent<ZSyncAnimation>();
            prefab.AddComponent<NpcInteractable>();
            ZNetScene.instance.AddPrefab(prefab);
            if (config.BehaviorProfile != null) AgentProfileRegistry.RegisterPrefabProfile(config.PrefabName, config.BehaviorProfile);
            return prefab;
        }
    }
}

namespace VikingAI
{
    /// <summary>The framework's plug-in: every frame it runs the brain pipeline for live NPCs and the director for unloaded agents.</summary>
    [BepInEx.BepInPlugin("com.vallerex.vikingai", "VikingAI", "1.0.0")]
    public class VikingAIPlugin : BepInEx.BaseUnityPlugin
    {
        private void Awake() => ZNet.OnWorldLoaded += Simulation.VirtualAgentDirector.RestoreFromWorld;

        private void OnDestroy() => ZNet.OnWorldLoaded -= Simulation.VirtualAgentDirector.RestoreFromWorld;

        private void Update()
        {
            var npcs = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsDead()).ToList();
            // A tick can kill or remove another NPC of this frame's list, so each is checked again.
            foreach (var c in npcs)
                if (c != null && !c.IsDead()) Tactics.BrainPipeline.TickAgent(c, Time.deltaTime);
            NPC.Affordances.NpcAttachmentController.HoldAttached(npcs.Where(c => c != null));
            Simulation.VirtualAgentDirector.Tick(Time.deltaTime);
        }
    }
}
