// Stand-in for the game engine: Physics queries, answered against the world bounds of all enabled colliders of active objects,
// and the trigger messages sent after each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int AllLayers = -1;
        const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitBackfaces { get; set; }

        // No layer pair is ever set apart from another.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        // Transforms are read when asked, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(center, halfExtents, orientation, mask, queryTriggerInteraction);
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        static List<Collider> Overlap(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            // A default (all zero) quaternion counts as no turn.
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Bounds box = Collider.TransformBounds(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
                if (box.Intersects(c.bounds)) found.Add(c);
            return found;
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude == 0f) return hits;
            foreach (Collider c in Candidates(layerMask, query))
            {
                RaycastHit hit = default;
                if (HitBounds(c, c.bounds, ray, maxDistance, ref hit)) hits.Add(hit);
            }
            return hits;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Live || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        // ---------------- Trigger messages ----------------

        // The pairs (lower instance id first) that touched at the last fixed step.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // After each fixed step, as the engine does: a trigger collider and another collider touch when their world bounds meet and one
        // of the two has a rigidbody (on itself or a parent) or is a character controller. Both objects are sent OnTriggerEnter on the
        // first step they touch, OnTriggerStay on each step after, and OnTriggerExit on the step they part; a collider switched off or
        // destroyed while touching sends no exit. Colliders of the same body never touch each other.
        internal static void SendTriggerMessages()
        {
            // Each live collider with its body (null when it has none), looked up once a step.
            var live = new Dictionary<Collider, Component>();
            var bodies = new List<Collider>();
            var triggers = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Live) continue;
                Component b = Body(c);
                live.Add(c, b);
                if (b != null) bodies.Add(c);
                if (c.isTrigger) triggers.Add(c);
            }
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in triggers)
            {
                Component body = live[trigger];
                foreach (Collider other in body != null ? (IEnumerable<Collider>)live.Keys : bodies)
                {
                    if (other == trigger || (body != null && live[other] == body)) continue;
                    var pair = trigger.GetInstanceID() < other.GetInstanceID() ? (trigger, other) : (other, trigger);
                    if (!now.Contains(pair) && trigger.bounds.Intersects(other.bounds)) now.Add(pair);
                }
            }
            HashSet<(Collider, Collider)> before = touching;
            touching = now;
            foreach (var pair in now) Send(pair, before.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in before)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item1.Live && pair.Item2 != null && pair.Item2.Live) Send(pair, "OnTriggerExit");
        }

        internal static void ResetTriggers() => touching = new HashSet<(Collider, Collider)>();

        // The rigidbody that a collider moves with, or the collider itself when it is a character controller.
        static Component Body(Collider c)
        {
            if (c is CharacterController) return c;
            return c.GetComponentInParent<Rigidbody>();
        }

        // Each collider's object, and its body's object when that is another, is told of the other collider.
        static void Send((Collider, Collider) pair, string message)
        {
            Tell(pair.Item1, pair.Item2, message);
            Tell(pair.Item2, pair.Item1, message);
        }

        static void Tell(Collider self, Collider other, string message)
        {
            if (self == null || other == null) return;
            self.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            Component body = Body(self);
            if (body != null && body.gameObject != self.gameObject) body.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
        }

        // A ray that starts inside the box does not hit it, as with the engine's solid shapes.
        internal static bool HitBounds(Collider collider, Bounds box, Ray ray, float maxDistance, ref RaycastHit hit)
        {
            Vector3 o = ray.origin, d = ray.direction, lo = box.min, hi = box.max;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int enterAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > tMin) { tMin = t1; enterAxis = i; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (enterAxis < 0 || tMin < 0f || tMin > maxDistance) return false;
            Vector3 normal = Vector3.zero;
            normal[enterAxis] = d[enterAxis] > 0f ? -1f : 1f;
            hit = new RaycastHit { point = ray.GetPoint(tMin), normal = normal, distance = tMin, collider = collider };
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }
}
