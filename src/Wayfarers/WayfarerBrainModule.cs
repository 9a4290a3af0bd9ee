/*
 * Drives a visiting traveller NPC through a three-stage visit that is stored as an int under
 * "VF_WF_State" on its ZDO: walk to a target hearth (Moving), stay there as a guest (Hospitality),
 * then walk back to an origin point and despawn (Departing). EvaluateUtility gives a fixed score
 * per stage, and only on the owning peer. Tick advances the stage and, while it is Hospitality,
 * decides each frame between leaving, eating from nearby containers, sleeping in a bed at night,
 * sitting in a chair or idling by the fire. Per-character timers, reservations and door-transit
 * progress live in a LocalState kept only in this process, while the stage, target positions, last
 * meal time and mood are kept on the ZDO. Bed, chair and hearth targets are all reached through
 * NavigateWithDoors, which routes through a door whenever a structure blocks the straight path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Locomotion;
using VikingAI.NPC.Affordances;
using VikingAI.Profiles;
using VikingAI.Tactics;
using VikingFactions.Core;
using VikingFactions.Configuration;

namespace VikingFactions.Wayfarers
{
    /// <summary>
    /// Brain module registered under the Id below. EvaluateUtility scores it against other modules,
    /// and Tick does the work once it is chosen.
    /// </summary>
    public sealed class WayfarerBrainModule : IAIBrainModule
    {
        /// <summary>
        /// Said by AmbientChatter while the "VF_WF_Mood" value is zero or above.
        /// </summary>
        private static readonly string[] _happy = new string[]
        {
            "A warm fire and good company!",
            "May Odin bless this hall.",
            "Fine shelter from the wilds.",
            "Nothing beats a hot hearth after a long march."
        };

        /// <summary>
        /// Said when TryMeal finds no food, and by AmbientChatter while the mood is negative.
        /// </summary>
        private static readonly string[] _hungry = new string[]
        {
            "The larders in this hall are bare...",
            "My stomach rumbles. Is there no food to spare?",
            "A warm fire, yet an empty table."
        };

        /// <summary>
        /// Said when TrySleep cannot reserve any bed. _depart is said when neglect forces the guest
        /// to leave.
        /// </summary>
        private static readonly string[] _noBed = new string[]
        {
            "Not a spare bunk in the hall tonight...",
            "Sleeping on the floorboards again, it seems."
        };

        private static readonly string[] _depart = new string[]
        {
            "The hearth grows cold. Time to move on.",
            "Safe travels, friend. I must return to the road."
        };

        public string Id => "VikingFactions.WayfarerHospitality";

        /// <summary>
        /// Writable accessor to the private combat target, so a dead or distant target can be
        /// cleared before the guest goes back to its visit.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> _targetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Writable accessor to the base AI's home point. It is moved to the hearth so the AI's own
        /// idea of home matches the visit target.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> _spawnPoint =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");

        /// <summary>
        /// Scores returned by EvaluateUtility: 60 for Moving or Departing, 50 while a hospitality
        /// need is pending, and 25 for plain idling at the hearth.
        /// </summary>
        private const float MovingScore = 60f;
        private const float ServiceScore = 50f;
        private const float HearthDwellingScore = 25f;

        /// <summary>
        /// Keyed weakly on the Character, so an entry disappears with its character. Nothing here
        /// is written to the ZDO, so it is lost if ownership moves to another peer.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, LocalState> _states = new ConditionalWeakTable<Character, LocalState>();

        internal static LocalState GetState(Character c)
        {
            // Creates a fresh LocalState the first time a character is seen.
            return _states.GetValue(c, _ => new LocalState());
        }

        /// <summary>
        /// Mutable per-guest bookkeeping. All times compare against Time.time, not network time.
        /// </summary>
        internal sealed class LocalState
        {
            /// <summary>
            /// The first chatter is delayed 15 to 35 s after the state is created, so a new guest
            /// does not speak at once.
            /// </summary>
            public float NextChat = Time.time + UnityEngine.Random.Range(15f, 35f);
            public float NextBedCheck;
            public float NextChairCheck;
            public float NextRoamTime;
            public Vector3 RoamOffset;
            /// <summary>
            /// Grows while no burning fireplace is near and while food is missing. Reaching 120
            /// sends the guest away.
            /// </summary>
            public float Neglect;
            public Component Bed;
            public Component Chair;
            /// <summary>
            /// BedTargetTime is when the current bed was chosen. LastProgressPos and
            /// LastProgressTime track the last time the guest moved more than 0.4 m, and both feed
            /// the stuck check in TrySleep.
            /// </summary>
            public float BedTargetTime;
            public Vector3 LastProgressPos;
            public float LastProgressTime;
            /// <summary>
            /// ChairSitEndTime ends a timed sit. The other chair fields are the chair counterpart
            /// of the bed stuck check.
            /// </summary>
            public float ChairSitEndTime;
            public float ChairTargetTime;
            public Vector3 LastChairProgressPos;
            public float LastChairProgressTime;
            /// <summary>
            /// Maps a bed or chair to the time until which it is skipped. Entries are never
            /// removed; they only stop applying once that time has passed.
            /// </summary>
            public readonly Dictionary<Bed, float> UnreachableBeds = new Dictionary<Bed, float>();
            public readonly Dictionary<Chair, float> UnreachableChairs = new Dictionary<Chair, float>();
            /// <summary>
            /// Starts at -1, which is not a valid stage, so the first Tick always runs the reset
            /// block for whatever stage it finds.
            /// </summary>
            public int LastObservedState = -1;
            public float StateStartTime;
            /// <summary>
            /// Door-transit state written and consumed by NavigateWithDoors. It is cleared whenever
            /// the stage changes.
            /// </summary>
            public Door TransitDoor;
            public Vector3 TransitEntrance;
            public Vector3 TransitExit;
            public bool InDoorwayPhase;
            public float NextDoorScanTime;
            /// <summary>
            /// Last time and position at which the approach to the hearth made more than 1.2 m of
            /// progress.
            /// </summary>
            public float LastApproachProgressTime;
            public Vector3 LastApproachPos;
        }

        /// <summary>
        /// Returns true only for a valid network view whose prefab hash matches the traveller
        /// prefab. zdo is set as soon as the view is valid, so it can be non-null even when the
        /// result is false.
        /// </summary>
        internal static bool IsWayfarer(Character c, out ZDO zdo)
        {
            zdo = null;
            ZNetView view = AgentProfileRegistry.GetNView(c);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            zdo = view.GetZDO();
            return zdo != null && zdo.GetPrefab() == "VF_Wayfarer".GetStableHashCode();
        }

        /// <summary>
        /// Returns 0 when the feature is disabled, for other characters, on non-owning peers, or
        /// while fighting a live target within 18 m. Otherwise it returns one of the three fixed
        /// scores.
        /// </summary>
        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableWayfarers.Value)
            {
                return 0f;
            }

            ZDO zdo;
            if (!IsWayfarer(character, out zdo))
            {
                return 0f;
            }

            // Only the owner runs this module, so two peers never drive the same guest.
            ZNetView view = AgentProfileRegistry.GetNView(character);
            if (view == null || !view.IsOwner())
            {
                return 0f;
            }

            // Yield to combat
            MonsterAI monsterAI = ai as MonsterAI;
            // A stale target, meaning one that is dead or more than 18 m away, is dropped and the
            // alert cleared so the visit can continue in the same evaluation. A close live target
            // gives 0, so this module does not compete during a fight.
            if (monsterAI != null && monsterAI.GetTargetCreature() != null)
            {
                Character target = monsterAI.GetTargetCreature();
                if (target == null ||
                    target.IsDead() ||
                    Vector3.Distance(character.transform.position, target.transform.position) > 18f)
                {
                    _targetCreature(monsterAI) = null;
                    AiHelpers.SetAlerted(ai, false);
                }
                else
                {
                    return 0f;
                }
            }

            int state = zdo.GetInt("VF_WF_State", 0);
            // Moving and Departing both score 60 without checking any needs.
            if (state != (int)WayfarerState.Hospitality) return MovingScore;

            LocalState local = GetState(character);
            double now = ZNet.instance.GetTimeSeconds();
            // A meal is due once the configured interval has passed since "VF_WF_LastMeal". When
            // the key is absent the default is the current time, so the elapsed time is 0 and no
            // meal is due. Night or neglect of 120 or more also raises the score to 50.
            if (now - zdo.GetFloat("VF_WF_LastMeal", (float)now) >= ModConfig.WayfarerMealIntervalSeconds.Value ||
                EnvMan.IsNight() ||
                local.Neglect >= 120f)
            {
                return ServiceScore;
            }

            // Neglect and chatter also advance during scoring, before Tick runs.
            // Passive idle service handling: track hearth upkeep and chatter
            CheckHearthUpkeep(character, local, Time.deltaTime);
            AmbientChatter(character, zdo, local);
            return HearthDwellingScore;
        }

        /// <summary>
        /// Runs the stage machine and returns false only for characters that are not travellers.
        /// Every stage handler writes a new stage straight to the ZDO, and the change is picked up
        /// on the next Tick.
        /// </summary>
        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            ZDO zdo;
            if (!IsWayfarer(character, out zdo))
            {
                return false;
            }

            LocalState local = GetState(character);
            int state = zdo.GetInt("VF_WF_State", 0);
            Vector3 myPos = character.transform.position;

            // Stage changes are detected by comparing with the last value seen rather than by the
            // code that writes them. This restarts the per-stage timeouts (50 s for Moving, 45 s
            // for Departing) and drops any door transit left from the previous stage.
            if (state != local.LastObservedState)
            {
                local.LastObservedState = state;
                local.StateStartTime = Time.time;
                local.TransitDoor = null;
                local.InDoorwayPhase = false;
                local.NextDoorScanTime = 0f;
                local.LastApproachProgressTime = Time.time;
                local.LastApproachPos = myPos;
            }

            // State 0: Moving toward Hearth
            if (state == (int)WayfarerState.Moving)
            {
                Vector3 target = zdo.GetVec3("VF_WF_TargetPos", myPos);
                // Arrival is within 8 m horizontally. Any door transit is cleared, the stage
                // becomes Hospitality with a "VF_WF_Since" timestamp, and the home point is set to
                // the hearth both in the AI field and on the ZDO.
                if (Utils.DistanceXZ(myPos, target) <= 8f)
                {
                    local.TransitDoor = null;
                    local.InDoorwayPhase = false;
                    zdo.Set("VF_WF_State", (int)WayfarerState.Hospitality);
                    zdo.Set("VF_WF_Since", (float)ZNet.instance.GetTimeSeconds());
                    _spawnPoint(ai) = target;
                    zdo.Set(ZDOVars.s_spawnPoint, target);
                    ai.StopMoving();
                    AiHelpers.Say(character, "Hail! May a weary traveler share your hearth?", 3.5f);
                    return true;
                }

                // Moving more than 1.2 m resets the stall anchor. The give-up check sits in the
                // else branch, so it fires only on a tick without such progress. Example: stuck
                // for 25 s, or at least 50 s into the stage while making no progress this tick,
                // turns the guest around.
                if (Vector3.Distance(myPos, local.LastApproachPos) > 1.2f)
                {
                    local.LastApproachPos = myPos;
                    local.LastApproachProgressTime = Time.time;
                }
                else if (Time.time - local.LastApproachProgressTime >= 25f ||
                         Time.time - local.StateStartTime >= 50f)
                {
                    local.TransitDoor = null;
                    local.InDoorwayPhase = false;
                    AiHelpers.Say(character, "A stout fortress, but barred to wanderers. Safe journeys!", 3.5f);
                    zdo.Set("VF_WF_State", (int)WayfarerState.Departing);
                    return true;
                }

                NavigateWithDoors(ai, character, profile, myPos, target, local, dt, 2f);
                return true;
            }

            // State 2: Departing
            if (state == (int)WayfarerState.Departing)
            {
                ReleaseBed(character, local);
                ReleaseChair(character, local);
                // With no stored origin the default is the current position, so the distance is 0
                // and the guest despawns at once.
                Vector3 depart = zdo.GetVec3("VF_WF_OriginPos", myPos);
                Vector3 target = zdo.GetVec3("VF_WF_TargetPos", myPos);
                
                if (Utils.DistanceXZ(myPos, depart) <= 12f)
                {
                    CleanDespawn(character, zdo);
                    return true;
                }

                // Once 35 m or more from the hearth, the guest vanishes as soon as the point 1 m
                // above its feet has no roof over it, so it is not removed while still indoors.
                if (Utils.DistanceXZ(myPos, target) >= 35f)
                {
                    bool covered;
                    float roofHeight;
                    Cover.GetCoverForPoint(myPos + Vector3.up, out roofHeight, out covered, 0.5f);
                    if (!covered)
                    {
                        CleanDespawn(character, zdo);
                        return true;
                    }
                }

                // Hard limit: 45 s after Departing began, the guest despawns wherever it is.
                if (Time.time - local.StateStartTime >= 45f)
                {
                    AiHelpers.Say(character, "Farewell, friends. The road calls!", 3.5f);
                    CleanDespawn(character, zdo);
                    return true;
                }

                NavigateWithDoors(ai, character, profile, myPos, depart, local, dt, 2f);
                return true;
            }

            // State 1: Hospitality
            Vector3 hearthPos = zdo.GetVec3("VF_WF_TargetPos", myPos);
            // Puts the AI home point back on the hearth whenever it has drifted more than 10 m
            // from it.
            if (Vector3.Distance(_spawnPoint(ai), hearthPos) > 10f)
            {
                _spawnPoint(ai) = hearthPos;
                zdo.Set(ZDOVars.s_spawnPoint, hearthPos);
            }

            // Runs with the real dt here. By day EvaluateUtility also calls it, which is where the
            // doubled rate described on CheckHearthUpkeep comes from.
            CheckHearthUpkeep(character, local, dt);

            // 1. High Neglect -> Depart
            // Neglect is checked before meals, so a cold hearth sends the agent away even when
            // food is due.
            if (local.Neglect >= 120f)
            {
                ReleaseBed(character, local);
                ReleaseChair(character, local);
                AiHelpers.Say(character, _depart[UnityEngine.Random.Range(0, _depart.Length)], 3.5f);
                zdo.Set("VF_WF_State", (int)WayfarerState.Departing);
                return true;
            }

            // 2. Meal Service
            double now = ZNet.instance.GetTimeSeconds();
            // Same due-check as in scoring. The chair is given up first so the guest can walk to a
            // container. When TryMeal finds no food it returns false and the guest falls through
            // to resting.
            if (now - zdo.GetFloat("VF_WF_LastMeal", (float)now) >= ModConfig.WayfarerMealIntervalSeconds.Value)
            {
                ReleaseChair(character, local);
                if (TryMeal(ai, character, zdo, local, now, dt))
                {
                    return true;
                }
            }

            // 3. Night Relaxation
            // At night the chair is given up and a bed is tried first, with the hearth as
            // fallback. By day any bed is released.
            if (EnvMan.IsNight())
            {
                ReleaseChair(character, local);
                if (TrySleep(ai, character, profile, local, hearthPos, dt))
                {
                    return true;
                }
                if (TryRestOrWarm(ai, character, profile, zdo, local, hearthPos, dt))
                {
                    return true;
                }
            }
            else
            {
                ReleaseBed(character, local);
                if (TryRestOrWarm(ai, character, profile, zdo, local, hearthPos, dt))
                {
                    return true;
                }
            }

            // 4. Ambient chatter near player
            AmbientChatter(character, zdo, local);
            return true;
        }

        /// <summary>
        /// Claims a nearby chair and sits for a while. With no chair it idles on a small random
        /// spot in front of the hearth fire. Returns false only when a chair approach is abandoned
        /// as stuck, which lets Tick fall through to chatter.
        /// </summary>
        private static bool TryRestOrWarm(BaseAI ai, Character character, AgentBehaviorProfile profile, ZDO zdo, LocalState local, Vector3 hearthPos, float dt)
        {
            Vector3 myPos = character.transform.position;

            // A new chair is searched for at most every 4 s, and only while none is held.
            if (local.Chair == null && Time.time >= local.NextChairCheck)
            {
                local.NextChairCheck = Time.time + 4f;
                Chair bestChair = null;
                // Starts at 25 m squared, so only chairs closer than 25 m to the hearth or to the
                // guest can win.
                float bestDistSqr = 25f * 25f;

                foreach (Chair chair in PieceRegistry.Chairs)
                {
                    if (chair == null || AffordanceRegistry.IsReservedByOther(chair, character))
                    {
                        continue;
                    }
                    if (local.UnreachableChairs.TryGetValue(chair, out float skipUntil) && Time.time < skipUntil)
                    {
                        continue;
                    }
                    // Chairs more than 1.8 m above or below the guest are skipped, which keeps the
                    // search on the guest's floor.
                    if (Mathf.Abs(chair.transform.position.y - myPos.y) > 1.8f)
                    {
                        continue;
                    }

                    float distHearthSqr = (chair.transform.position - hearthPos).sqrMagnitude;
                    float distSelfSqr = (chair.transform.position - myPos).sqrMagnitude;
                    if (distHearthSqr > 25f * 25f && distSelfSqr > 25f * 25f)
                    {
                        continue;
                    }

                    // A chair is ranked by the smaller of its two distances. Example: a chair 20 m
                    // from the hearth but 3 m from the guest ranks at 9, ahead of one 4 m from
                    // both, which ranks at 16.
                    float minDistSqr = Mathf.Min(distHearthSqr, distSelfSqr);
                    if (minDistSqr < bestDistSqr)
                    {
                        bestDistSqr = minDistSqr;
                        bestChair = chair;
                    }
                }

                // The chair is held only if the reservation succeeds. A lost race leaves the guest
                // chairless until the next scan.
                if (bestChair != null && AffordanceRegistry.TryReserve(bestChair, character, 90f))
                {
                    local.Chair = bestChair;
                    local.ChairTargetTime = Time.time;
                    local.LastChairProgressPos = myPos;
                    local.LastChairProgressTime = Time.time;
                }
            }

            if (local.Chair != null)
            {
                // The hold is requested again with 30 on every tick while the chair is the target.
                AffordanceRegistry.TryReserve(local.Chair, character, 30f);
                Chair targetChairComp = local.Chair as Chair;
                // The attach point is used when the chair has one, otherwise the chair's own
                // position.
                Vector3 chairPos = (targetChairComp != null && targetChairComp.m_attachPoint != null) ? targetChairComp.m_attachPoint.position : targetChairComp.transform.position;

                // While seated, the guest stays until ChairSitEndTime. It then stands up, waits 30
                // to 60 s before looking for another chair, and picks a new hearth roam spot 15 to
                // 30 s later.
                if (NpcAttachmentController.IsCharacterAttached(character))
                {
                    if (Time.time >= local.ChairSitEndTime)
                    {
                        ReleaseChair(character, local);
                        local.NextChairCheck = Time.time + UnityEngine.Random.Range(30f, 60f);
                        local.NextRoamTime = Time.time + UnityEngine.Random.Range(15f, 30f);
                    }
                    return true;
                }

                float horizDist = Utils.DistanceXZ(myPos, chairPos);
                float vertDist = Mathf.Abs(myPos.y - chairPos.y);

                // Sits only within 1.25 m horizontally and 0.85 m vertically, and only when the
                // line-of-sight test passes. The sit lasts 45 to 90 s.
                if (horizDist <= 1.25f && vertDist <= 0.85f && CanReachAffordance(myPos, chairPos, targetChairComp))
                {
                    ai.StopMoving();
                    NpcAttachmentController.AttachToChair(character, targetChairComp);
                    local.ChairSitEndTime = Time.time + UnityEngine.Random.Range(45f, 90f);
                    return true;
                }

                // Stuck check: moving more than 0.4 m resets it. In a tick without such progress,
                // more than 6 s since the last progress or more than 18 s since the chair was
                // chosen marks it unreachable for 45 s and releases it.
                if (Vector3.Distance(myPos, local.LastChairProgressPos) > 0.4f)
                {
                    local.LastChairProgressPos = myPos;
                    local.LastChairProgressTime = Time.time;
                }
                else if (Time.time - local.LastChairProgressTime > 6f || Time.time - local.ChairTargetTime > 18f)
                {
                    local.UnreachableChairs[targetChairComp] = Time.time + 45f;
                    ReleaseChair(character, local);
                    return false;
                }

                NavigateWithDoors(ai, character, profile, myPos, chairPos, local, dt, 1.1f);
                return true;
            }

            // Uses the first fireplace within 2 m of the hearth point (squared distance below 4)
            // and stands 2.2 m out along its forward axis. If none is found, the hearth point
            // itself is used.
            Vector3 hearthFire = hearthPos;
            foreach (Fireplace fireplace in PieceRegistry.Fireplaces)
            {
                if (fireplace != null && (fireplace.transform.position - hearthPos).sqrMagnitude < 4f)
                {
                    hearthFire = fireplace.transform.position + fireplace.transform.forward * 2.2f;
                    break;
                }
            }

            // Beyond 4.5 m horizontally the guest walks back to the fire before any roaming.
            if (Utils.DistanceXZ(myPos, hearthFire) > 4.5f)
            {
                NavigateWithDoors(ai, character, profile, myPos, hearthFire, local, dt, 1.8f);
                return true;
            }

            // Every 40 to 80 s a new random offset is drawn on a ring 0.8 to 2.0 m around the fire
            // spot, which gives small idle shuffles.
            if (Time.time >= local.NextRoamTime)
            {
                local.NextRoamTime = Time.time + UnityEngine.Random.Range(40f, 80f);
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(0.8f, 2.0f);
                local.RoamOffset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }

            Vector3 targetSpot = hearthFire + local.RoamOffset;
            if (Utils.DistanceXZ(myPos, targetSpot) > 1.2f)
            {
                NavigateWithDoors(ai, character, profile, myPos, targetSpot, local, dt, 1.0f);
                return true;
            }

            // In place: stop and face the hearth point, not the offset fire spot.
            ai.StopMoving();
            AiHelpers.LookAt(ai, hearthPos);
            return true;
        }

        /// <summary>
        /// Does nothing when no chair is held. Otherwise it drops the reservation, clears the sit
        /// timer and detaches the character.
        /// </summary>
        private static void ReleaseChair(Character character, LocalState local)
        {
            if (local.Chair == null)
            {
                return;
            }
            AffordanceRegistry.ReleaseReservation(local.Chair, character);
            local.Chair = null;
            local.ChairSitEndTime = 0f;
            NpcAttachmentController.Detach(character);
        }

        /// <summary>
        /// Picks the nearest container within 22 m that is not in use and holds any food item, and
        /// takes the first such item found in it. It walks there, then eats one unit. Returns false
        /// only when nothing qualifies.
        /// </summary>
        private static bool TryMeal(BaseAI ai, Character character, ZDO zdo, LocalState local, double now, float dt)
        {
            Container bestContainer = null;
            ItemDrop.ItemData bestFood = null;
            float bestDistSqr = float.MaxValue;
            Vector3 myPos = character.transform.position;

            foreach (Container container in PieceRegistry.Containers)
            {
                if (container == null)
                {
                    continue;
                }

                float distSqr = (container.transform.position - myPos).sqrMagnitude;
                // Containers no closer than the current best are skipped before their inventory is
                // read. Example: with a food container already found at 10 m (100), one at 15 m
                // (225) is never opened.
                if (distSqr > 22f * 22f || distSqr >= bestDistSqr || container.IsInUse())
                {
                    continue;
                }

                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item?.m_shared != null && item.m_shared.m_food > 0f)
                    {
                        bestDistSqr = distSqr;
                        bestContainer = container;
                        bestFood = item;
                        break;
                    }
                }
            }

            // With no food, the mood drops to -1, neglect rises by 1.5 times dt, and a hungry line
            // is said at most once every 35 to 60 s.
            if (bestContainer == null || bestFood == null)
            {
                zdo.Set("VF_WF_Mood", -1);
                local.Neglect += dt * 1.5f;
                if (Time.time >= local.NextChat)
                {
                    local.NextChat = Time.time + UnityEngine.Random.Range(35f, 60f);
                    AiHelpers.Say(character, _hungry[UnityEngine.Random.Range(0, _hungry.Length)], 3.5f);
                }
                return false;
            }

            // The guest walks until within 2.2 m of the container, and one unit is taken only
            // after that.
            if (Vector3.Distance(myPos, bestContainer.transform.position) > 2.2f)
            {
                AiHelpers.MoveTo(ai, dt, bestContainer.transform.position, 1.8f);
                return true;
            }

            ai.StopMoving();
            AiHelpers.LookAt(ai, bestContainer.transform.position);
            // Takes ownership of the container's network object before its inventory is changed.
            ZNetView itemView = bestContainer.GetComponent<ZNetView>();
            if (itemView != null && itemView.IsValid())
            {
                itemView.ClaimOwnership();
            }

            string foodName = bestFood.m_shared.m_name;
            // The name is read before the removal, in case the item object is gone afterwards. A
            // meal resets the last-meal time, sets the mood to 1, cuts neglect by 45 (floored at
            // 0) and heals 25.
            bestContainer.GetInventory().RemoveOneItem(bestFood);
            zdo.Set("VF_WF_LastMeal", (float)now);
            zdo.Set("VF_WF_Mood", 1);
            local.Neglect = Mathf.Max(0f, local.Neglect - 45f);
            character.Heal(25f, true);
            AiHelpers.Say(character, "Grateful for the " + Localization.instance.Localize(foodName) + "!", 3.5f);
            local.NextChat = Time.time + UnityEngine.Random.Range(45f, 90f);
            return true;
        }

        /// <summary>
        /// Reserves and walks to a bed and lies in it. Returns false while waiting out the 3 s
        /// search cooldown, when no bed can be reserved, or when the approach is abandoned, and
        /// Tick then tries the hearth instead.
        /// </summary>
        private static bool TrySleep(BaseAI ai, Character character, AgentBehaviorProfile profile, LocalState local, Vector3 hearthPos, float dt)
        {
            Vector3 myPos = character.transform.position;

            if (local.Bed == null)
            {
                if (Time.time < local.NextBedCheck)
                {
                    return false;
                }

                local.NextBedCheck = Time.time + 3f;
                Bed bestBed = null;
                // Beds within 50 m of the guest or of the hearth pass the filter, but ranking uses
                // only the distance to the guest against a 50 m start. In effect only beds within
                // 50 m of the guest can be picked.
                float bestDistSqr = 50f * 50f;
                foreach (Bed bed in PieceRegistry.Beds)
                {
                    // Beds that are reserved by someone else, occupied by a nearby player, or
                    // still marked unreachable are skipped.
                    if (bed == null || AffordanceRegistry.IsReservedByOther(bed, character) || PlayerInBed(bed))
                    {
                        continue;
                    }
                    if (local.UnreachableBeds.TryGetValue(bed, out float skipUntil) && Time.time < skipUntil)
                    {
                        continue;
                    }

                    float distSelf = (bed.transform.position - myPos).sqrMagnitude;
                    float distHearth = (bed.transform.position - hearthPos).sqrMagnitude;
                    if (distSelf > 50f * 50f && distHearth > 50f * 50f)
                    {
                        continue;
                    }
                    if (distSelf < bestDistSqr)
                    {
                        bestDistSqr = distSelf;
                        bestBed = bed;
                    }
                }

                // If no bed can be held, a no-bed line is said at most once every 35 to 60 s.
                if (bestBed != null && AffordanceRegistry.TryReserve(bestBed, character, 60f))
                {
                    local.Bed = bestBed;
                    local.BedTargetTime = Time.time;
                    local.LastProgressPos = myPos;
                    local.LastProgressTime = Time.time;
                }
                else
                {
                    if (Time.time >= local.NextChat)
                    {
                        local.NextChat = Time.time + UnityEngine.Random.Range(35f, 60f);
                        AiHelpers.Say(character, _noBed[UnityEngine.Random.Range(0, _noBed.Length)], 3.5f);
                    }
                    return false;
                }
            }

            AffordanceRegistry.TryReserve(local.Bed, character, 30f);
            Bed targetBed = local.Bed as Bed;
            // Once attached, the guest stays until ReleaseBed runs: by day, on departure, or when
            // a meal is due. There is no timed wake-up here.
            if (NpcAttachmentController.IsCharacterAttached(character))
            {
                return true;
            }

            Vector3 bedPos = targetBed.transform.position;
            float distHoriz = Utils.DistanceXZ(myPos, bedPos);
            float distVert = Mathf.Abs(myPos.y - bedPos.y);

            // Lies down within 1.4 m horizontally and 0.85 m vertically with a clear line, and
            // marks the guest as in bed on its ZDO.
            if (distHoriz <= 1.4f && distVert <= 0.85f && CanReachAffordance(myPos, bedPos, targetBed))
            {
                ai.StopMoving();
                NpcAttachmentController.AttachToBed(character, targetBed);
                if (IsWayfarer(character, out ZDO sleepZdo))
                {
                    sleepZdo.Set(ZDOVars.s_inBed, true);
                }
                return true;
            }

            // Same stuck rule as for chairs: 0.4 m of progress resets it, and otherwise 6 s of no
            // progress or 18 s overall marks the bed unreachable for 45 s.
            if (Vector3.Distance(myPos, local.LastProgressPos) > 0.4f)
            {
                local.LastProgressPos = myPos;
                local.LastProgressTime = Time.time;
            }
            else if (Time.time - local.LastProgressTime > 6f || Time.time - local.BedTargetTime > 18f)
            {
                if (local.Bed is Bed failedBed)
                {
                    local.UnreachableBeds[failedBed] = Time.time + 45f;
                }
                ReleaseBed(character, local);
                return false;
            }

            NavigateWithDoors(ai, character, profile, myPos, bedPos, local, dt, 1.2f);
            return true;
        }

        /// <summary>
        /// Does nothing when no bed is held. Otherwise it drops the reservation, detaches the
        /// character and clears the in-bed flag on the ZDO.
        /// </summary>
        private static void ReleaseBed(Character character, LocalState local)
        {
            if (local.Bed == null)
            {
                return;
            }
            AffordanceRegistry.ReleaseReservation(local.Bed, character);
            local.Bed = null;
            NpcAttachmentController.Detach(character);
            if (IsWayfarer(character, out ZDO releaseZdo))
            {
                releaseZdo.Set(ZDOVars.s_inBed, false);
            }
        }

        /// <summary>
        /// True if any player who is in bed stands within 2.5 m of this bed's position.
        /// </summary>
        private static bool PlayerInBed(Bed bed)
        {
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.InBed() && Vector3.Distance(player.transform.position, bed.transform.position) < 2.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A burning fire within 22 m lowers neglect by 0.5 per second, floored at 0. Without one,
        /// neglect rises by 1 per second. By day this runs both while scoring and in Tick, so both
        /// rates double and an unlit hall triggers departure after about 60 s. At night scoring
        /// returns before it, so departure takes about 120 s.
        /// </summary>
        private static void CheckHearthUpkeep(Character character, LocalState local, float dt)
        {
            bool lit = false;
            float radiusSqr = 22f * 22f;
            Vector3 myPos = character.transform.position;

            foreach (Fireplace fireplace in PieceRegistry.Fireplaces)
            {
                if (fireplace != null && fireplace.IsBurning() && (fireplace.transform.position - myPos).sqrMagnitude <= radiusSqr)
                {
                    lit = true;
                    break;
                }
            }

            local.Neglect = lit
                ? Mathf.Max(0f, local.Neglect - (dt * 0.5f))
                : local.Neglect + dt;
        }

        /// <summary>
        /// The timer is pushed 45 to 95 s ahead even when no player is within 12 m, so a missed
        /// chance is not retried until then.
        /// </summary>
        private static void AmbientChatter(Character character, ZDO zdo, LocalState local)
        {
            if (Time.time < local.NextChat)
            {
                return;
            }
            local.NextChat = Time.time + UnityEngine.Random.Range(45f, 95f);
            if (!AiHelpers.PlayerNear(character.transform.position, 12f))
            {
                return;
            }
            // A missing mood reads as 0 and picks the happy pool. Only a negative mood, which
            // TryMeal sets when no food is found, picks the hungry pool.
            string[] pool = zdo.GetInt("VF_WF_Mood", 0) >= 0 ? _happy : _hungry;
            AiHelpers.Say(character, pool[UnityEngine.Random.Range(0, pool.Length)], 3.5f);
        }

        /// <summary>
        /// Casts a ray from 1 m above the guest to 0.2 m above the target. A hit still counts as
        /// reachable when the collider belongs to the target's hierarchy or to the same Piece.
        /// Targets closer than 0.25 m, and rays that hit nothing, also count as reachable.
        /// </summary>
        private static bool CanReachAffordance(Vector3 agentPos, Vector3 targetPos, Component targetComponent)
        {
            Vector3 origin = agentPos + Vector3.up * 1.0f;
            Vector3 target = targetPos + Vector3.up * 0.2f;
            Vector3 dir = target - origin;
            float dist = dir.magnitude;
            if (dist <= 0.25f)
            {
                return true;
            }

            int mask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (Physics.Raycast(origin, dir.normalized, out RaycastHit hit, dist, mask))
            {
                if (targetComponent != null)
                {
                    if (hit.collider.transform.IsChildOf(targetComponent.transform) || targetComponent.transform.IsChildOf(hit.collider.transform))
                    {
                        return true;
                    }
                    Piece targetPiece = targetComponent.GetComponentInParent<Piece>();
                    if (targetPiece != null && hit.collider.GetComponentInParent<Piece>() == targetPiece)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves toward finalTarget. While a door transit is active, it first walks to the door's
        /// entrance point, opens the door, and pushes through to the exit point. Only after that,
        /// or with no transit, does it move straight to the target.
        /// </summary>
        private static void NavigateWithDoors(BaseAI ai, Character character, AgentBehaviorProfile profile, Vector3 currentPos, Vector3 finalTarget, LocalState local, float dt, float arriveDist = 2f)
        {
            if (local.TransitDoor != null)
            {
                // A destroyed door cancels the transit and falls back to a normal scan.
                if (local.TransitDoor.gameObject == null)
                {
                    local.TransitDoor = null;
                    local.InDoorwayPhase = false;
                }
                else
                {
                    Vector3 doorPos = local.TransitDoor.transform.position;
                    float distToEntrance = Utils.DistanceXZ(currentPos, local.TransitEntrance);
                    float distToDoor = Utils.DistanceXZ(currentPos, doorPos);
                    float distToExit = Utils.DistanceXZ(currentPos, local.TransitExit);

                    if (!local.InDoorwayPhase)
                    {
                        // The door is opened within 1.4 m of the entrance or 3.2 m of the door.
                        // The doorway phase then starts in this same call.
                        if (distToEntrance <= 1.4f || distToDoor <= 3.2f)
                        {
                            DoorTraversalController.OpenDoor(local.TransitDoor, character, profile);
                            local.InDoorwayPhase = true;
                        }
                        else
                        {
                            AiHelpers.MoveTo(ai, dt, local.TransitEntrance, 1.2f, false);
                            return;
                        }
                    }
                    
                    if (local.InDoorwayPhase)
                    {
                        // The transit ends within 1.5 m of the exit, or within 2.2 m of the door
                        // once the straight path is clear. Until then the door is opened again and
                        // the guest walks toward the exit each tick.
                        if (distToExit <= 1.5f || (distToDoor <= 2.2f && !DoorTraversalController.IsPathBlockedByStructure(currentPos, finalTarget, out _)))
                        {
                            local.TransitDoor = null;
                            local.InDoorwayPhase = false;
                        }
                        else
                        {
                            DoorTraversalController.OpenDoor(local.TransitDoor, character, profile);
                            AiHelpers.MoveTo(ai, dt, local.TransitExit, 1.2f, false);
                            return;
                        }
                    }
                }
            }

            // Scans for blocking structures at most every 1.2 s. When the path is blocked and
            // TryFindTransitDoor (given 35) finds a door, a new transit starts at the entrance.
            if (Time.time >= local.NextDoorScanTime)
            {
                local.NextDoorScanTime = Time.time + 1.2f;
                if (DoorTraversalController.IsPathBlockedByStructure(currentPos, finalTarget, out RaycastHit _))
                {
                    if (DoorTraversalController.TryFindTransitDoor(currentPos, finalTarget, 35f, out Door newDoor, out Vector3 entrance, out Vector3 exit))
                    {
                        local.TransitDoor = newDoor;
                        local.TransitEntrance = entrance;
                        local.TransitExit = exit;
                        local.InDoorwayPhase = false;
                        AiHelpers.MoveTo(ai, dt, local.TransitEntrance, 1.2f, false);
                        return;
                    }
                }
            }

            // Default: direct move with the caller's arrival distance.
            AiHelpers.MoveTo(ai, dt, finalTarget, arriveDist);
        }

        /// <summary>
        /// Removes the network object first, when a valid one exists, and then destroys the local
        /// GameObject.
        /// </summary>
        private static void CleanDespawn(Character character, ZDO zdo)
        {
            if (ZDOMan.instance != null && zdo != null && zdo.IsValid())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
            if (character != null && character.gameObject != null)
            {
                UnityEngine.Object.Destroy(character.gameObject);
            }
        }
    }
}
