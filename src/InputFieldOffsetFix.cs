using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class InputFieldOffsetFix : UnityEngine.MonoBehaviour, ISelectHandler
	{
		private bool alreadyFixed = false;
		public float up;
		public float right;
	
		public void OnSelect(BaseEventData eventData)
		{
#if UNITY_IOS
			if (alreadyFixed == false)
			{
				RectTransform rectTransform = gameObject.GetComponent<RectTransform>();
		
				if (rectTransform != null)
				{
					Vector2 anchor = rectTransform.anchoredPosition;
					rectTransform.anchoredPosition = new Vector2(anchor.x + right, anchor.y + up);
					alreadyFixed = true;
				}
			}
#endif
		}
	}
}
