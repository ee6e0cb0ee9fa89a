// Stand-in for the game engine: RectTransform (rect computed from the parent rect and anchors) and RectTransformUtility.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), anchored, size = new Vector2(100f, 100f),
            pivotValue = new Vector2(.5f, .5f);
        Vector2 applied;
        bool hasApplied;

        public Vector2 anchorMin { get { Sync(); return min; } set { Sync(); min = value; Sync(); } }
        public Vector2 anchorMax { get { Sync(); return max; } set { Sync(); max = value; Sync(); } }
        public Vector2 anchoredPosition { get { Sync(); return anchored; } set { Sync(); anchored = value; Sync(); } }
        public Vector2 sizeDelta { get { Sync(); return size; } set { Sync(); size = value; Sync(); } }
        public Vector2 pivot { get { Sync(); return pivotValue; } set { Sync(); pivotValue = value; Sync(); } }

        public Vector2 offsetMin
        {
            get { Sync(); return anchored - Vector2.Scale(size, pivotValue); }
            set
            {
                Vector2 offset = value - offsetMin;
                size -= offset;
                anchored += Vector2.Scale(offset, Vector2.one - pivotValue);
                Sync();
            }
        }

        public Vector2 offsetMax
        {
            get { Sync(); return anchored + Vector2.Scale(size, Vector2.one - pivotValue); }
            set
            {
                Vector2 offset = value - offsetMax;
                size += offset;
                anchored += Vector2.Scale(offset, pivotValue);
                Sync();
            }
        }

        /// <summary>The rectangle in this transform's local space, as the engine computes it from the parent.</summary>
        public Rect rect
        {
            get
            {
                Sync();
                Vector2 full = Size();
                return new Rect(-pivotValue.x * full.x, -pivotValue.y * full.y, full.x, full.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>The world corners' bounding rectangle (screen pixels, bottom-left origin, for an overlay canvas).</summary>
        internal Rect WorldRect()
        {
            Vector3[] corners = new Vector3[4];
            GetWorldCorners(corners);
            float xMin = corners[0].x, yMin = corners[0].y, xMax = xMin, yMax = yMin;
            foreach (Vector3 c in corners)
            {
                xMin = Mathf.Min(xMin, c.x); yMin = Mathf.Min(yMin, c.y);
                xMax = Mathf.Max(xMax, c.x); yMax = Mathf.Max(yMax, c.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        Vector2 Size()
        {
            Rect p = ParentRect();
            return Vector2.Scale(max - min, p.size) + size;
        }

        Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            Vector2 lo = p.min + Vector2.Scale(min, p.size), hi = p.min + Vector2.Scale(max, p.size);
            return new Vector2(Mathf.Lerp(lo.x, hi.x, pivotValue.x), Mathf.Lerp(lo.y, hi.y, pivotValue.y));
        }

        /// <summary>
        /// Brings localPosition in line with the anchored position; a localPosition set from outside
        /// (or by reparenting) becomes the new anchored position instead. A root canvas drives its own rect.
        /// </summary>
        internal void Sync()
        {
            if (syncing) return;
            syncing = true;
            try
            {
                if (parent is RectTransform p) p.Sync();
                else GetComponent<Canvas>()?.DriveRoot(this);
                Vector3 local = localPosition;
                Vector2 reference = AnchorReference();
                if (hasApplied && (Vector2)local != applied) anchored = (Vector2)local - reference;
                Vector2 wanted = reference + anchored;
                if ((Vector2)local != wanted) localPosition = new Vector3(wanted.x, wanted.y, local.z);
                applied = wanted;
                hasApplied = true;
            }
            finally { syncing = false; }
        }

        bool syncing;

        internal void Drive(Vector2 anchorValue, Vector2 pivotAt, Vector2 position, Vector2 sizeValue, float scale)
        {
            min = max = anchorValue;
            pivotValue = pivotAt;
            anchored = position;
            size = sizeValue;
            if (localScale != new Vector3(scale, scale, scale)) localScale = new Vector3(scale, scale, scale);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored and the result is always true here; with a camera Unity casts a ray
        /// through the screen point and returns false when it misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.Sync();
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        /// <summary>Bounds of the child's rect and those of its descendants, in root's local space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 v = root.InverseTransformPoint(corner);
                    lo = Vector3.Min(lo, v);
                    hi = Vector3.Max(hi, v);
                }
            }
            Bounds bounds = new Bounds(lo, Vector3.zero);
            bounds.Encapsulate(hi);
            return bounds;
        }
    }
}
