/*
 * Coroutine wrappers that play an Animation clip, wait until the component stops playing, then run
 * onComplete. Overloads add a start delay, a per-frame onUpdate callback, or a PlayMode. Each loop
 * also ends once the Animation is destroyed, and onComplete still runs then. None of them do
 * anything until started as a coroutine, for example with StartCoroutine.
 */
using UnityEngine;
using System.Collections;

namespace Bellanor {
	public static class AnimationUtils {

		public static IEnumerator PlayWithOptions(this Animation animation, string animName, System.Action onComplete) {
			animation.Play(animName);
			while(animation != null && animation.isPlaying) {
				yield return null;
			}
			onComplete();
		}

		public static IEnumerator PlayWithOptions(this Animation animation, string animName, float delay, System.Action onComplete) {
			// The null check comes after the wait because the Animation can be destroyed during
			// the delay. In that case the loop is skipped and onComplete runs at once.
			yield return new WaitForSeconds(delay);
			if (animation != null) {
				animation.Play(animName);
			}
			while(animation != null && animation.isPlaying) {
				yield return null;
			}
			onComplete();
		}

		public static IEnumerator PlayWithOptions(this Animation animation, string animName, System.Action onUpdate, System.Action onComplete) {
			animation.Play(animName);
			while(animation != null && animation.isPlaying) {
				// onUpdate runs once per frame while the clip plays, before the yield. The first
				// call happens on the same frame Play was issued.
				onUpdate();
				yield return null;
			}
			onComplete();
		}

		public static IEnumerator PlayWithOptions(this Animation animation, string animName, float delay, System.Action onUpdate, System.Action onComplete) {
			yield return new WaitForSeconds(delay);
			if (animation != null) {
				animation.Play(animName);
			}
			while(animation != null && animation.isPlaying) {
				onUpdate();
				yield return null;
			}
			onComplete();
		}

		public static IEnumerator PlayWithOptions(this Animation animation, PlayMode playMode, string animName, System.Action onUpdate, System.Action onComplete) {
			animation.Play(animName, playMode);
			while(animation != null && animation.isPlaying) {
				// In this overload onUpdate may be null; onComplete is still called unguarded.
				if (onUpdate != null) {
					onUpdate();
				}
				yield return null;
			}
			onComplete();
		}
	}
}
