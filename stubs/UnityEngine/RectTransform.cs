// Stand-in for Unity's RectTransform: the layout values are held as set; a rect is computed from
// the size alone.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Ignores the anchors and the parent, while Unity's rect depends on them as well.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }

        /// <summary>
        /// Does nothing here, while Unity moves the anchors, position and size to the given parent
        /// edge.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) { }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = position + new Vector3(r.xMin, r.yMin);
            corners[1] = position + new Vector3(r.xMin, r.yMax);
            corners[2] = position + new Vector3(r.xMax, r.yMax);
            corners[3] = position + new Vector3(r.xMax, r.yMin);
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is RectTransform o)
            {
                o.anchorMin = anchorMin; o.anchorMax = anchorMax; o.pivot = pivot; o.sizeDelta = sizeDelta;
                o.anchoredPosition = anchoredPosition; o.offsetMin = offsetMin; o.offsetMax = offsetMax;
            }
        }
    }
}
