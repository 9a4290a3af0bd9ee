using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.Tactics;
using VikingAI.Profiles;
using VikingAI.Core;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Marauders
{
    /// <summary>
    /// Carry flag read by the jog/run speed patches.
    /// </summary>
    public sealed class CarryBox { public bool Carrying; }

    /// <summary>
    /// Marauder AI brain: init per-agent state, evaluate score, tick approach / siphon / flee.
    /// </summary>
    public sealed class MarauderHeistBrainModule : IAIBrainModule
    {
        public string Id { get { return "VikingFactions.MarauderHeist"; } }

        /// <summary>Utility score reported while the heist has something to do.</summary>
        private const float HeistScore = 60f;

        /// <summary>
        /// This is local per-character cache; the ZDO keys remain the shared state that survives
        /// unloads.
        /// </summary>
        private sealed class RaiderState
        {
            public Inventory Loot;
            public bool Initialized;
            public Container Target;
            public float SiphonProgress;
            public float NextScan;
            public float RaidingSince;
        }

        /// <summary>
        /// Weak tables let entries disappear with their character and keep the dictionary from
        /// holding dead instances alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, RaiderState> _states = new ConditionalWeakTable<Character, RaiderState>();
        public static readonly ConditionalWeakTable<Character, CarryBox> CarryStates = new ConditionalWeakTable<Character, CarryBox>();

        private static bool TryGet(Character c, out ZDO zdo)
        {
            zdo = null;
            ZNetView nview = AgentProfileRegistry.GetNView(c);
            // Every decision is made on the owning peer, so other peers never run the heist logic
            // for the same raider.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }
            zdo = nview.GetZDO();
            return zdo != null && zdo.GetInt("VF_Raider_State", -1) >= 0;
        }

        private static RaiderState Init(Character c, ZDO zdo, AgentBehaviorProfile profile)
        {
            // This runs once per character instance; loot and the carry flag are reloaded from the
            // ZDO, so a reloaded raider stays slowed if it was already carrying.
            RaiderState st = _states.GetValue(c, _ => new RaiderState());
            if (!st.Initialized)
            {
                st.Initialized = true;
                st.Loot = LootStore.LoadBase64(zdo, "VF_Raider_Loot");
                CarryStates.GetValue(c, _ => new CarryBox()).Carrying = st.Loot.NrOfItems() > 0;
                // Per-instance profile override (shared asset is never mutated): raiders don't follow or form up.
                AgentBehaviorProfile p = profile.Clone();
                p.YieldToPlayers = false;
                p.UseFormationFollowing = false;
                // Raiders never use portals.
                p.CanTraversePortals = false;
                AgentProfileRegistry.SetInstanceProfile(c, p, persist: false);
            }
            return st;
        }

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableMarauderHeists.Value)
            {
                return 0f;
            }
            ZDO zdo;
            if (!TryGet(character, out zdo))
            {
                return 0f;
            }
            RaiderState st = Init(character, zdo, profile);
            // A missing state key reads as Dead, so the agent is left idle.
            int state = zdo.GetInt("VF_Raider_State", (int)MarauderState.Dead);

            if (state == (int)MarauderState.Dead)
            {
                return 0f; // finished; nothing to do
            }
            // Fleeing always keeps the full score, even when hurt or near players, so the escape
            // is never abandoned.
            if (state == (int)MarauderState.Fleeing)
            {
                return HeistScore;
            }

            // Emergency: badly hurt while carrying -> run for home.
            bool injured = character.GetHealthPercentage() < 0.99f;
            // The switch to flee needs all three: raiding, carrying something, and health under
            // 50%.
            if (state == (int)MarauderState.Raiding && injured && st.Loot.NrOfItems() > 0 && character.GetHealthPercentage() < 0.5f)
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                return HeistScore;
            }

            // Back off when hurt or when a player is close by.
            if (injured || AiHelpers.PlayerNear(character.transform.position, 7f))
            {
                return 0f;
            }
            return HeistScore;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            ZDO zdo;
            if (!TryGet(character, out zdo))
            {
                return false;
            }
            RaiderState st = Init(character, zdo, profile);
            int state = zdo.GetInt("VF_Raider_State", (int)MarauderState.Dead);
            Vector3 pos = character.transform.position;

            if (state == (int)MarauderState.Arriving)
            {
                Vector3 target = zdo.GetVec3("VF_Raider_TargetPos", pos);
                // Arrival uses a 14 XZ radius, the same as the off-screen arrival threshold, so
                // both paths flip to Raiding at the same distance.
                if (Utils.DistanceXZ(pos, target) <= 14f)
                {
                    RaiderCampDirector.SetState(zdo, (int)MarauderState.Raiding);
                    st.RaidingSince = Time.time;
                }
                else
                {
                    AiHelpers.MoveTo(ai, dt, target, 6f, true);
                }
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
            Vector3 pos = character.transform.position;
            // RaidingSince is zero when the Raiding state came from the off-screen task or a
            // reload; it is stamped here so the 10 s idle timer starts now.
            if (st.RaidingSince <= 0f)
            {
                st.RaidingSince = Time.time;
            }

            // (Re)select nearest container with loot.
            if (st.Target == null || !HasLoot(st.Target) || st.Target.IsInUse())
            {
                st.Target = null;
                st.SiphonProgress = 0f;
                if (Time.time >= st.NextScan)
                {
                    // Scans are limited to one per 1.5 s because FindTarget goes through every
                    // registered container.
                    st.NextScan = Time.time + 1.5f;
                    st.Target = FindTarget(pos, zdo);
                }
                if (st.Target == null)
                {
                    // Nothing lootable right now: once idle past a grace period, pack up.
                    if (Time.time - st.RaidingSince > 10f)
                    {
                        RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                    }
                    return true;
                }
            }

            Vector3 tpos = st.Target.transform.position;
            // 2.2 is used as the reach to start siphoning, while the move stops at 1.8, so the
            // agent ends up inside the reach.
            if (Utils.DistanceXZ(pos, tpos) > 2.2f)
            {
                AiHelpers.MoveTo(ai, dt, tpos, 1.8f, true);
                return true;
            }

            // Adjacent: face it and siphon.
            ai.StopMoving();
            AiHelpers.LookAt(ai, tpos);

            st.SiphonProgress += dt;
            // One stack is taken per configured number of seconds; leftover time above the
            // threshold is dropped.
            if (st.SiphonProgress < ModConfig.RaiderSiphonSecondsPerStack.Value)
            {
                return true;
            }
            st.SiphonProgress = 0f;
            StealOneStack(character, zdo, st);
            return true;
        }

        private static bool TickFleeing(BaseAI ai, Character character, ZDO zdo, RaiderState st, float dt)
        {
            Vector3 pos = character.transform.position;
            Vector3 camp = zdo.GetVec3("VF_Raider_CampPos", pos);
            // Within 6 of camp, the loot is cashed in, the local loot and carry flag are cleared,
            // and the raider is marked Dead so it idles afterwards.
            if (Utils.DistanceXZ(pos, camp) <= 6f)
            {
                RaiderCampDirector.DepositLoot(zdo);
                st.Loot = LootStore.NewInventory("VF_Loot");
                CarryStates.GetValue(character, _ => new CarryBox()).Carrying = false;
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Dead);
                ai.StopMoving();
                return true;
            }
            AiHelpers.MoveTo(ai, dt, camp, 4f, true);
            return true;
        }

        private static Container FindTarget(Vector3 pos, ZDO raiderZdo)
        {
            Container best = null;
            // Search radius is 45; comparing squared distances avoids a square root, and bestSq
            // shrinks so the nearest eligible chest wins.
            float bestSq = 45f * 45f;
            foreach (Container c in PieceRegistry.Containers)
            {
                if (c == null)
                {
                    continue;
                }
                float d = (c.transform.position - pos).sqrMagnitude;
                // Distance is a full 3D check, unlike the XZ-only reach checks used elsewhere.
                if (d >= bestSq || !HasLoot(c) || c.IsInUse())
                {
                    continue;
                }
                ZNetView v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid())
                {
                    continue;
                }
                // Never target a spoils chest.
                if (v.GetZDO().GetBool("VF_IsSpoilsChest", false))
                {
                    continue;
                }
                if (ModConfig.RaidersRespectWards.Value && PrivateArea.InsideFactionArea(c.transform.position, Character.Faction.Players))
                {
                    continue;
                }
                bestSq = d;
                best = c;
            }
            return best;
        }

        private static bool HasLoot(Container c)
        {
            Inventory inv = c.GetInventory();
            return inv != null && inv.NrOfItems() > 0;
        }

        private static void StealOneStack(Character character, ZDO zdo, RaiderState st)
        {
            Container target = st.Target;
            Inventory inv = target.GetInventory();
            ItemDrop.ItemData pick = null;
            float bestVal = -1f;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null)
                {
                    continue;
                }
                // Value is unit value times stack size, and a zero or negative unit value counts
                // as 1; for example, 20 items worth 5 score 100 and beat 1 item worth 50.
                float val = (it.m_shared.m_value > 0 ? (int)it.m_shared.m_value : 1) * it.m_stack;
                if (val > bestVal)
                {
                    bestVal = val;
                    pick = it;
                }
            }
            if (pick == null)
            {
                return;
            }

            // Take ownership of the container before changing its inventory.
            ZNetView targetView = target.GetComponent<ZNetView>();
            if (targetView != null && targetView.IsValid()) targetView.ClaimOwnership();

            // The clone goes into the raider's inventory first, and the chest's stack is removed
            // only after that add succeeds, so a full bag leaves the chest unchanged and sends the
            // raider fleeing.
            ItemDrop.ItemData loot = pick.Clone();
            if (!st.Loot.AddItem(loot))
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
                return;
            }
            inv.RemoveItem(pick);
            // The ZDO copy is written after every stack, so a death or unload mid-raid still finds
            // the current loot.
            LootStore.SaveBase64(zdo, "VF_Raider_Loot", st.Loot);
            int stolen = zdo.GetInt("VF_Raider_Stolen", 0) + 1;
            zdo.Set("VF_Raider_Stolen", stolen);
            CarryStates.GetValue(character, _ => new CarryBox()).Carrying = true;

            // The stack count is cumulative across chests; reaching the configured maximum ends
            // the raid.
            if (stolen >= ModConfig.MaxStacksPerRaider.Value)
            {
                RaiderCampDirector.SetState(zdo, (int)MarauderState.Fleeing);
            }
        }
    }
}
