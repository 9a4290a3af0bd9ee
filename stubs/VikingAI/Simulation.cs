// Stand-in for the VikingAI framework's off-screen simulation: virtual agent tasks and the director that runs them for unloaded ZDOs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Simulation
{
    public interface IVirtualAgentTask
    {
        string Id { get; }
        NpcRoleFlags RequiredRole { get; }
        void TickUnloadedZdo(ZDO zdo, NpcRoleFlags roles, float dt);
        void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds);
    }

    public static class VirtualAgentDirector
    {
        internal const string RolesKey = "vai_roles";
        internal const string AgentKey = "vai_agent";

        private static readonly List<IVirtualAgentTask> s_tasks = new List<IVirtualAgentTask>();
        private static readonly List<ZDO> s_tracked = new List<ZDO>();

        /// <summary>Raised for every agent ZDO read back from the world file.</summary>
        public static event Action<ZDO> OnAgentRestored;

        public static IReadOnlyList<IVirtualAgentTask> Tasks => s_tasks;
        public static IReadOnlyList<ZDO> Tracked => s_tracked;

        public static void RegisterTask(IVirtualAgentTask task) => s_tasks.Add(task);

        public static void TrackZdoDirectly(ZDO zdo)
        {
            if (zdo != null && !s_tracked.Contains(zdo)) s_tracked.Add(zdo);
        }

        /// <summary>A persistent ZDO of the prefab with its role flags stored, tracked from now on; null when the prefab is unknown.</summary>
        public static ZDO SpawnVirtualAgentZdo(string prefabName, Vector3 position, Quaternion rotation, NpcRoleFlags roles, bool usesCustomHumanoidRig)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) == null) return null;
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefabName.GetStableHashCode());
            zdo.Persistent = true;
            zdo.SetRotation(rotation);
            zdo.Set(RolesKey, (int)roles);
            zdo.Set(AgentKey, true);
            zdo.Set("vai_custom_rig", usesCustomHumanoidRig);
            TrackZdoDirectly(zdo);
            return zdo;
        }

        /// <summary>Moves the ZDO toward the target on the terrain at speed (m/s); true once within the arrival distance.</summary>
        public static bool MoveZdoAlongTerrain(ZDO zdo, Vector3 target, float speed, float dt, float arriveDistance)
        {
            Vector3 pos = zdo.GetPosition();
            float dist = Utils.DistanceXZ(pos, target);
            if (dist <= arriveDistance) return true;
            Vector3 dir = new Vector3(target.x - pos.x, 0f, target.z - pos.z) / dist;
            Vector3 next = pos + dir * Mathf.Min(speed * dt, dist);
            if (WorldGenerator.instance != null) next.y = WorldGenerator.instance.GetHeight(next.x, next.z);
            zdo.SetPosition(next);
            zdo.SetRotation(Quaternion.LookRotation(dir));
            return Utils.DistanceXZ(next, target) <= arriveDistance;
        }

        /// <summary>Every tracked ZDO without a live object goes to each task whose role shares a bit with its roles.</summary>
        public static void Tick(float dt)
        {
            s_tracked.RemoveAll(z => !z.IsValid());
            foreach (var zdo in s_tracked.ToList())
            {
                if (!zdo.IsValid() || ZNetScene.instance.HasInstance(zdo)) continue;
                var roles = (NpcRoleFlags)zdo.GetInt(RolesKey, 0);
                foreach (var task in s_tasks)
                    if ((task.RequiredRole & roles) != 0 && zdo.IsValid()) task.TickUnloadedZdo(zdo, roles, dt);
            }
        }

        /// <summary>After a world load: tracks every agent ZDO again and raises OnAgentRestored for each.</summary>
        internal static void RestoreFromWorld()
        {
            s_tracked.RemoveAll(z => !z.IsValid());
            foreach (var zdo in ZDOMan.instance.GetAllZDOs().Where(z => z.GetBool(AgentKey)))
            {
                TrackZdoDirectly(zdo);
                OnAgentRestored?.Invoke(zdo);
            }
        }
    }
}
