using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingFactions.Marauders;
using VikingFactions.Wayfarers;

namespace VikingFactions.Telemetry
{
    /// <summary>
    /// Cheat-only console command "vf". With no argument it defaults to status.
    /// </summary>
    public sealed class VikingFactionsConsoleCommand : ConsoleCommand
    {
        public override string Name => "vf";
        public override string Help => "VikingFactions tools (spawn_wayfarer, trigger_raid [marauders|draugr|fulings], status, clear_camps)";
        public override bool IsCheat => true;

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new VikingFactionsConsoleCommand());
        }

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("[VikingFactions] No local player.");
                return;
            }

            string verb = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            var pos = Player.m_localPlayer.transform.position;

            switch (verb)
            {
                case "spawn_wayfarer":
                    // The spawn ring here is the closer 60–100 m, centred on the player rather
                    // than on a hearth, and it is not limited by the comfort cap.
                    bool ok = HospitalityScanner.SpawnWayfarerTowards(pos, 60f, 100f);
                    Console.instance.Print(ok ? "[VikingFactions] Wayfarer dispatched toward your position." : "[VikingFactions] No valid spawn point found.");
                    break;

                case "trigger_raid":
                    // The faction id is passed through as typed. A missing id defaults to
                    // "marauders".
                    string faction = args.Length > 1 ? args[1] : "marauders";
                    bool rok = RaiderCampDirector.TriggerFactionRaid(faction, pos, out var rec);
                    Console.instance.Print(rok && rec != null 
                        ? $"[VikingFactions] {rec.FactionDisplayName} camp placed at {rec.CampCenter:F0}." 
                        : "[VikingFactions] Raid failed (unknown faction, disabled, not server, or no valid land).");
                    break;

                case "clear_camps":
                    int count = RaiderCampDirector.ClearAllCamps();
                    Console.instance.Print($"[VikingFactions] Destroyed {count} camp/raider ZDOs.");
                    break;

                case "status":
                    // The comfort shown is from the last 15 s scan and may be stale. The wayfarer
                    // count is recomputed now.
                    Console.instance.Print($"[VikingFactions] Hearth comfort: {HospitalityScanner.LastEvaluatedComfort}, " +
                        $"active wayfarers: {HospitalityScanner.CountActiveWayfarers()}, " +
                        $"active camps: {RaiderCampDirector.ActiveCamps.Count}");
                    break;

                default:
                    Console.instance.Print("Usage: vf spawn_wayfarer | trigger_raid [factionId] | status | clear_camps");
                    break;
            }
        }

        public override List<string> CommandOptionList()
        {
            // These are tab-completion options only. The faction ids for trigger_raid are not
            // listed.
            return new List<string> { "spawn_wayfarer", "trigger_raid", "status", "clear_camps" };
        }
    }
}
