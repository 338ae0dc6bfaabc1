// Stand-in for the Unity engine's physics: bodies whose velocity forces change, box colliders, and
// queries (RaycastAll, OverlapSphere) over the scene's enabled colliders. Bodies are not moved.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Velocity changes at once in this stub, with Force and Acceleration scaled by
        /// Time.deltaTime; Unity gathers the forces and applies them at the next physics step,
        /// scaled by the fixed time step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse) force /= mass;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) force *= Time.deltaTime;
            velocity += force;
        }

        // The force falls off linearly to zero at the radius; the upwards modifier lowers the point
        // the push comes from, which lifts the body.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 center = transform.position;
            float dist = Vector3.Distance(center, explosionPosition);
            if (explosionRadius > 0f && dist >= explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (center - (explosionPosition + Vector3.down * upwardsModifier)).normalized;
            AddForce(dir * explosionForce * falloff, mode);
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        internal abstract void Bounds(out Vector3 min, out Vector3 max);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Bounds are the world-space axis-aligned box around the eight transformed corners, and
        /// RaycastAll and OverlapSphere test only that box; Unity tests the rotated box itself, so
        /// here a tilted collider is hit over a larger volume.
        /// </summary>
        internal override void Bounds(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                Vector3 p = transform.TransformPoint(center + Vector3.Scale(size, corner));
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            List<Collider> found = new List<Collider>();
            foreach (Object o in Object.Live)
                if (o is Collider c && !c.destroyed && c.enabled && c.gameObject.activeInHierarchy
                    && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    found.Add(c);
            return found;
        }

        // A ray that starts inside a box does not hit it, as in the engine.
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, v = { d.x, d.y, d.z };
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                c.Bounds(out Vector3 min, out Vector3 max);
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float near = float.MinValue, far = float.MaxValue;
                for (int a = 0; a < 3; a++)
                {
                    if (Mathf.Abs(v[a]) < 1e-9f)
                    {
                        if (o[a] < lo[a] || o[a] > hi[a]) far = -1f;
                        continue;
                    }
                    float t1 = (lo[a] - o[a]) / v[a], t2 = (hi[a] - o[a]) / v[a];
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (near < 0f || near > far || near > maxDistance) continue;
                hits.Add(new RaycastHit { collider = c, distance = near, point = origin + d * near });
            }
            return new Il2CppStructArray<RaycastHit>(hits.ToArray());
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                c.Bounds(out Vector3 min, out Vector3 max);
                Vector3 closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                if ((closest - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return new Il2CppReferenceArray<Collider>(found.ToArray());
        }
    }
}
