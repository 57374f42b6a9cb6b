// Stand-in for Unity's UnityEngine.UI layout types (ILayoutController, ILayoutGroup, LayoutElement, LayoutGroup, GridLayoutGroup): settings only, no layout pass.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController
    {
    }

    public class LayoutElement : UIBehaviour
    {
        /// <summary>-1 means unset, as in Unity.</summary>
        [field: SerializeField] public float preferredWidth { get; set; } = -1f;
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutGroup
    {
        [field: SerializeField] public TextAnchor childAlignment { get; set; }

        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
    }

    /// <summary>Headless, the grid places nothing.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }
}
