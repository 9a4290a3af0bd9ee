using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.Core;
using VikingAI.NPC.Affordances;
using VikingAI.Profiles;
using VikingAI.Tactics;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Wayfarers
{
    /// <summary>
    /// Live-AI behaviour for loaded wayfarers, using a state machine stored in the ZDO key
    /// VF_WF_State. Only the ZDO owner runs it.
    /// </summary>
    public sealed class WayfarerBrainModule : IAIBrainModule
    {
        private const float MovingScore = 60f;
        private const float ServiceScore = 50f;

        public string Id => "VikingFactions.WayfarerHospitality";

        private static readonly string[] _happy = new[]
        {
            "A warm fire and good company!",
            "May Odin bless this hall.",
            "Fine shelter from the wilds.",
            "Nothing beats a hot hearth after a long march."
        };

        private static readonly string[] _hungry = new[]
        {
            "The larders in this hall are bare...",
            "My stomach rumbles. Is there no food to spare?",
            "A warm fire, yet an empty table."
        };

        private static readonly string[] _noBed = new[]
        {
            "Not a spare bunk in the hall tonight...",
            "Sleeping on the floorboards again, it seems."
        };

        private static readonly string[] _depart = new[]
        {
            "The hearth grows cold. Time to move on.",
            "Safe travels, friend. I must return to the road."
        };

        /// <summary>
        /// Per-character state that is not synced. Neglect and the bed reservation are lost when
        /// the character unloads.
        /// </summary>
        private sealed class LocalState
        {
            public float NextBedCheck;
            /// <summary>
            /// The first chatter comes 15–35 s after the state is created, so all wayfarers do not
            /// speak at once.
            /// </summary>
            public float NextChat = Time.time + Random.Range(15f, 35f);
            public float Neglect;
            public UnityEngine.Component Bed;
        }

        /// <summary>
        /// ConditionalWeakTable lets an entry be collected together with its Character, so
        /// destroyed NPCs leave no stale state.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, LocalState> _states = new();

        private static LocalState GetState(Character c) => _states.GetValue(c, _ => new LocalState());

        private static bool IsWayfarer(Character c, out ZDO zdo)
        {
            zdo = null;
            var nview = VikingAI.Profiles.AgentProfileRegistry.GetNView(c);
            // Non-owners return false, so only one peer mutates the ZDO and the containers.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
            zdo = nview.GetZDO();
            return zdo != null && zdo.GetPrefab() == "VF_Wayfarer".GetStableHashCode();
        }

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableWayfarers.Value) return 0f;
            if (!IsWayfarer(character, out var zdo)) return 0f;

            // Yield to combat
            if (ai is MonsterAI ma && ma.GetTargetCreature() != null) return 0f;

            int state = zdo.GetInt("VF_WF_State", 0);
            // The Moving and Departing states both claim the higher 60 score.
            if (state != (int)WayfarerState.Hospitality) return MovingScore;

            var local = GetState(character);
            double now = ZNet.instance.GetTimeSeconds();
            // If LastMeal is missing it defaults to now, so no meal is due. The neglect threshold
            // of 120 matches the departure check in Tick.
            bool needsService = (now - zdo.GetFloat("VF_WF_LastMeal", (float)now)) >= ModConfig.WayfarerMealIntervalSeconds.Value
                                || EnvMan.IsNight()
                                || local.Neglect >= 120f;

            if (needsService) return ServiceScore;

            // Passive idle service handling: track hearth upkeep and chatter
            CheckHearthUpkeep(character, local, Time.deltaTime);
            AmbientChatter(character, zdo, local);

            return 0f;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            if (!IsWayfarer(character, out var zdo)) return false;
            var local = GetState(character);
            int state = zdo.GetInt("VF_WF_State", 0);
            Vector3 pos = character.transform.position;

            // State 0: Moving toward Hearth
            if (state == (int)WayfarerState.Moving)
            {
                Vector3 target = zdo.GetVec3("VF_WF_TargetPos", pos);
                // 8 m matches the arrival radius that the virtual task passes to
                // MoveZdoAlongTerrain, so loaded and unloaded arrivals agree.
                if (Utils.DistanceXZ(pos, target) <= 8f)
                {
                    zdo.Set("VF_WF_State", (int)WayfarerState.Hospitality);
                    zdo.Set("VF_WF_Since", (float)ZNet.instance.GetTimeSeconds());
                    ai.StopMoving();
                    AiHelpers.Say(character, "Hail! May a weary traveler share your hearth?");
                    return true;
                }
                AiHelpers.MoveTo(ai, dt, target, 3f);
                return true;
            }

            // State 2: Departing
            if (state == (int)WayfarerState.Departing)
            {
                // The bed is released on every departing tick, so a reservation never outlives the
                // Hospitality state.
                ReleaseBed(character, local);
                Vector3 origin = zdo.GetVec3("VF_WF_OriginPos", pos);
                if (Utils.DistanceXZ(pos, origin) <= 10f)
                {
                    // Destroying the ZDO removes the NPC. The scanner count drops it on its next
                    // prune.
                    if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
                    return true;
                }
                AiHelpers.MoveTo(ai, dt, origin, 3f);
                return true;
            }

            // State 1: Hospitality
            CheckHearthUpkeep(character, local, dt);

            // 1. High Neglect -> Depart
            if (local.Neglect >= 120f)
            {
                AiHelpers.Say(character, _depart[Random.Range(0, _depart.Length)]);
                zdo.Set("VF_WF_State", (int)WayfarerState.Departing);
                return true;
            }

            // 2. Meal Service
            double now = ZNet.instance.GetTimeSeconds();
            if ((now - zdo.GetFloat("VF_WF_LastMeal", (float)now)) >= ModConfig.WayfarerMealIntervalSeconds.Value)
            {
                if (TryMeal(ai, character, zdo, local, now, dt)) return true;
            }

            // 3. Night Relaxation
            if (EnvMan.IsNight())
            {
                if (TrySleep(ai, character, local, dt)) return true;
            }
            else
            {
                // In daytime any held bed is freed, and the sleep animation flag is cleared.
                ReleaseBed(character, local);
            }

            // 4. Ambient chatter near player
            AmbientChatter(character, zdo, local);
            return false;
        }

        /// <summary>
        /// Finds the nearest unused container within 22 m holding any item with food value, walks
        /// to it and eats one item. Returns false only when no food is found.
        /// </summary>
        private static bool TryMeal(BaseAI ai, Character character, ZDO zdo, LocalState local, double now, float dt)
        {
            Container bestContainer = null;
            ItemDrop.ItemData bestItem = null;
            float bestDist = float.MaxValue;
            Vector3 pos = character.transform.position;

            foreach (var cont in PieceRegistry.Containers)
            {
                if (cont == null) continue;
                float d = (cont.transform.position - pos).sqrMagnitude;
                // Once a closer container is found, farther ones are skipped before their
                // inventory is read.
                if (d > 22f * 22f || d >= bestDist || cont.IsInUse()) continue;

                var inv = cont.GetInventory();
                if (inv == null) continue;
                var items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it?.m_shared != null && it.m_shared.m_food > 0f)
                    {
                        bestDist = d;
                        bestContainer = cont;
                        bestItem = it;
                        // Only the first food item in each container is taken, so the choice is by
                        // container distance, not by food quality.
                        break;
                    }
                }
            }

            if (bestContainer == null || bestItem == null)
            {
                zdo.Set("VF_WF_Mood", -1);
                // Hunger adds 1.5 per second on top of the hearth upkeep rate, which speeds up
                // departure.
                local.Neglect += dt * 1.5f;
                if (Time.time >= local.NextChat)
                {
                    local.NextChat = Time.time + Random.Range(35f, 60f);
                    AiHelpers.Say(character, _hungry[Random.Range(0, _hungry.Length)]);
                }
                return false;
            }

            if (Vector3.Distance(pos, bestContainer.transform.position) > 2.2f)
            {
                AiHelpers.MoveTo(ai, dt, bestContainer.transform.position, 1.8f);
                return true;
            }

            ai.StopMoving();
            AiHelpers.LookAt(ai, bestContainer.transform.position);

            var nview = bestContainer.GetComponent<ZNetView>();
            // Ownership is claimed before removing the item, so the inventory change is made by
            // the owner and syncs.
            if (nview != null && nview.IsValid()) nview.ClaimOwnership();

            string foodName = bestItem.m_shared.m_name;
            bestContainer.GetInventory().RemoveOneItem(bestItem);
            zdo.Set("VF_WF_LastMeal", (float)now);
            zdo.Set("VF_WF_Mood", 1);
            // A meal removes 45 neglect, floored at 0, and heals 25.
            local.Neglect = Mathf.Max(0f, local.Neglect - 45f);
            character.Heal(25f, true);

            AiHelpers.Say(character, $"Grateful for the {Localization.instance.Localize(foodName)}!");
            local.NextChat = Time.time + Random.Range(45f, 90f);
            return true;
        }

        /// <summary>
        /// Reserves the nearest free bed within 24 m that is not occupied by a player, then walks
        /// to it and lies down.
        /// </summary>
        private static bool TrySleep(BaseAI ai, Character character, LocalState local, float dt)
        {
            Vector3 pos = character.transform.position;
            if (local.Bed == null)
            {
                if (Time.time < local.NextBedCheck) return false;
                // Bed searches are throttled to one every 8 s while no bed is held.
                local.NextBedCheck = Time.time + 8f;

                Bed best = null;
                float bestD = 24f * 24f;
                foreach (var bed in PieceRegistry.Beds)
                {
                    if (bed == null || AffordanceRegistry.IsReservedByOther(bed, character) || PlayerInBed(bed)) continue;
                    float d = (bed.transform.position - pos).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = bed; }
                }

                if (best != null && AffordanceRegistry.TryReserve(best, character, 60f))
                {
                    local.Bed = best;
                }
                else
                {
                    if (Time.time >= local.NextChat)
                    {
                        local.NextChat = Time.time + Random.Range(45f, 80f);
                        AiHelpers.Say(character, _noBed[Random.Range(0, _noBed.Length)]);
                    }
                    return false;
                }
            }

            // The reservation is refreshed each tick with a 30 s lease, so it expires if ticking
            // stops without a release.
            AffordanceRegistry.TryReserve(local.Bed, character, 30f);
            Vector3 bedPos = local.Bed.transform.position;
            if (Vector3.Distance(pos, bedPos) > 2.0f)
            {
                AiHelpers.MoveTo(ai, dt, bedPos, 1.6f);
                return true;
            }

            ai.StopMoving();
            var anim = character.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetBool("attach_bed", true);
            return true;
        }

        private static void ReleaseBed(Character character, LocalState local)
        {
            if (local.Bed == null) return;
            AffordanceRegistry.ReleaseReservation(local.Bed, character);
            local.Bed = null;
            var anim = character.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetBool("attach_bed", false);
        }

        private static bool PlayerInBed(Bed bed)
        {
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // A bed counts as player-occupied when an in-bed player is within 2.5 m of it.
                if (p != null && p.InBed() && Vector3.Distance(p.transform.position, bed.transform.position) < 2.5f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A burning fire within 22 m lowers neglect by 0.5 per second, floored at 0. Without one,
        /// neglect rises by 1 per second, so an unlit hall triggers departure after about 120 s.
        /// </summary>
        private static void CheckHearthUpkeep(Character character, LocalState local, float dt)
        {
            bool fed = false;
            float radiusSq = 22f * 22f;
            var pos = character.transform.position;

            foreach (var fire in PieceRegistry.Fireplaces)
            {
                if (fire != null && fire.IsBurning() && (fire.transform.position - pos).sqrMagnitude <= radiusSq)
                {
                    fed = true;
                    break;
                }
            }

            if (fed) local.Neglect = Mathf.Max(0f, local.Neglect - dt * 0.5f);
            else local.Neglect += dt * 1.0f;
        }

        private static void AmbientChatter(Character character, ZDO zdo, LocalState local)
        {
            if (Time.time < local.NextChat) return;
            // The next chat time advances even when no player is near, so checks do not repeat
            // every tick.
            local.NextChat = Time.time + Random.Range(45f, 95f);

            if (!AiHelpers.PlayerNear(character.transform.position, 12f)) return;
            // A mood of -1 is set when no food was found, and it selects the hungry lines. A mood
            // of 0 or 1 selects the happy lines.
            string[] pool = zdo.GetInt("VF_WF_Mood", 0) >= 0 ? _happy : _hungry;
            AiHelpers.Say(character, pool[Random.Range(0, pool.Length)]);
        }
    }
}
