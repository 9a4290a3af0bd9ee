/*
 * Adds the cheat-gated console command "vf" through Jotunn's CommandManager once Register is
 * called. Run needs a local player, takes that player's position as the anchor for spawning and
 * raids, and branches on the first argument, lower-cased invariantly. Each branch calls into
 * HospitalityScanner or RaiderCampDirector and prints the outcome to the in-game console.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VikingFactions.Telemetry
{
    /// <summary>
    /// Console commands for debugging: vf spawn_wayfarer, trigger_raid, status and clear_camps.
    /// Cheat-only console command "vf". With no argument it defaults to status.
    /// </summary>
    public sealed class VikingFactionsConsoleCommand : ConsoleCommand
    {
        public override string Name => "vf";

        public override string Help => "VikingFactions tools (spawn_wayfarer, trigger_raid [marauders|draugr|fulings], status, clear_camps)";

        /// <summary>
        /// With IsCheat true, the command is refused unless cheats are enabled.
        /// </summary>
        public override bool IsCheat => true;

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new VikingFactionsConsoleCommand());
        }

        public override void Run(string[] args)
        {
            // Without a local player there is no position to anchor actions, so nothing runs.
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("[VikingFactions] No local player.");
                return;
            }

            // A null or empty argument list runs status, and the subcommand is case-insensitive.
            string sub = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            Vector3 pos = Player.m_localPlayer.transform.position;

            switch (sub)
            {
                case "spawn_wayfarer":
                {
                    bool ok = Wayfarers.HospitalityScanner.SpawnWayfarerTowards(
                        pos,
                        60f,
                        100f);
                    Console.instance.Print(ok
                        ? "[VikingFactions] Wayfarer dispatched toward your position."
                        : "[VikingFactions] No valid spawn point found.");
                    break;
                }

                case "trigger_raid":
                {
                    // The faction id is passed exactly as typed, with no lower-casing, and
                    // defaults to "marauders".
                    string factionId = args.Length > 1 ? args[1] : "marauders";
                    bool ok = Marauders.RaiderCampDirector.TriggerFactionRaid(factionId, pos, out var camp);
                    // Success is reported only when the call succeeded and returned a camp; the
                    // camp centre is printed rounded to whole units.
                    Console.instance.Print(ok && camp != null
                        ? $"[VikingFactions] {camp.FactionDisplayName} camp placed at {camp.CampCenter:F0}."
                        : "[VikingFactions] Raid failed (unknown faction, disabled, not server, or no valid land).");
                    break;
                }

                case "clear_camps":
                {
                    // The count is whatever ClearAllCamps reports destroying.
                    int destroyed = Marauders.RaiderCampDirector.ClearAllCamps();
                    Console.instance.Print($"[VikingFactions] Destroyed {destroyed} camp/raider ZDOs.");
                    break;
                }

                case "status":
                {
                    // Reads three values without changing anything.
                    Console.instance.Print(
                        $"[VikingFactions] Hearth comfort: {Wayfarers.HospitalityScanner.LastEvaluatedComfort}, " +
                        $"active wayfarers: {Wayfarers.HospitalityScanner.CountActiveWayfarers()}, " +
                        $"active camps: {Marauders.RaiderCampDirector.ActiveCamps.Count}");
                    break;
                }

                // Unknown subcommands print usage rather than an error.
                default:
                {
                    Console.instance.Print("Usage: vf spawn_wayfarer | trigger_raid [factionId] | status | clear_camps");
                    break;
                }
            }
        }

        public override List<string> CommandOptionList()
        {
            // Only the subcommand names are offered as completion options, not faction ids.
            return new List<string> { "spawn_wayfarer", "trigger_raid", "status", "clear_camps" };
        }
    }
}
