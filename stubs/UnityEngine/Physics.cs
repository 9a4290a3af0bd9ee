// Stand-in for Unity's physics queries: box colliders, raycasts and layers.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        /// <summary>Offset from the object's position, in its local (rotated) axes.</summary>
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Holds only the collider, while Unity's RaycastHit also reports point, normal and
        /// distance.
        /// </summary>
        public Collider collider;
    }

    public static class LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
            s_names[14] = "static_solid";
            s_names[15] = "Default_small";
            s_names[16] = "vehicle";
        }

        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>Nearest enabled box collider of a live object on a layer in the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-8f) return false;
            float best = maxDistance;
            // Only box colliders take part, while Unity tests every collider type.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (IntersectBox(box, origin, dir, out float t) && t <= best)
                {
                    best = t;
                    hitInfo = new RaycastHit { collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        private static bool IntersectBox(BoxCollider box, Vector3 origin, Vector3 dir, out float hit)
        {
            hit = 0f;
            Quaternion inv = Quaternion.Inverse(box.transform.rotation);
            Vector3 o = inv * (origin - box.transform.position) - box.center;
            Vector3 d = inv * dir;
            Vector3 half = box.size * 0.5f;
            // Because tMin starts at 0, a ray whose origin lies inside a box hits it at distance
            // 0, unlike Unity, whose raycasts skip colliders they start inside.
            float tMin = 0f, tMax = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return false;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i];
                float t2 = (hs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            hit = tMin;
            return true;
        }
    }
}
