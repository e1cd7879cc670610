// Stand-in for UnityEngine: colliders (shapes for the physics queries), Rigidbody and joints.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        internal override bool EnabledForMessages => m_enabled;

        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => transform == null ? null : GetComponentInParent<Rigidbody>(true);

        // The shape as a box in the collider's own space; spheres override the queries.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 halfSize)
        {
            center = Vector3.zero;
            halfSize = Vector3.zero;
            return false;
        }

        private static Vector3 AbsScale(Transform t)
        {
            var s = t.lossyScale;
            return new Vector3(Math.Max(Math.Abs(s.x), 1e-6f), Math.Max(Math.Abs(s.y), 1e-6f), Math.Max(Math.Abs(s.z), 1e-6f));
        }

        public virtual Bounds bounds
        {
            get
            {
                var t = transform;
                if (t == null || !LocalBox(out var c, out var h)) return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            var t = transform;
            if (!LocalBox(out var c, out var h)) return t.position;
            var local = t.InverseTransformPoint(position);
            var clamped = Vector3.Max(c - h, Vector3.Min(c + h, local));
            return t.TransformPoint(clamped);
        }

        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // A ray (radius 0) or a sphere swept along a unit direction; a start inside the shape is no hit.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            if (!LocalBox(out var c, out var h)) return false;
            var s = AbsScale(t);
            if (radius > 0f) h += new Vector3(radius / s.x, radius / s.y, radius / s.z);
            var lo = t.InverseTransformPoint(origin);
            var ld = t.InverseTransformPoint(origin + dir) - lo;
            if (!Geometry.RayBox(lo, ld, c - h, c + h, out var enter, out var n)) return false;
            if (enter < 0f || enter > maxDistance) return false;
            var normal = (t.rotation * new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized;
            hit.m_Point = origin + dir * enter - normal * radius;
            hit.m_Normal = normal;
            hit.m_Distance = enter;
            hit.m_Collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 c, out Vector3 halfSize)
        {
            c = center;
            halfSize = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool LocalBox(out Vector3 c, out Vector3 halfSize)
        {
            c = center;
            halfSize = new Vector3(radius, radius, radius);
            return true;
        }

        private void World(out Vector3 c, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            c = t.TransformPoint(center);
            r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        public override Bounds bounds
        {
            get
            {
                World(out var c, out var r);
                return new Bounds(c, Vector3.one * (2f * r));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out var c, out var r);
            var d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out var c, out var r);
            var R = r + radius;
            var oc = origin - c;
            var b = Vector3.Dot(oc, dir);
            var cc = Vector3.Dot(oc, oc) - R * R;
            if (cc < 0f) return false;
            var disc = b * b - cc;
            if (disc < 0f) return false;
            var enter = -b - (float)Math.Sqrt(disc);
            if (enter < 0f || enter > maxDistance) return false;
            var normal = (origin + dir * enter - c).normalized;
            hit.m_Point = c + normal * r;
            hit.m_Normal = normal;
            hit.m_Distance = enter;
            hit.m_Collider = this;
            return true;
        }
    }

    // Queried as its bounding box.
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool LocalBox(out Vector3 c, out Vector3 halfSize)
        {
            c = center;
            var r = Math.Abs(radius);
            halfSize = new Vector3(r, r, r);
            halfSize[Mathf.Clamp(direction, 0, 2)] = Math.Max(Math.Abs(height) * 0.5f, r);
            return true;
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_velocity, m_angularVelocity;
        // A body starts asleep and wakes when a velocity or force is given to it.
        internal bool m_sleeping = true;
        private bool m_isKinematic;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public LayerMask excludeLayers { get; set; }

        public bool isKinematic
        {
            get => m_isKinematic;
            set
            {
                m_isKinematic = value;
                if (value) m_sleeping = true;
            }
        }

        public Vector3 linearVelocity
        {
            get => m_velocity;
            set
            {
                m_velocity = value;
                if (value.sqrMagnitude > 0f) m_sleeping = false;
            }
        }

        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            set
            {
                m_angularVelocity = value;
                if (value.sqrMagnitude > 0f) m_sleeping = false;
            }
        }

        /// <summary>
        /// Position and rotation read and write the Transform at once. In Unity, setting
        /// Rigidbody.position moves the body, and the Transform follows only after the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return force / Math.Max(mass, 1e-6f) * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                case ForceMode.Impulse: return force / Math.Max(mass, 1e-6f);
                default: return force;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_isKinematic) return;
            m_velocity += Change(force, mode);
            m_sleeping = false;
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class FixedJoint : Joint { }
}
