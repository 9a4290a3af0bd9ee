using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Marauders;
using VikingFactions.Wayfarers;

namespace VikingFactions.Patches
{
    /// <summary>
    /// Spawn hooks: register wayfarers and raiders for off-screen simulation, hand vanilla raid events
    /// to raider factions, plus carry-speed and death-loot wiring for marauders.
    /// </summary>
    [HarmonyPatch]
    public static class FactionPatches
    {
        // ------------------------------------------------------------------ character creation

        [HarmonyPatch(typeof(Character), "Start")]
        [HarmonyPostfix]
        private static void Character_Start_Postfix(Character __instance)
        {
            // Players and disabled-mod runs are never registered; only NPC characters reach the
            // ZDO checks below.
            if (!ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer())
            {
                return;
            }

            // Characters without a valid net view have no synced state to read, so they are
            // skipped.
            ZNetView nview = AgentProfileRegistry.GetNView(__instance);
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Wayfarers are matched by prefab hash, while raiders are matched by a raider state of
            // zero or more, where -1 is the default for "not a raider".
            if (zdo.GetPrefab() == "VF_Wayfarer".GetStableHashCode())
            {
                HospitalityScanner.RegisterWayfarer(zdo);
                VikingAI.Simulation.VirtualAgentDirector.TrackZdoDirectly(zdo); // track unloaded caravans too
            }
            else if (zdo.GetInt("VF_Raider_State", -1) >= 0)
            {
                VikingAI.Simulation.VirtualAgentDirector.TrackZdoDirectly(zdo); // off-screen raiders keep simulating
            }
        }

        // ------------------------------------------------------------------ vanilla raid interception

        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        [HarmonyPrefix]
        private static bool RandEventSystem_SetRandomEvent_Prefix(RandomEvent ev, Vector3 pos, bool __runOriginal)
        {
            // Returning true here leaves the earlier prefix's skip decision in place instead of
            // overriding it.
            if (!__runOriginal)
            {
                return true; // another prefix already claimed this call
            }

            if (ev == null)
            {
                return true;
            }

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableMarauderHeists.Value || !ModConfig.InterceptVanillaRaids.Value)
            {
                return true;
            }

            // Only the server redirects raids, so clients always fall through to vanilla handling.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return true;
            }

            // Work out which faction should field this raid. If the event's own faction is unavailable,
            // fall back to a progressive pick; if none is available, vanilla runs.
            IRaiderFactionDefinition faction;
            // A mapped faction that is not available yet is replaced by a progressive pick, and
            // vanilla runs only when that also fails.
            if (RaiderFactionRegistry.TryGetFactionForVanillaEvent(ev.m_name, out faction))
            {
                if (!RaiderFactionRegistry.IsFactionAvailable(faction) && !RaiderFactionRegistry.TrySelectProgressiveFaction(out faction))
                {
                    return true;
                }
            }
            else if (!RaiderFactionRegistry.TrySelectProgressiveFaction(out faction))
            {
                return true; // no faction available — let vanilla run rather than silently eating it
            }

            RaiderCampDirector.ActiveCampRecord camp;
            // Vanilla is suppressed only when our raid actually starts; if the trigger fails, the
            // original event still fires.
            if (RaiderCampDirector.TriggerFactionRaid(faction.FactionId, pos, out camp))
            {
                return false; // swallow vanilla event; ours takes over
            }

            return true;
        }

        // ------------------------------------------------------------------ carry speed

        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetJogSpeedFactor_Postfix(Character __instance, ref float __result)
        {
            // Jog and run factors are both scaled, so a carrying raider slows down at either gait.
            if (IsCarrying(__instance))
            {
                __result *= ModConfig.RaiderCarrySpeedMultiplier.Value;
            }
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetRunSpeedFactor_Postfix(Character __instance, ref float __result)
        {
            if (IsCarrying(__instance))
            {
                __result *= ModConfig.RaiderCarrySpeedMultiplier.Value;
            }
        }

        /// <summary>
        /// Only characters with a carry entry whose flag is set count as carrying; anything else
        /// keeps normal speed.
        /// </summary>
        private static bool IsCarrying(Character c)
        {
            CarryBox box;
            return c != null && MarauderHeistBrainModule.CarryStates.TryGetValue(c, out box) && box.Carrying;
        }

        // ------------------------------------------------------------------ death loot

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        private static void Character_OnDeath_Postfix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            ZNetView nview = AgentProfileRegistry.GetNView(__instance);
            // Only the owner drops loot, so the stacks appear once and not once per peer that sees
            // the death.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null || zdo.GetInt("VF_Raider_State", -1) < 0)
            {
                return; // not a marauder
            }

            // Each stored stack is dropped about 0.6 up with up to 0.4 of random scatter, so the
            // drops don't sit on one point.
            List<ItemDrop.ItemData> loot = LootStore.LoadBase64(zdo, "VF_Raider_Loot").GetAllItems();
            for (int i = 0; i < loot.Count; i++)
            {
                Vector3 dropPos = __instance.transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f;
                ItemDrop.DropItem(loot[i], 0, dropPos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }

            // Clear so a respawned instance doesn't re-drop and isn't flagged as loaded.
            LootStore.SaveBase64(zdo, "VF_Raider_Loot", LootStore.NewInventory("VF_Loot"));
            // The stolen count is reset to zero because the off-screen task treats any count above
            // zero as carrying.
            zdo.Set("VF_Raider_Stolen", 0);
            MarauderHeistBrainModule.CarryStates.Remove(__instance);
        }
    }
}
