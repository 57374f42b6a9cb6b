/*
 * Inspector-set references for a chest's animations, item popup particles and item content area;
 * no behaviour.
 */
using UnityEngine;

namespace Bellanor
{
	public class Chest : MonoBehaviour 
	{
		public Animation anim;
		public AnimationClip idleAnim;
		public AnimationClip openAnim;
		public AnimationClip itemPopupAnim;
		public ParticleSystem itemPopup;
		public RectTransform itemContent;
	}
}
