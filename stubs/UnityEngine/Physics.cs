// Stand-in for the Unity engine's physics queries: rays, lines and sphere casts against box and
// sphere colliders, plus the Rigidbody and CharacterController state the mod reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltInLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private static readonly Dictionary<string, int> userLayers = new Dictionary<string, int>();

        /// <summary>Stand-in only: the host names its layers (6..31), as a game's project settings do.</summary>
        public static void SetLayerName(int layer, string name) => userLayers[name] = layer;

        public static int NameToLayer(string layerName)
        {
            int index = Array.IndexOf(BuiltInLayers, layerName);
            if (index >= 0)
                return index;
            return layerName != null && userLayers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// The flag is fixed at true and has no setter here, unlike Unity's Collider.enabled, which
        /// can be set to false to leave the collider out of queries.
        /// </summary>
        public bool enabled { get; } = true;
        /// <summary>
        /// The flag is always false and has no setter here, unlike Unity, where isTrigger can be
        /// set, so no collider in this stub is ever a trigger.
        /// </summary>
        public bool isTrigger { get; }

        /// <summary>Where a ray from origin along direction (unit) first enters this collider grown by radius.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal, out Vector3 point);

        internal bool Queryable => enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        /// <summary>
        /// The centre is fixed at zero and has no setter here, unlike Unity's BoxCollider.center,
        /// which can be set.
        /// </summary>
        public Vector3 center { get; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal, out Vector3 point)
        {
            distance = 0f;
            normal = Vector3.zero;
            point = Vector3.zero;
            // The test runs in the box's own rotated frame; scale is folded into the half-extents.
            Quaternion rotation = transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 scale = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f
                + new Vector3(radius, radius, radius);
            Vector3 o = inverse * (origin - worldCenter);
            Vector3 d = inverse * direction;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int axisHit = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = Component(o, axis), da = Component(d, axis), ha = Component(half, axis);
                if (Math.Abs(da) < 1e-8f)
                {
                    if (oa < -ha || oa > ha)
                        return false;
                    continue;
                }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    axisHit = axis;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit)
                    return false;
            }
            // A cast that starts inside the collider does not report it.
            if (enter < 0f || axisHit < 0)
                return false;
            Vector3 localNormal = Vector3.zero;
            float sign = Component(d, axisHit) > 0f ? -1f : 1f;
            localNormal = axisHit == 0 ? new Vector3(sign, 0f, 0f) : axisHit == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            distance = enter;
            normal = rotation * localNormal;
            // The contact is the point of the box itself nearest the swept sphere's centre.
            Vector3 core = half - new Vector3(radius, radius, radius);
            Vector3 centre = o + d * enter;
            Vector3 contact = new Vector3(
                Mathf.Clamp(centre.x, -core.x, core.x),
                Mathf.Clamp(centre.y, -core.y, core.y),
                Mathf.Clamp(centre.z, -core.z, core.z));
            point = worldCenter + rotation * contact;
            return true;
        }

        private static float Component(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// The centre is fixed at zero and has no setter here, unlike Unity's
        /// SphereCollider.center, which can be set.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Vector3 origin, Vector3 direction, float castRadius, out float distance, out Vector3 normal, out Vector3 point)
        {
            distance = 0f;
            normal = Vector3.zero;
            point = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z))) + castRadius;
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 toOrigin = origin - worldCenter;
            float b = Vector3.Dot(toOrigin, direction);
            float c = toOrigin.sqrMagnitude - r * r;
            if (c <= 0f)
                return false;
            float discriminant = b * b - c;
            if (discriminant < 0f)
                return false;
            float t = -b - (float)Math.Sqrt(discriminant);
            if (t < 0f)
                return false;
            distance = t;
            normal = (origin + direction * t - worldCenter).normalized;
            point = origin + direction * t - normal * castRadius;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class CharacterController : Component
    {
        public Vector3 center { get; set; }
        /// <summary>
        /// Velocity can be set here, unlike Unity's CharacterController.velocity, which is
        /// read-only and comes from the controller's own movement.
        /// </summary>
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitBackfaces { get; set; }
        /// <summary>
        /// The value is fixed at true and cannot be changed here, unlike Unity, where
        /// Physics.queriesHitTriggers can be set.
        /// </summary>
        public static bool queriesHitTriggers { get; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, 0f, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit of a ray (radius 0) or swept sphere among the queryable colliders.</summary>
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude < 1e-10f)
                return false;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.Queryable || (layerMask & (1 << collider.gameObject.layer)) == 0 || (collider.isTrigger && !hitTriggers))
                    continue;
                if (!collider.Cast(origin, unit, radius, out float distance, out Vector3 normal, out Vector3 point) || distance > maxDistance)
                    continue;
                if (!found || distance < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { collider = collider, distance = distance, normal = normal, point = point };
                    found = true;
                }
            }
            return found;
        }
    }
}
