// Stand-in for Unity's UnityEngine.UI.Image: a sprite and its fill settings, nothing drawn.
using System;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        [SerializeField] private float m_FillAmount = 1f;

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }

        /// <summary>Kept within 0..1, as in Unity.</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Math.Clamp(value, 0f, 1f); }
        }
    }
}
