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
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public bool providesContacts { get; set; }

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

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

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

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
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
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float sleepThreshold { get; set; } = 0.005f;
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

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

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            set
            {
                m_angularVelocity = value;
                if (value.sqrMagnitude > 0f) m_sleeping = false;
            }
        }

        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public bool IsSleeping() => m_sleeping;
        public void Sleep() => m_sleeping = true;
        public void WakeUp() => m_sleeping = false;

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

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_isKinematic) return;
            m_angularVelocity += Change(torque, mode);
            m_sleeping = false;
        }

        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var d = position - explosionPosition;
            var dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            var falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            var dir = (d.normalized + Vector3.up * upwardsModifier).normalized;
            AddForce(dir * (explosionForce * falloff), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_velocity + Vector3.Cross(m_angularVelocity, worldPoint - worldCenterOfMass);
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        public void ResetInertiaTensor() { }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class FixedJoint : Joint { }
}
