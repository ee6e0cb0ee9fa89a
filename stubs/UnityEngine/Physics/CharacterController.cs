// Stand-in for the game engine: CharacterController. Move slides axis by axis and stops at other colliders' world bounds.
using System;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public bool isGrounded { get; private set; }

        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        /// <summary>
        /// Unity's controller sweeps a capsule and applies slopeLimit, stepOffset and skinWidth.
        /// This stub moves an axis-aligned box along y, then x, then z, so slopes and steps act as
        /// flat walls. A collider whose box already overlaps the controller's box is never pushed
        /// out of.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            if (!Live) return flags;
            Vector3 start = transform.position;
            Bounds box = bounds;
            Collider[] others = Object.FindObjectsOfType<Collider>();
            Vector3 moved = Vector3.zero;
            foreach (int axis in new[] { 1, 0, 2 })
            {
                float amount = motion[axis];
                if (amount == 0f) continue;
                float allowed = amount;
                foreach (Collider other in others)
                {
                    if (!Blocks(other)) continue;
                    Bounds b = other.bounds;
                    if (!OverlapsExcept(box, b, axis)) continue;
                    if (amount > 0f && box.max[axis] <= b.min[axis] + 1e-5f) allowed = Math.Min(allowed, Math.Max(0f, b.min[axis] - box.max[axis]));
                    else if (amount < 0f && box.min[axis] >= b.max[axis] - 1e-5f) allowed = Math.Max(allowed, Math.Min(0f, b.max[axis] - box.min[axis]));
                }
                if (allowed != amount) flags |= axis == 1 ? (amount < 0f ? CollisionFlags.Below : CollisionFlags.Above) : CollisionFlags.Sides;
                Vector3 step = Vector3.zero;
                step[axis] = allowed;
                box.center += step;
                moved += step;
            }
            transform.position = start + moved;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        bool Blocks(Collider other)
        {
            if (other == null || other == this || !other.Live || other.isTrigger) return false;
            if (other.transform.IsChildOf(transform)) return false;
            return true;
        }

        // Whether the boxes overlap across the two axes other than the one moved along.
        static bool OverlapsExcept(Bounds a, Bounds b, int axis)
        {
            for (int i = 0; i < 3; i++)
            {
                if (i == axis) continue;
                if (a.max[i] <= b.min[i] + 1e-5f || a.min[i] >= b.max[i] - 1e-5f) return false;
            }
            return true;
        }
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }
}
