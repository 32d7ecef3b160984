// Stand-in for the Unity engine's RectTransform: anchors, pivot and offsets laid out in the parent's rect.
namespace UnityEngine
{
    /// <summary>
    /// The layout values are the truth for the pivot's place in the parent; localPosition follows them.
    /// A localPosition written from outside (or through position) is read back into anchoredPosition
    /// the next time the layout is touched, as Unity does when a RectTransform is moved directly.
    /// </summary>
    public class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 anchoredValue;
        // The localPosition this layout last wrote; any other value was set from outside.
        private Vector3 appliedLocal;

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set
            {
                if (anchorMinValue != value)
                    ChangeLayout(() => anchorMinValue = value);
            }
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set
            {
                if (anchorMaxValue != value)
                    ChangeLayout(() => anchorMaxValue = value);
            }
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set
            {
                if (pivotValue != value)
                    ChangeLayout(() => pivotValue = value);
            }
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set
            {
                if (sizeDeltaValue != value)
                    ChangeLayout(() => sizeDeltaValue = value);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return anchoredValue;
            }
            set
            {
                Sync();
                anchoredValue = value;
                Apply();
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 shift = value - offsetMin;
                Vector2 anchored = anchoredPosition + Scale(shift, Vector2.one - pivotValue);
                ChangeLayout(() =>
                {
                    sizeDeltaValue = sizeDeltaValue - shift;
                    anchoredValue = anchored;
                });
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 shift = value - offsetMax;
                Vector2 anchored = anchoredPosition + Scale(shift, pivotValue);
                ChangeLayout(() =>
                {
                    sizeDeltaValue = sizeDeltaValue + shift;
                    anchoredValue = anchored;
                });
            }
        }

        /// <summary>The rectangle in this transform's own space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Local corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCorners)
        {
            Rect r = rect;
            fourCorners[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCorners[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCorners[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCorners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>World corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            if (fourCorners == null || fourCorners.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Sync();
            GetLocalCorners(fourCorners);
            for (int i = 0; i < 4; i++)
                fourCorners[i] = TransformPoint(fourCorners[i]);
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 Size()
        {
            Rect p = ParentRect();
            return new Vector2(
                p.width * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x,
                p.height * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y);
        }

        /// <summary>Where anchoredPosition (0,0) puts the pivot, in the parent's space.</summary>
        private Vector2 ReferencePoint()
        {
            Rect p = ParentRect();
            return new Vector2(
                p.x + p.width * (anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x),
                p.y + p.height * (anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y));
        }

        internal void Sync()
        {
            (parent as RectTransform)?.Sync();
            SyncSelf();
            Apply();
        }

        private void Apply()
        {
            Vector2 reference = ReferencePoint();
            localPosition = new Vector3(reference.x + anchoredValue.x, reference.y + anchoredValue.y, localPosition.z);
            appliedLocal = localPosition;
        }

        /// <summary>A size or anchor change moves every RectTransform below, keeping their anchored positions.</summary>
        private void ChangeLayout(System.Action change)
        {
            Sync();
            foreach (Transform t in SelfAndDescendants())
                (t as RectTransform)?.SyncSelf();
            change();
            foreach (Transform t in SelfAndDescendants())
                (t as RectTransform)?.Apply();
        }

        private void SyncSelf()
        {
            if (!localPosition.Equals(appliedLocal))
            {
                Vector2 reference = ReferencePoint();
                anchoredValue = new Vector2(localPosition.x - reference.x, localPosition.y - reference.y);
            }
        }
    }
}
