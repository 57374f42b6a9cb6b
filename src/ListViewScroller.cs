using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Pages a horizontal list one item at a time: when a drag ends, the scroll view settles on
    /// the item nearest to where it was left.
    /// </summary>
    public class ListViewScroller : MonoBehaviour
    {
        public ScrollRect scrollRect;

        public int currentIndex { get; private set; }

        /// <summary>
        /// Also called with null data to settle the view after the list changed.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            ScrollRect view = scrollRect != null ? scrollRect : GetComponent<ScrollRect>();
            if (view == null || view.content == null)
            {
                return;
            }

            view.StopMovement();
            int count = view.content.childCount;
            if (count < 2)
            {
                currentIndex = 0;
                view.horizontalNormalizedPosition = 0f;
                return;
            }

            float step = 1f / (count - 1);
            currentIndex = Mathf.Clamp(Mathf.RoundToInt(view.horizontalNormalizedPosition / step), 0, count - 1);
            view.horizontalNormalizedPosition = currentIndex * step;
        }
    }
}
