using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	[RequireComponent(typeof(Image))]
	public class ImageLoader : SpriteLoader
	{
		public System.Action<Sprite> onSetTargetSprite;
		
		/// <summary>
		/// Black doubles as "no colour set", so SetColor(Color.black) never tints the image.
		/// </summary>
		private Color _color = Color.black;

		// Gets the target sprite.
		// Can return null to indicate that there is no target sprite currently set.
		public override Sprite GetTargetSprite ()
		{
            Image image = GetComponent<Image>();
            if(image != null)
		    {
                return image.sprite;
            }
            return null;
		}

		// Sets the target sprite for this object.
		protected override void SetTargetSprite (Sprite sprite)
		{
			if (this.gameObject == null)
				return;
			
			Image image = GetComponent<Image>();
		    if (image != null)
		    {	    
		        image.sprite = sprite;
				
				// The stored colour is applied only when a sprite is assigned, not when SetColor
				// is called.
				if(_color != Color.black)
					image.color = _color;
				
				Utils.Fire(onSetTargetSprite, sprite);
			}
		}

		protected override void SetTargetMaterial (Material material)
		{
			Image image = GetComponent<Image>();
		    if (image != null)
		    {	    
		        image.material = material;
			}
		}

		public void SetColor(Color color)
		{
			_color = color;
		}
	}
}
