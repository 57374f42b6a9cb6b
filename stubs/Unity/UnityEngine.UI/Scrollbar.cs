// Stand-in for Unity's UnityEngine.UI.Scrollbar: value kept within 0..1; a change fires onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;
        private ScrollEvent m_OnValueChanged = new ScrollEvent();

        /// <summary>
        /// Nothing here moves or sizes the handle. Unity places it from value and size.
        /// </summary>
        public RectTransform handleRect;

        public ScrollEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public float value
        {
            get { return m_Value; }
            set
            {
                float v = Math.Clamp(value, 0f, 1f);
                if (m_Value == v)
                {
                    return;
                }
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }

        public float size
        {
            get { return m_Size; }
            set { m_Size = Math.Clamp(value, 0f, 1f); }
        }
    }
}
