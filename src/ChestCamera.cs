/*
 * Inspector-set references to the chest camera's animation and its drop, idle, open and item
 * clips.
 */
using UnityEngine;

namespace Bellanor
{
	public class ChestCamera : MonoBehaviour 
	{
		public Animation anim;
		public AnimationClip dropAnim;
		public AnimationClip idleAnim;
		public AnimationClip openAnim;
		public AnimationClip itemAnim;
	}
}
