// Stand-in for UnityEngine: physics queries against colliders' shapes (boxes, spheres, capsules as boxes)
// and a simple rigidbody step (velocity, gravity, damping, stop at the first collider hit).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum SimulationMode { FixedUpdate, Update, Script }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        private static readonly HashSet<(Collider, Collider)> s_ignoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();

        internal static void ResetSettings()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
            simulationMode = SimulationMode.FixedUpdate;
            s_ignoredPairs.Clear();
            s_ignoredLayers.Clear();
        }

        /// <summary>
        /// The body is empty in this stub, unlike Unity, where this call pushes pending Transform
        /// changes into the physics scene before queries run.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- queries ----

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Engine.LiveColliders())
            {
                if (c.isTrigger && !triggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (var c in Candidates(layerMask, q))
                if (c.Cast(origin, dir, radius, maxDistance, out var hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool CastFirst(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
        {
            var hits = CastAll(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// The results are always nearest first here, because CastAll sorts the hits by distance,
        /// while Unity fills the RaycastNonAlloc buffer in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return CastFirst(start, d, 0f, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // The capsule is sampled as spheres along its segment.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var len = (point1 - point0).magnitude;
            int n = Mathf.Clamp(Mathf.CeilToInt(len / Math.Max(radius * 0.5f, 0.01f)), 1, 256);
            return Candidates(layerMask, queryTriggerInteraction).Where(c =>
            {
                for (int i = 0; i <= n; i++)
                    if (c.DistanceTo(Vector3.Lerp(point0, point1, (float)i / n)) <= radius) return true;
                return false;
            }).ToArray();
        }

        // ---- simulation ----

        internal static void AutoSimulate(float step)
        {
            if (simulationMode == SimulationMode.FixedUpdate) Simulate(step);
        }

        // Moves awake, non-kinematic rigidbodies by their velocity (gravity and damping applied); a body
        // stops where its path first meets another collider, sleeps, and OnCollisionEnter is sent to both.
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            foreach (var rb in Engine.LiveBodies())
            {
                // Simulate never reads the body's constraints, so axes frozen with
                // RigidbodyConstraints still move and rotate here, unlike in Unity.
                if (rb.m_destroyed || rb.isKinematic || rb.m_sleeping || !rb.gameObject.activeInHierarchy) continue;
                var v = rb.m_velocity;
                if (rb.useGravity) v += gravity * step;
                if (rb.linearDamping > 0f) v *= Math.Max(0f, 1f - rb.linearDamping * step);
                rb.m_velocity = v;
                if (rb.m_angularVelocity.sqrMagnitude > 0f)
                {
                    var w = rb.m_angularVelocity;
                    if (rb.angularDamping > 0f) rb.m_angularVelocity = w * Math.Max(0f, 1f - rb.angularDamping * step);
                    rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * rb.transform.rotation;
                }
                var delta = v * step;
                var dist = delta.magnitude;
                if (dist <= 0f) continue;
                var from = rb.transform.position;
                var own = rb.GetComponentsInChildren<Collider>(true);
                var ownLayerMask = ~rb.excludeLayers.value;
                RaycastHit best = default;
                bool any = false;
                // Triggers are skipped, so a body passes through them without OnTriggerEnter,
                // OnTriggerStay or OnTriggerExit. This step sends only OnCollisionEnter, whereas
                // Unity also sends OnCollisionStay and OnCollisionExit.
                foreach (var c in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (Array.IndexOf(own, c) >= 0 || c.attachedRigidbody == rb) continue;
                    if ((ownLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                    if (s_ignoredLayers.Contains((rb.gameObject.layer, c.gameObject.layer))) continue;
                    if (own.Any(o => s_ignoredPairs.Contains((o, c)))) continue;
                    if (c.Cast(from, delta / dist, 0f, dist, out var hit) && (!any || hit.distance < best.distance)) { best = hit; any = true; }
                }
                if (!any)
                {
                    rb.transform.position = from + delta;
                    continue;
                }
                rb.transform.position = best.point + best.normal * 0.001f;
                var relative = rb.m_velocity;
                rb.m_velocity = Vector3.zero;
                rb.m_angularVelocity = Vector3.zero;
                rb.m_sleeping = true;
                var ownCollider = own.Length > 0 ? own[0] : null;
                var contact = new ContactPoint(best.point, best.normal, ownCollider, best.collider);
                Engine.SendToActive(rb.gameObject, "OnCollisionEnter", new Collision(best.collider, relative, new[] { contact }));
                Engine.SendToActive(best.collider.gameObject, "OnCollisionEnter",
                    new Collision(ownCollider, -relative, new[] { new ContactPoint(best.point, -best.normal, best.collider, ownCollider) }));
            }
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>
    /// Unlike Unity's ContactPoint, this stub exposes none of its stored values (point, normal,
    /// this collider, other collider) to callers.
    /// </summary>
    public struct ContactPoint
    {
        private readonly Vector3 m_Point, m_Normal;
        private readonly Collider m_This, m_Other;

        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
        {
            m_Point = point; m_Normal = normal; m_This = thisCollider; m_Other = otherCollider;
        }
    }

    /// <summary>
    /// The contacts are stored but cannot be read, because this stub has no contactCount,
    /// GetContact or contacts, and no gameObject, rigidbody or impulse, unlike Unity's Collision.
    /// </summary>
    public class Collision
    {
        private readonly ContactPoint[] m_contacts;

        public Collision() : this(null, Vector3.zero, new ContactPoint[0]) { }

        public Collision(Collider collider, Vector3 relativeVelocity, ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            m_contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
    }
}
