// Stand-in for the Unity engine's physics (UnityEngine): colliders (box, sphere, and a height
// field for terrain), rigidbodies that keep their velocity, layers, and the queries the mod
// makes: ray casts, line casts and sphere overlaps over the colliders in the world.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "piece", "terrain",
            "static_solid", "item", "character", "character_net", "ragdoll", "piece_nonsolid", "vehicle", "debris",
            "Default_small", "character_ghost", "character_trigger", "character_noenv", "viewblock", "hitbox",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool isKinematic;

        public void WakeUp() { }

        /// <summary>
        /// Changes velocity at once and ignores isKinematic, whereas Unity applies the force during
        /// the next physics step and leaves a kinematic body's velocity alone.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * dt; break;
                // Impulse lands in this default branch, so it is scaled by fixedDeltaTime as well
                // as divided by mass, whereas Unity divides an impulse by mass only: with mass 2
                // and fixedDeltaTime 0.02, an impulse of 10 adds 0.1 here against 5 in Unity.
                default: velocity += force * dt / Mathf.Max(0.0001f, mass); break;
            }
        }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;

        internal override void OnAdded() { s_all.Add(this); }

        internal override void DestroyNow()
        {
            s_all.Remove(this);
            base.DestroyNow();
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public abstract Bounds bounds { get; }

        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);

        internal abstract bool OverlapsSphere(Vector3 centre, float radius);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 extents = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z);
                    Vector3 world = transform.TransformPoint(center) + transform.rotation * corner;
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - transform.TransformPoint(center));
            Vector3 d = inverse * direction;
            Vector3 e = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            // Starting tMin at 0 makes a ray that begins inside the box hit at distance 0 with a
            // zero normal, whereas Unity reports no hit for a collider that contains the ray's
            // origin.
            float tMin = 0f, tMax = maxDistance;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float ea = axis == 0 ? e.x : axis == 1 ? e.y : e.z;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < -ea || oa > ea)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-ea - oa) / da, t2 = (ea - oa) / da;
                float sign = -1f;
                if (t1 > t2)
                {
                    float swap = t1; t1 = t2; t2 = swap; sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            hit.distance = tMin;
            hit.point = origin + direction * tMin;
            hit.normal = transform.rotation * normal;
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius)
        {
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 local = inverse * (centre - transform.TransformPoint(center));
            Vector3 e = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            Vector3 closest = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
            return (local - closest).sqrMagnitude <= radius * radius;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius => radius * Math.Max(transform.lossyScale.x, Math.Max(transform.lossyScale.y, transform.lossyScale.z));

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, direction);
            float q = m.sqrMagnitude - r * r;
            if (q > 0f && b > 0f)
            {
                return false;
            }
            float discriminant = b * b - q;
            if (discriminant < 0f)
            {
                return false;
            }
            // Clamping to 0 makes a ray that starts inside the sphere hit at distance 0, with the
            // normal pointing from the centre to the origin, whereas Unity reports no hit when the
            // origin is inside the collider.
            float t = Math.Max(0f, -b - (float)Math.Sqrt(discriminant));
            if (t > maxDistance)
            {
                return false;
            }
            hit.distance = t;
            hit.point = origin + direction * t;
            hit.normal = (hit.point - c).normalized;
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius) => (centre - transform.TransformPoint(center)).magnitude <= radius + WorldRadius;
    }

    /// <summary>
    /// Ground whose height at any x, z comes from a function, standing in for a terrain mesh. Only
    /// the square of the given size around the object counts.
    /// </summary>
    public sealed class TerrainCollider : Collider
    {
        public Func<float, float, float> height;
        public float size = 64f;

        public override Bounds bounds
        {
            get
            {
                Vector3 p = transform.position;
                return new Bounds(new Vector3(p.x, height(p.x, p.z), p.z), new Vector3(size, 2000f, size));
            }
        }

        private bool Covers(float x, float z)
        {
            Vector3 p = transform.position;
            return Math.Abs(x - p.x) <= size * 0.5f && Math.Abs(z - p.z) <= size * 0.5f;
        }

        private Vector3 NormalAt(float x, float z)
        {
            const float step = 0.5f;
            float dx = height(x + step, z) - height(x - step, z);
            float dz = height(x, z + step) - height(x, z - step);
            return new Vector3(-dx, 2f * step, -dz).normalized;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (Math.Abs(direction.x) < 1e-6f && Math.Abs(direction.z) < 1e-6f)
            {
                if (!Covers(origin.x, origin.z))
                {
                    return false;
                }
                float ground = height(origin.x, origin.z);
                float t = direction.y < 0f ? origin.y - ground : ground - origin.y;
                if (t < 0f || t > maxDistance)
                {
                    return false;
                }
                hit.distance = t;
                hit.point = new Vector3(origin.x, ground, origin.z);
                hit.normal = NormalAt(origin.x, origin.z);
                return true;
            }
            // Marches along the ray, then narrows the crossing down by halving.
            float stepLength = Math.Max(0.25f, maxDistance / 4000f);
            float previous = 0f;
            for (float t = 0f; t <= maxDistance; t += stepLength)
            {
                Vector3 p = origin + direction * t;
                if (Covers(p.x, p.z) && p.y <= height(p.x, p.z))
                {
                    float low = previous, high = t;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        Vector3 q = origin + direction * mid;
                        if (q.y <= height(q.x, q.z)) high = mid; else low = mid;
                    }
                    hit.distance = high;
                    hit.point = origin + direction * high;
                    hit.normal = NormalAt(hit.point.x, hit.point.z);
                    return true;
                }
                previous = t;
            }
            return false;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius)
        {
            float x = Mathf.Clamp(centre.x, transform.position.x - size * 0.5f, transform.position.x + size * 0.5f);
            float z = Mathf.Clamp(centre.z, transform.position.z - size * 0.5f, transform.position.z + size * 0.5f);
            float horizontal = new Vector2(centre.x - x, centre.z - z).sqrMagnitude;
            float vertical = Math.Max(0f, centre.y - height(x, z));
            return horizontal + vertical * vertical <= radius * radius;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider collider in Collider.s_all.ToArray())
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                yield return collider;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits.OrderBy(h => h.distance).First() : default(RaycastHit);
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.Raycast(origin, dir, maxDistance, out RaycastHit hit))
                {
                    hit.collider = collider;
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.OverlapsSphere(position, radius)).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in OverlapSphere(position, radius, layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }
                results[count++] = collider;
            }
            return count;
        }
    }
}
