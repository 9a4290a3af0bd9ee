using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.Simulation;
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
    public static partial class FactionPatches
    {
        // ------------------------------------------------------------------ character creation

        /// <summary>
        /// Register AI agents with respective profiles when entering the zone.
        /// </summary>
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
                VirtualAgentDirector.TrackZdoDirectly(zdo); // track unloaded wayfarers too
            }
            else if (zdo.GetInt("VF_Raider_State", -1) >= 0)
            {
                VirtualAgentDirector.TrackZdoDirectly(zdo); // off-screen raiders keep simulating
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
    }
}
