// Stand-in for TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro): holds the string and font settings; nothing drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";

        /// <summary>Null reads back as an empty string.</summary>
        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>The shared font material; headless there is no per-text copy, so fontMaterial is the same one.</summary>
        [field: SerializeField] public Material fontSharedMaterial { get; set; }

        public Material fontMaterial
        {
            get { return fontSharedMaterial; }
            set { fontSharedMaterial = value; }
        }

        /// <summary>No mesh headless: nothing to rebuild.</summary>
        public void ForceMeshUpdate()
        {
        }
    }

    /// <summary>TextMeshPro for the UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>TextMeshPro in world space.</summary>
    public class TextMeshPro : TMP_Text
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center
    }
}
