// Stand-in for Unity UI's VerticalLayoutGroup: stacks the active children top to bottom.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }

        /// <summary>Lays the children out each frame, in sibling order, from the top edge down.</summary>
        private void LateUpdate() => Layout();

        private void OnEnable() => Layout();

        public void Layout()
        {
            float y = 0f;
            foreach (Transform child in transform)
            {
                if (!(child is RectTransform rect) || !child.gameObject.activeSelf)
                    continue;
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -y);
                y += rect.sizeDelta.y + spacing;
            }
        }
    }
}
