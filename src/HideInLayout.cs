/*
 * Hides a RectTransform by zeroing its sizeDelta and restores the largest size it has recorded
 * when visible is set back to true.
 */
using UnityEngine;

namespace Bellanor
{
	public class HideInLayout : MonoBehaviour 
	{
		public RectTransform rectTransform;
	
		private float _oldWidth;
		private float _oldHeight;
		private bool _visible;

		public bool visible
		{
			get {
				return _visible;
			}
			set {
				_visible = value;

				if (!_visible) {
					// Keeps the larger of the current and stored size, so hiding an already hidden
					// object does not overwrite the saved size with zero.
					_oldWidth = rectTransform.sizeDelta.x > _oldWidth ? rectTransform.sizeDelta.x : _oldWidth;
					_oldHeight = rectTransform.sizeDelta.y > _oldHeight ? rectTransform.sizeDelta.y : _oldHeight;
					rectTransform.sizeDelta = new Vector2(0, 0);
				} else {
					if (_oldWidth > 0 && _oldHeight > 0) {
						rectTransform.sizeDelta = new Vector2(_oldWidth, _oldHeight);
					} else {
						// With no usable saved size, either dimension being zero, the current rect
						// size is written back as sizeDelta.
						rectTransform.sizeDelta = new Vector2(rectTransform.rect.width, rectTransform.rect.height);
					}
				}
			}
		}
	}
}
