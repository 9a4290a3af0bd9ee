/*
 * Drives a marauder raider through the integer state in its ZDO key "VF_Raider_State", using
 * Arriving, Raiding, Fleeing and Holding, while other modules compete on utility. EvaluateUtility
 * scores the raider and can itself switch Raiding to Fleeing, and Tick then walks to the target,
 * siphons chests or returns to camp. Both first call TryGet, which proceeds only on the peer that
 * owns the ZDO, and then Init, which lazily builds an in-memory RaiderState. State changes go
 * through RaiderCampDirector.SetState. Stolen items live in RaiderState.Loot, are mirrored as
 * base64 into "VF_Raider_Loot" after each theft, and the matching CarryBox flag is set or cleared
 * alongside.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.Tactics;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Marauders
{
    /// <summary>
    /// Carry flag read by the jog/run speed patches.
    /// The box is mutable, so holders of the table entry can flip Carrying without re-adding it.
    /// </summary>
    public sealed class CarryBox { public bool Carrying; }

    /// <summary>
    /// Siphons loot from unguarded containers near camps and flees back.
    /// </summary>
    public sealed partial class MarauderHeistBrainModule : IAIBrainModule
    {
        /// <summary>
        /// ConditionalWeakTable keys do not keep a Character alive, so an entry disappears with its
        /// character; the death patch also removes it explicitly.
        /// </summary>
        public static readonly ConditionalWeakTable<Character, CarryBox> CarryStates =
            new ConditionalWeakTable<Character, CarryBox>();

        public string Id => "VikingFactions.MarauderHeist";

        /// <summary>
        /// Per-character runtime data that is not networked; only Loot is persisted, to the ZDO,
        /// and Target and the timers are rebuilt after a reload.
        /// </summary>
        private sealed class RaiderState
        {
            /// <summary>
            /// Working copy of the stolen items, loaded from "VF_Raider_Loot" in Init and saved
            /// back after every successful theft.
            /// </summary>
            public Inventory Loot;

            /// <summary>
            /// Guards the one-time ZDO load and profile override in Init, so later ticks reuse the
            /// same Loot object.
            /// </summary>
            public bool Initialized;

            /// <summary>
            /// Container being siphoned, dropped whenever it is destroyed, emptied or in use.
            /// </summary>
            public Container Target;

            /// <summary>
            /// Seconds accumulated while standing within reach of Target, reset on each stolen
            /// stack and on every target change.
            /// </summary>
            public float SiphonProgress;

            /// <summary>
            /// Time.time before which FindTarget is not called again, which limits scans to one
            /// every 1.5 s.
            /// </summary>
            public float NextScan;

            /// <summary>
            /// Time.time when raiding began; 0 means unset, and TickRaiding fills it in on its
            /// first call.
            /// </summary>
            public float RaidingSince;
        }

        /// <summary>
        /// Succeeds only when this peer owns a valid network view and the ZDO holds a state of 0 or
        /// more; the -1 default marks a character that is not a raider.
        /// </summary>
        private static bool TryGet(Character c, out ZDO zdo)
        {
            zdo = null;
            var nview = AgentProfileRegistry.GetNView(c);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }

            zdo = nview.GetZDO();
            return zdo != null && zdo.GetInt("VF_Raider_State", -1) >= 0;
        }

        /// <summary>
        /// Precondition: zdo comes from a successful TryGet. The first call per character restores
        /// loot, sets the carry flag from it, and installs a cloned profile that does not yield to
        /// players, follow formations or use portals.
        /// </summary>
        private static RaiderState Init(Character c, ZDO zdo, AgentBehaviorProfile profile)
        {
            var state = _states.GetValue(c, _ => new RaiderState());
            if (!state.Initialized)
            {
                state.Initialized = true;
                state.Loot = LootStore.LoadBase64(zdo, "VF_Raider_Loot");
                var crate = CarryStates.GetValue(c, _ => new CarryBox());
                crate.Carrying = state.Loot.NrOfItems() > 0;

                var p = profile.Clone();
                p.YieldToPlayers = false;
                p.UseFormationFollowing = false;
                p.CanTraversePortals = false;
                AgentProfileRegistry.SetInstanceProfile(c, p, false);
            }

            return state;
        }

        /// <summary>
        /// Returns 0 or HeistScore. Holding scores 0, Fleeing always scores. Raiding at 40% health
        /// while carrying one stack switches to Fleeing and scores; with empty loot it falls
        /// through and scores 0 for being injured.
        /// </summary>
        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableMarauderHeists.Value)
            {
                return 0f;
            }

            if (!TryGet(character, out var zdo))
            {
                return 0f;
            }

            var st = Init(character, zdo, profile);
            int state = zdo.GetInt("VF_Raider_State", (int)MarauderState.Holding);

            if (state == (int)MarauderState.Holding)
            {
                return 0f;
            }

            if (state == (int)MarauderState.Fleeing)
            {
                return HeistScore;
            }

            // Anything under 99% health counts as injured, so even a scratch stops Arriving and
            // Raiding raiders from scoring.
            bool injured = character.GetHealthPercentage() < 0.99f;

            if (state == (int)MarauderState.Raiding && injured && st.Loot.NrOfItems() > 0 && character.GetHealthPercentage() < 0.5f)
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                return HeistScore;
            }

            // A player within 7 m also drops the score to 0 for Arriving and uninjured Raiding
            // raiders.
            if (injured || AiHelpers.PlayerNear(character.transform.position, 7f))
            {
                return 0f;
            }

            return HeistScore;
        }

        /// <summary>
        /// Returns true when it handled the raider this tick and false for Holding, for any other
        /// state, and for non-raiders.
        /// </summary>
        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            if (!TryGet(character, out var zdo))
            {
                return false;
            }

            var st = Init(character, zdo, profile);
            int state = zdo.GetInt("VF_Raider_State", (int)MarauderState.Holding);
            var pos = character.transform.position;

            if (state == (int)MarauderState.Arriving)
            {
                var target = zdo.GetVec3("VF_Raider_TargetPos", pos);
                // Arrival uses horizontal distance only; within 14 m the raid starts and
                // RaidingSince is stamped for the 10 s give-up timer.
                if (Utils.DistanceXZ(pos, target) <= 14f)
                {
                    RaiderCampDirector.SetState(zdo, (int)MarauderState.Raiding);
                    st.RaidingSince = Time.time;
                    return true;
                }
                AiHelpers.MoveTo(ai, dt, target, 6f);
                return true;
            }

            if (state == (int)MarauderState.Raiding)
            {
                return TickRaiding(ai, character, zdo, st, dt);
            }

            if (state == (int)MarauderState.Fleeing)
            {
                return TickFleeing(ai, character, zdo, st, dt);
            }

            return false;
        }

        private static bool TickRaiding(BaseAI ai, Character character, ZDO zdo, RaiderState st, float dt)
        {
            var pos = character.transform.position;

            // RaidingSince is still 0 when a raider was already Raiding as its state was loaded,
            // because Init does not set it.
            if (st.RaidingSince <= 0f)
            {
                st.RaidingSince = Time.time;
            }

            // Progress is reset so time spent at a lost chest does not count toward the next one.
            if (st.Target == null || !HasLoot(st.Target) || st.Target.IsInUse())
            {
                st.Target = null;
                st.SiphonProgress = 0f;
                if (Time.time >= st.NextScan)
                {
                    st.NextScan = Time.time + 1.5f;
                    st.Target = FindTarget(pos, zdo);
                }
                if (st.Target == null)
                {
                    // The 10 s are counted from the start of the raid, not from losing the target,
                    // so after a long raid a single failed scan sends the raider home even with
                    // nothing stolen.
                    if (Time.time - st.RaidingSince > 10f)
                    {
                        RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                    }
                    return true;
                }
            }

            var tp = st.Target.transform.position;
            // The raider siphons within 2.2 m horizontally and otherwise keeps approaching.
            if (Utils.DistanceXZ(pos, tp) > 2.2f)
            {
                AiHelpers.MoveTo(ai, dt, tp, 1.8f);
                return true;
            }

            ai.StopMoving();
            AiHelpers.LookAt(ai, tp);
            st.SiphonProgress += dt;

            // One stack is taken per RaiderSiphonSecondsPerStack seconds spent within 2.2 m of the
            // chest.
            // Leftover time above the threshold is dropped.
            if (st.SiphonProgress < ModConfig.RaiderSiphonSecondsPerStack.Value)
            {
                return true;
            }

            // Example: with 3 s per stack and dt of 0.5 s, the sixth tick reaches 3.0, one stack
            // is taken and the counter restarts from 0.
            st.SiphonProgress = 0f;
            StealOneStack(character, zdo, st);
            return true;
        }

        /// <summary>
        /// Walks to "VF_Raider_CampPos"; if that key is missing the default is the raider's own
        /// position, which deposits at once.
        /// </summary>
        private static bool TickFleeing(BaseAI ai, Character character, ZDO zdo, RaiderState st, float dt)
        {
            var pos = character.transform.position;
            var camp = zdo.GetVec3("VF_Raider_CampPos", pos);
            
            if (Utils.DistanceXZ(pos, camp) <= 6f)
            {
                // DepositLoot works from the ZDO, so the local Loot copy and the carry flag are
                // reset separately just below.
                RaiderCampDirector.DepositLoot(zdo);
                
                // Clear locally held loot inventory and carry state
                st.Loot = LootStore.NewInventory("VF_Loot");
                var crate = CarryStates.GetValue(character, _ => new CarryBox());
                crate.Carrying = false;
                
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Holding);
                ai.StopMoving();
                return true;
            }

            AiHelpers.MoveTo(ai, dt, camp, 4f);
            return true;
        }

        /// <summary>
        /// Picks the nearest container within 45 m by full 3D distance that has items, is not in
        /// use, has a valid network view, is not flagged as a spoils chest and, when enabled, lies
        /// outside player wards.
        /// </summary>
        private static Container FindTarget(Vector3 pos, ZDO raiderZdo)
        {
            Container best = null;
            float bestSq = 45f * 45f;

            foreach (var c in PieceRegistry.Containers)
            {
                if (c == null)
                {
                    continue;
                }

                // The distance test runs first and bestSq shrinks with each accepted chest: a
                // chest at 30 m sets the limit to 900, so one at 35 m is skipped and one at 20 m
                // replaces it with 400.
                float sq = (c.transform.position - pos).sqrMagnitude;
                if (sq >= bestSq)
                {
                    continue;
                }

                if (!HasLoot(c))
                {
                    continue;
                }

                if (c.IsInUse())
                {
                    continue;
                }

                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                var cZdo = nview.GetZDO();
                if (cZdo.GetBool("VF_IsSpoilsChest", false))
                {
                    continue;
                }

                // With RaidersRespectWards on, containers inside a player-faction ward area are
                // never chosen.
                if (ModConfig.RaidersRespectWards.Value &&
                    PrivateArea.InsideFactionArea(c.transform.position, Character.Faction.Players))
                {
                    continue;
                }

                bestSq = sq;
                best = c;
            }

            return best;
        }

        private static bool HasLoot(Container c)
        {
            var inv = c.GetInventory();
            return inv != null && inv.NrOfItems() > 0;
        }

        /// <summary>
        /// Takes the single stack with the highest value times count, treating value 0 as 1 per
        /// unit. 20 worthless items score 20 and one item worth 50 scores 50, so the latter wins;
        /// ties keep the earlier stack.
        /// </summary>
        private static void StealOneStack(Character character, ZDO zdo, RaiderState st)
        {
            var container = st.Target;
            var inv = container.GetInventory();
            ItemDrop.ItemData pick = null;
            float bestV = -1f;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item?.m_shared == null)
                {
                    continue;
                }
                float v = (item.m_shared.m_value > 0 ? item.m_shared.m_value : 1) * item.m_stack;
                if (v > bestV)
                {
                    bestV = v;
                    pick = item;
                }
            }

            if (pick == null)
            {
                return;
            }

            var nview = container.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // Ownership of the container is claimed before its inventory is changed.
                nview.ClaimOwnership();
            }

            // The clone is added first; if the raider's inventory refuses it, the raider flees and
            // the chest keeps the stack, so no item is lost.
            var clone = pick.Clone();
            if (!st.Loot.AddItem(clone))
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                return;
            }

            inv.RemoveItem(pick);
            LootStore.SaveBase64(zdo, "VF_Raider_Loot", st.Loot);
            // "VF_Raider_Stolen" counts stacks across ticks and is compared against
            // MaxStacksPerRaider below.
            int stolen = zdo.GetInt("VF_Raider_Stolen", 0) + 1;
            zdo.Set("VF_Raider_Stolen", stolen);
            var crate = CarryStates.GetValue(character, _ => new CarryBox());
            crate.Carrying = true;

            if (stolen >= ModConfig.MaxStacksPerRaider.Value)
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
            }
        }
    }
}
