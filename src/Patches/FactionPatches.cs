/*
 * Harmony patches linking the faction systems to game hooks. On the server, a prefix on
 * SetRandomEvent replaces a vanilla random event with a faction camp raid when a faction can be
 * picked and the camp is built. Postfixes on the jog and run speed factors slow characters that
 * IsCarrying reports. A death postfix drops a raider's persisted loot on the owning peer, then
 * resets its ZDO loot, its stolen counter and its carry entry.
 */
using HarmonyLib;
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Simulation;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Marauders;
using VikingFactions.Wayfarers;

namespace VikingFactions.Patches
{
    [HarmonyPatch]
    public static partial class FactionPatches
    {
        /// <summary>
        /// Intercept vanilla random events to spawn custom marauder camps.
        /// </summary>
        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        [HarmonyPrefix]
        private static bool RandEventSystem_SetRandomEvent_Prefix(RandomEvent ev, Vector3 pos, bool __runOriginal)
        {
            // When an earlier prefix has already skipped the original, this one returns true and
            // adds nothing.
            if (!__runOriginal)
            {
                return true;
            }

            if (ev == null)
            {
                return true;
            }

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableMarauderHeists.Value || !ModConfig.InterceptVanillaRaids.Value)
            {
                return true;
            }

            // Only the server replaces events; clients keep vanilla behaviour.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return true;
            }

            // The faction mapped to the event name is used if available; otherwise a progressively
            // selected faction is used, and if none exists the vanilla event runs.
            if (!RaiderFactionRegistry.TryGetFactionForVanillaEvent(ev.m_name, out var faction))
            {
                // Progressive selection fallback for vanilla bonus events
                if (!RaiderFactionRegistry.TrySelectProgressiveFaction(out faction))
                {
                    return true; // Let vanilla spawn normally if nothing matches
                }
            }
            else
            {
                if (!RaiderFactionRegistry.IsFactionAvailable(faction))
                {
                    // Try to find an alternative unlocked faction instead
                    if (!RaiderFactionRegistry.TrySelectProgressiveFaction(out faction))
                    {
                        return true;
                    }
                }
            }

            // The vanilla event is skipped only when the camp raid actually started; any failure
            // lets it run.
            if (RaiderCampDirector.TriggerFactionRaid(faction.FactionId, pos, out _))
            {
                return false; // Suppress vanilla spawn since custom camp was built
            }

            return true;
        }

        /// <summary>
        /// Raider loot carry speed penalty factor.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetJogSpeedFactor_Postfix(Character __instance, ref float __result)
        {
            if (IsCarrying(__instance))
            {
                // The game's factor is scaled; a multiplier of 0.7 turns 1.0 into 0.7.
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
        /// Drop stolen loot on death.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        private static void Character_OnDeath_Postfix(Character __instance)
        {
            // Players are skipped, and only the owner drops loot, so items are spawned once rather
            // than on every peer.
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            var nview = AgentProfileRegistry.GetNView(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            var zdo = nview.GetZDO();
            if (zdo == null || zdo.GetInt("VF_Raider_State", -1) < 0)
            {
                return;
            }

            var loot = LootStore.LoadBase64(zdo, "VF_Raider_Loot");
            var items = loot.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Each item spawns 0.6 m above the body, offset randomly within 0.4 m, with a
                // random yaw.
                Vector3 pos = __instance.transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f;
                ItemDrop.DropItem(item, 0, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }

            // Clear the inventory so repeated calls don't duplicate items
            LootStore.SaveBase64(zdo, "VF_Raider_Loot", LootStore.NewInventory("VF_Loot"));
            zdo.Set("VF_Raider_Stolen", 0);
            MarauderHeistBrainModule.CarryStates.Remove(__instance);
        }
    }
}
