// Stand-in for Unity's UnityEngine.UI.ScrollRect: content, axes and scroll position kept as state; nothing moves by itself.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        // Fields, as a prefab wires them; the rest is plain state.
        public RectTransform content;
        public Scrollbar horizontalScrollbar;
        public Scrollbar verticalScrollbar;
        public bool horizontal = true;
        public bool vertical = true;
        public Vector2 velocity { get; set; }

        /// <summary>0 is left, 1 right; it follows into the horizontal scrollbar, if any.</summary>
        public float horizontalNormalizedPosition
        {
            get { return m_Normalized.x; }
            set
            {
                m_Normalized = new Vector2(value, m_Normalized.y);
                if (horizontalScrollbar != null)
                {
                    horizontalScrollbar.value = value;
                }
            }
        }

        /// <summary>0 is bottom, 1 top; it follows into the vertical scrollbar, if any.</summary>
        public float verticalNormalizedPosition
        {
            get { return m_Normalized.y; }
            set
            {
                m_Normalized = new Vector2(m_Normalized.x, value);
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.value = value;
                }
            }
        }

        public Vector2 normalizedPosition
        {
            get { return m_Normalized; }
            set
            {
                horizontalNormalizedPosition = value.x;
                verticalNormalizedPosition = value.y;
            }
        }

        private Vector2 m_Normalized = new Vector2(0f, 1f);

        public void StopMovement()
        {
            velocity = Vector2.zero;
        }
    }
}
