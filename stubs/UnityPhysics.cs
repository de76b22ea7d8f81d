// Stand-in for the Unity engine's physics: rigid bodies moved by their velocity, and casts of axis-aligned boxes
// against enabled colliders. There is no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        internal virtual Vector3 Size => Vector3.zero;

        public Bounds bounds
        {
            get
            {
                // Rotation is ignored, so the box is axis aligned around the scaled size and a
                // capsule counts as a box; Unity's bounds enclose the rotated shape.
                Vector3 size = Vector3.Scale(Size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)));
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 Size => new(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Size => size;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MoveRotation(Quaternion rot) => rotation = rot;

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction query)
        {
            RaycastHit[] hits = SweepTestAll(direction, maxDistance, query);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// Sweeps the bounds of the body's colliders against enabled colliders outside its own tree.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction query) =>
            gameObject.Tree().SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled)
                .SelectMany(c => Physics.Cast(c.bounds, direction, maxDistance, ~0, query, transform)).ToArray();
    }

    public static class Physics
    {
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A cube with sides twice the radius is cast rather than a sphere, unlike Unity.
            List<RaycastHit> hits = Cast(new Bounds(origin, Vector3.one * radius * 2f), direction, maxDistance, layerMask, queryTriggerInteraction, null);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(new Bounds(origin, Vector3.zero), direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();

        /// Moves a box along a direction; a collider it starts inside of is not hit.
        internal static List<RaycastHit> Cast(Bounds shape, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query, Transform ignore)
        {
            List<RaycastHit> hits = new();
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 ||
                    collider.isTrigger && query == QueryTriggerInteraction.Ignore || ignore && collider.transform.IsChildOf(ignore)) continue;
                Bounds target = collider.bounds;
                Vector3 low = target.min - shape.extents, high = target.max + shape.extents;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(dir[i]) < 1e-6f)
                    {
                        if (shape.center[i] <= low[i] || shape.center[i] >= high[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (low[i] - shape.center[i]) / dir[i], t2 = (high[i] - shape.center[i]) / dir[i];
                    if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (axis < 0 || enter < 0f || enter > exit || enter > maxDistance) continue;
                Vector3 normal = Vector3.zero, point = shape.center + dir * enter;
                normal[axis] = -Math.Sign(dir[axis]);
                for (int i = 0; i < 3; i++)
                    point[i] = i == axis ? (normal[i] > 0f ? target.max[i] : target.min[i]) : Math.Clamp(point[i], target.min[i], target.max[i]);
                hits.Add(new RaycastHit { collider = collider, point = point, normal = normal, distance = enter });
            }
            return hits;
        }

        /// The physics step: each body moves by its velocity, gravity added, unless its position is frozen.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                // Only a body with all three position axes frozen is skipped, whereas Unity
                // freezes each axis on its own. Angular velocity, drag and collisions are never
                // applied here.
                if ((body.constraints & RigidbodyConstraints.FreezePosition) == RigidbodyConstraints.FreezePosition) continue;
                // Gravity is fixed at 9.81 downward, whereas Unity uses Physics.gravity.
                if (body.useGravity) body.linearVelocity += Vector3.down * 9.81f * dt;
                body.transform.position += body.linearVelocity * dt;
            }
        }
    }
}
