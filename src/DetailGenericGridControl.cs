/*
 * Base for pressable grid cells: pointer down plays contentDown and pointer up plays contentUp,
 * both on one Animation component and selected by clip name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace Bellanor
{
	public abstract class DetailGenericGridControl : Control, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler
	{
		public Animation anim;
		public AnimationClip contentDown;
		public AnimationClip contentUp;
		public Button selectionButton;
		
		public void OnPointerDown(PointerEventData eventData)
		{
			// A running clip is stopped first; clips are played by name, so both must be
			// registered on anim.
			if(anim.isPlaying)
			{
				anim.Stop();
			}
			anim.Play(contentDown.name);
		}
		
		public void OnPointerUp(PointerEventData eventData)
		{
			if(anim.isPlaying)
			{
				anim.Stop();
			}
			anim.Play(contentUp.name);
		}
	}
}
