/*
 * Spawns wayfarers on the server near the local player, heading toward a burning, sheltered fire
 * with enough comfort. Tick throttles scans to once every 15 seconds. EvaluateAndSchedule picks
 * the best hearth, caps the wayfarer count by its comfort and enforces the spawn interval before
 * spawning. The static set of wayfarer ZDOs is filled both by spawning and by the plugin's restore
 * callback. The properties expose the results of the last evaluation.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.Simulation;
using VikingFactions.Configuration;

namespace VikingFactions.Wayfarers
{
    public static class HospitalityScanner
    {
        public const string WayfarerPrefabName = "VF_Wayfarer";
        /// <summary>
        /// Starting far in the past means the first qualifying scan is not blocked by the spawn
        /// interval.
        /// </summary>
        private static float _lastSpawnTime = -9999f;
        private static float _nextScanTime;
        /// <summary>
        /// As a set, re-registering the same ZDO has no effect. Invalid entries are pruned only in
        /// CountActiveWayfarers.
        /// </summary>
        private static readonly HashSet<ZDO> _wayfarerZdos = new HashSet<ZDO>();

        /// <summary>
        /// LastEvaluatedComfort resets to 0 when no hearth qualifies, while LastQualifyingHearthPos
        /// keeps its previous value.
        /// </summary>
        public static int LastEvaluatedComfort { get; private set; }
        public static Vector3 LastQualifyingHearthPos { get; private set; }
        public static int ActiveWayfarerCount { get; private set; }

        public static void RegisterWayfarer(ZDO zdo)
        {
            if (zdo != null) _wayfarerZdos.Add(zdo);
        }

        public static void Tick()
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableWayfarers.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Player.m_localPlayer == null) return;

            float now = Time.time;
            if (now < _nextScanTime) return;
            // The next scan is scheduled before evaluating, so a scan that finds nothing still
            // waits the full 15 seconds.
            _nextScanTime = now + 15f;

            EvaluateAndSchedule(Player.m_localPlayer.transform.position, now);
        }

        /// <summary>Scans active Fireplaces for highest comfort qualifying Hearth near origin.</summary>
        public static bool TryFindQualifyingHearth(Vector3 origin, out Vector3 hearthPos, out int comfort)
        {
            hearthPos = Vector3.zero;
            comfort = 0;
            int best = 0;
            // Comparing squared distances avoids a square root: 60 m squared is 3600.
            float searchRadiusSq = 3600f; // 60m

            foreach (var fire in PieceRegistry.Fireplaces)
            {
                if (fire == null) continue;
                if ((fire.transform.position - origin).sqrMagnitude > searchRadiusSq) continue;

                if (!fire.IsBurning()) continue;

                Vector3 center = fire.transform.position + Vector3.up * 0.8f;
                Cover.GetCoverForPoint(center, out float cover, out bool underRoof);
                // A fire counts as a hearth if it is under a roof, or has cover of at least 0.7
                // without one.
                if (!underRoof && cover < 0.7f) continue;

                int c = SE_Rested.CalculateComfortLevel(true, center);
                // Because the comparison is strict, ties keep the first fire found, and a comfort
                // of 0 never qualifies.
                if (c > best)
                {
                    best = c;
                    hearthPos = fire.transform.position;
                }
            }

            // hearthPos may already be set when this returns false; only comfort stays 0.
            if (best < ModConfig.MinHospitalityComfort.Value) return false;
            comfort = best;
            return true;
        }

        private static void EvaluateAndSchedule(Vector3 playerPos, float now)
        {
            if (!TryFindQualifyingHearth(playerPos, out var hearthPos, out int comfort))
            {
                LastEvaluatedComfort = 0;
                return;
            }

            LastEvaluatedComfort = comfort;
            LastQualifyingHearthPos = hearthPos;

            // For example, with comfort 14 and a cap of 5, 14 / 5 gives 2 wayfarers. With comfort
            // 3, the result is 0, which is raised to 1. A cap of 0 or less is treated as 1, so the
            // limit becomes the comfort value itself.
            int maxWayfarers = Mathf.Max(1, comfort / Mathf.Max(1, ModConfig.ComfortPerWayfarerCap.Value));
            int active = CountActiveWayfarers();
            ActiveWayfarerCount = active;

            if (active >= maxWayfarers) return;
            if (now - _lastSpawnTime < ModConfig.WayfarerSpawnIntervalSeconds.Value) return;

            if (SpawnWayfarerTowards(hearthPos))
            {
                _lastSpawnTime = now;
                // The count is bumped locally instead of recounting, because the new ZDO was just
                // registered.
                ActiveWayfarerCount = active + 1;
            }
        }

        public static int CountActiveWayfarers()
        {
            int count = 0;
            _wayfarerZdos.RemoveWhere(z => z == null || !z.IsValid());
            foreach (var zdo in _wayfarerZdos)
            {
                int st = zdo.GetInt("VF_WF_State", 0);
                // Departing wayfarers no longer count against the cap. A ZDO without the key reads
                // as 0.
                if (st != (int)WayfarerState.Departing) count++;
            }
            return count;
        }

        public static bool SpawnWayfarerTowards(Vector3 hearthPos, float minDist = 150f, float maxDist = 280f)
        {
            if (!FindValidLandPoint(hearthPos, minDist, maxDist, out Vector3 spawnPos))
                return false;

            var zdo = VirtualAgentDirector.SpawnVirtualAgentZdo(
                WayfarerPrefabName,
                spawnPos,
                Quaternion.LookRotation((hearthPos - spawnPos).normalized),
                NpcRoleFlags.IndependentRaider,
                true);

            if (zdo == null) return false;

            // State timestamps use network time rather than the Time.time used for scan
            // throttling.
            double now = ZNet.instance.GetTimeSeconds();
            zdo.Set("VF_WF_State", (int)WayfarerState.Moving);
            zdo.Set("VF_WF_TargetPos", hearthPos);
            zdo.Set("VF_WF_OriginPos", spawnPos);
            zdo.Set("VF_WF_LastMeal", (float)now);
            zdo.Set("VF_WF_Mood", 0);
            zdo.Set("VF_WF_Since", (float)now);

            RegisterWayfarer(zdo);
            // The comfort logged is the last evaluated value, not a parameter of this call.
            VikingFactionsPlugin.Log.LogInfo($"[Hospitality] Wayfarer dispatched from {spawnPos:F0} toward hearth {hearthPos:F0} (comfort {LastEvaluatedComfort}).");
            return true;
        }

        public static bool FindValidLandPoint(Vector3 center, float minDist, float maxDist, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (WorldGenerator.instance == null) return false;
            // If ZoneSystem is unavailable, the water level falls back to 30.
            float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // Up to 24 random points are tried in a ring between minDist and maxDist around the
            // center. If none lands on land, no position is returned.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float dist = Random.Range(minDist, maxDist);
                // For example, an angle of 0 and a distance of 200 puts the candidate 200 m along
                // +x.
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);

                var biome = WorldGenerator.instance.GetBiome(candidate.x, candidate.z);
                if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None) continue;

                float h = WorldGenerator.instance.GetHeight(candidate.x, candidate.z);
                // A candidate must be more than 1.2 above sea level, which rules out shoreline
                // points.
                if (h <= seaLevel + 1.2f) continue;

                candidate.y = h;
                pos = candidate;
                return true;
            }
            return false;
        }
    }
}
