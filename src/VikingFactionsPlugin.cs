/*
 * Wires the faction mod into the host AI framework at startup. Awake sets up config, raider
 * factions, brain modules, virtual tasks, interaction, prefab registration, console commands and
 * Harmony patches, in that order. Update drives the hospitality scanner every frame while the mod
 * is enabled. OnDestroy removes the two event subscriptions and the patches. Agents restored after
 * a world load are sorted by prefab hash: wayfarer ZDOs go to HospitalityScanner, and other ZDOs
 * carrying a raider state go to RaiderCampDirector.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using VikingAI.NPC.Dialogue;
using VikingAI.Simulation;
using VikingAI.Tactics;
using VikingFactions.Configuration;
using VikingFactions.Marauders;
using VikingFactions.Telemetry;
using VikingFactions.Wayfarers;

namespace VikingFactions
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.vallerex.vikingai")]
    public class VikingFactionsPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikingfactions";
        public const string ModName = "VikingFactions";
        public const string ModVersion = "0.1.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // The static Log is set first because other classes, such as HospitalityScanner when
            // it dispatches a wayfarer, write through VikingFactionsPlugin.Log.
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // Config
            ModConfig.Init(Config);

            // Registries
            RaiderFactionRegistry.RegisterBuiltInFactions();

            // Brain Pipeline
            BrainPipeline.RegisterModule(new WayfarerBrainModule());
            BrainPipeline.RegisterModule(new MarauderHeistBrainModule());

            // Virtual Tasks
            VirtualAgentDirector.RegisterTask(new WayfarerVirtualTask());
            VirtualAgentDirector.RegisterTask(new MarauderVirtualTask());
            // This must be subscribed for restored wayfarers to rejoin the scanner's count after a
            // reload; otherwise the scanner would only know wayfarers it spawned in this session.
            VirtualAgentDirector.OnAgentRestored += OnAgentRestoredAfterWorldLoad;

            // Interaction
            NpcInteractionRegistry.Register(new WayfarerInteractionHandler());

            // Prefabs (call after vanilla prefabs are available)
            PrefabManager.OnVanillaPrefabsAvailable += FactionPrefabs.RegisterAll;

            // Console Commands
            VikingFactionsConsoleCommand.Register();

            // Harmony Patches
            _harmony = new Harmony(ModGuid);
            // PatchAll applies every Harmony patch class in this assembly under the mod's GUID,
            // which UnpatchSelf later removes.
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully.");
        }

        private void Update()
        {
            // HospitalityScanner.Tick repeats this check and throttles itself to one scan per 15
            // seconds, so calling it every frame is cheap.
            if (!ModConfig.ModEnabled.Value) return;
            HospitalityScanner.Tick();
        }

        private void OnDestroy()
        {
            VirtualAgentDirector.OnAgentRestored -= OnAgentRestoredAfterWorldLoad;
            PrefabManager.OnVanillaPrefabsAvailable -= FactionPrefabs.RegisterAll;
            // The null-conditional covers the case where Awake never reached the Harmony setup.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// The prefab hash is compared with the stable hash of the wayfarer prefab name, which is
        /// the same value the ZDO stores for that prefab.
        /// </summary>
        private static void OnAgentRestoredAfterWorldLoad(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return;
            int prefabHash = zdo.GetPrefab();

            // Register Wayfarers
            if (prefabHash == "VF_Wayfarer".GetStableHashCode())
            {
                // Returning here means a wayfarer is never also treated as a camp piece, even if
                // it carried a raider state.
                HospitalityScanner.RegisterWayfarer(zdo);
                return;
            }

            // Register Camp pieces
            int state = zdo.GetInt("VF_Raider_State", -1);
            // GetInt returns -1 when the key is absent, so any stored state of 0 or more marks the
            // ZDO as a camp piece.
            if (state >= 0)
            {
                RaiderCampDirector.RegisterCampPiece(zdo);
            }
        }
    }
}
