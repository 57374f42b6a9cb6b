// Stand-in for Unity's UnityEngine.UI.Shadow and Outline effects: components that can be switched on and off, nothing drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Shadow : UIBehaviour
    {
    }

    public class Outline : Shadow
    {
    }
}
