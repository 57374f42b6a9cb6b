// Stand-in for Unity's UnityEngine.UI.Text (legacy UI text): holds its string, nothing drawn.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";

        /// <summary>Null reads back as an empty string, as in Unity.</summary>
        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }
}
