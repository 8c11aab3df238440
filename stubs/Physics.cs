// Stand-in for the Unity engine (not Unity's code): colliders as world-space axis-aligned boxes,
// queries over them, CharacterController.Move and rigid bodies that only hold their state. There
// is no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange }
    public enum CollisionDetectionMode { ContinuousDynamic }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Local centre and half size before scale; rotation is ignored.</summary>
        internal virtual (Vector3 center, Vector3 half) Shape => (Vector3.zero, Vector3.one * 0.5f);

        public Bounds bounds
        {
            get
            {
                var (center, half) = Shape;
                Vector3 scale = transform.lossyScale;
                Vector3 extents = new Vector3(Mathf.Abs(half.x * scale.x), Mathf.Abs(half.y * scale.y), Mathf.Abs(half.z * scale.z));
                return new Bounds(transform.TransformPoint(center), extents * 2f);
            }
        }

        /// <summary>The point clamped into the box.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds box = bounds;
            Vector3 min = box.min, max = box.max;
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) Shape => (center, size * 0.5f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override (Vector3, Vector3) Shape => (center, new Vector3(radius, Mathf.Max(height * 0.5f, radius), radius));
    }

    public struct ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isGrounded { get; private set; }
        internal override (Vector3, Vector3) Shape => (center, new Vector3(radius, Mathf.Max(height * 0.5f, radius), radius));

        /// <summary>
        /// Moves along y, then x, then z; each part stops where the box would enter a solid
        /// collider outside the controller's own hierarchy, and each stop is reported through
        /// OnControllerColliderHit after the move.
        /// </summary>
        public void Move(Vector3 motion)
        {
            const float tolerance = 1e-4f;
            List<ControllerColliderHit> hits = new List<ControllerColliderHit>();
            bool grounded = false;
            foreach (int axis in new[] { 1, 0, 2 })
            {
                float delta = motion[axis];
                if (delta == 0f) continue;
                Bounds box = bounds;
                float allowed = Mathf.Abs(delta);
                Collider blocker = null;
                foreach (Collider other in Physics.Colliders(~0, QueryTriggerInteraction.Ignore))
                {
                    if (other.transform.IsChildOf(transform) || Physics.Ignored(this, other)) continue;
                    Bounds solid = other.bounds;
                    bool across = true;
                    for (int side = 0; side < 3; side++)
                        if (side != axis && (solid.min[side] >= box.max[side] - tolerance || solid.max[side] <= box.min[side] + tolerance))
                            across = false;
                    if (!across) continue;
                    float gap = delta > 0f ? solid.min[axis] - box.max[axis] : box.min[axis] - solid.max[axis];
                    if (gap < -tolerance || gap >= allowed) continue;
                    allowed = Mathf.Max(0f, gap);
                    blocker = other;
                }
                Vector3 position = transform.position;
                position[axis] += Mathf.Sign(delta) * allowed;
                transform.position = position;
                if (blocker == null) continue;
                Vector3 normal = Vector3.zero;
                normal[axis] = -Mathf.Sign(delta);
                hits.Add(new ControllerColliderHit { collider = blocker, normal = normal, point = blocker.ClosestPoint(bounds.center) });
                if (axis == 1 && delta < 0f) grounded = true;
            }
            isGrounded = grounded;
            foreach (ControllerColliderHit hit in hits)
                foreach (MonoBehaviour script in gameObject.components.OfType<MonoBehaviour>().ToArray())
                    Runtime.Send(script, "OnControllerColliderHit", hit);
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        private static Vector3 Change(Vector3 amount, ForceMode mode, float mass, float step) => mode switch
        {
            ForceMode.Impulse => amount / mass,
            ForceMode.Force => amount * step / mass,
            _ => amount, // VelocityChange adds as it is.
        };

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            linearVelocity += Change(force, mode, mass, Time.deltaTime);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) =>
            angularVelocity += Change(torque, mode, mass, Time.deltaTime);

        /// <summary>Away from the centre, falling to nothing at the radius, lifted by the modifier.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 away = transform.position - from;
            float distance = Vector3.Distance(transform.position, explosionPosition);
            if (explosionRadius > 0f && distance >= explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            AddForce(away.normalized * (explosionForce * falloff), mode);
        }
    }

    public class CharacterJoint : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>The attached rigid body's transform, else the collider's.</summary>
        public Transform transform => collider == null ? null : collider.attachedRigidbody != null ? collider.attachedRigidbody.transform : collider.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>Enabled colliders on active scene objects, by layer and trigger rule.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Runtime.FindAll<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                                                   !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        internal static bool Ignored(Collider a, Collider b) => Runtime.ignoredPairs.Contains((a, b)) || Runtime.ignoredPairs.Contains((b, a));

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Runtime.ignoredPairs.Add((collider1, collider2));
            else { Runtime.ignoredPairs.Remove((collider1, collider2)); Runtime.ignoredPairs.Remove((collider2, collider1)); }
        }

        /// <summary>
        /// Every box that the swept sphere (radius 0 for a ray) meets within the distance. A ray
        /// that starts inside a box does not hit it; with overlaps set, a sphere that starts
        /// overlapping one hits it at distance 0 with point zero and the normal against the sweep,
        /// as SphereCastAll reports it, and otherwise passes it as SphereCast does.
        /// </summary>
        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, bool overlaps = false)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            direction = direction.normalized;
            if (direction == Vector3.zero) return hits;
            foreach (Collider collider in Colliders(layerMask, triggers))
            {
                Bounds box = collider.bounds;
                Vector3 min = box.min - Vector3.one * radius, max = box.max + Vector3.one * radius;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int face = -1;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    if (Mathf.Abs(direction[axis]) < 1e-8f)
                    {
                        missed = origin[axis] < min[axis] || origin[axis] > max[axis];
                        continue;
                    }
                    float near = (min[axis] - origin[axis]) / direction[axis], far = (max[axis] - origin[axis]) / direction[axis];
                    if (near > far) (near, far) = (far, near);
                    if (near > enter) { enter = near; face = axis; }
                    exit = Mathf.Min(exit, far);
                    missed = enter > exit;
                }
                if (missed || exit < 0f || enter > maxDistance) continue;
                if (enter < 0f || face < 0)
                {
                    if (overlaps)
                        hits.Add(new RaycastHit { collider = collider, distance = 0f, point = Vector3.zero, normal = -direction });
                    continue;
                }
                Vector3 normal = Vector3.zero;
                normal[face] = direction[face] > 0f ? -1f : 1f;
                hits.Add(new RaycastHit { collider = collider, distance = enter, normal = normal, point = origin + direction * enter - normal * radius });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills the buffer up to its length and returns the count.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, overlaps: true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>The rotation is ignored: the query box is axis-aligned.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c =>
            {
                Bounds box = c.bounds;
                for (int axis = 0; axis < 3; axis++)
                    if (box.min[axis] > center[axis] + halfExtents[axis] || box.max[axis] < center[axis] - halfExtents[axis]) return false;
                return true;
            }).ToArray();
    }
}
