// Stand-in for Unity's UnityEngine.UI.RawImage: holds a texture, nothing drawn.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
    }
}
