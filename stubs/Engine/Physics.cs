// Stand-in for Unity's physics (Physics.Raycast against box colliders, Collider, Rigidbody, Camera), for running Fish Warden without Unity.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.GetComponentInParent<Rigidbody>() : null;
    }

    public class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, query);

        // A ray against the axis-aligned box of every active BoxCollider (centre = its position, size = size x localScale); nearest hit wins.
        // As in Unity, a box the ray starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0) return false;
            bool found = false; float best = float.PositiveInfinity;
            foreach (var box in Object.Live.OfType<BoxCollider>().ToList())
            {
                if (!box.enabled || box.gameObject == null || !box.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue; // no triggers exist here, so the trigger query changes nothing
                // Only this transform's localScale sets the box, and rotation and parent scale are
                // ignored, since this stub has no center offset. Unity instead places a box
                // collider by its center and the full world transform, including rotation and
                // lossyScale.
                var c = box.transform.position; var half = Vector3.Scale(box.size, box.transform.localScale) * 0.5f;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; Vector3 n = default; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = Get(origin, i), d = Get(dir, i), lo = Get(c, i) - Math.Abs(Get(half, i)), hi = Get(c, i) + Math.Abs(Get(half, i));
                    if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; n = Axis(i, d > 0 ? -1 : 1); }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) miss = true;
                }
                if (miss || tmin < 0 || tmin > maxDistance || tmin >= best) continue;
                best = tmin; found = true;
                hitInfo = new RaycastHit { point = origin + dir * tmin, normal = n, distance = tmin, collider = box };
            }
            return found;
        }
        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i, float s) => i == 0 ? new Vector3(s, 0, 0) : i == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        [Obsolete("Use linearVelocity")] public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        /// <summary>
        /// This stub always returns the transform's position. Unity returns the body's computed
        /// centre of mass in world space, which can lie away from that position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }
}
