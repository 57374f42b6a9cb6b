// Stand-in for Unity's UnityEngine.UI.CanvasScaler: the width/height match setting, nothing scaled.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
    }
}
