/*
 * Mirrors animation requests from the nearest BaseAI on this object or an ancestor onto this
 * object's Spine skeleton, subscribing in Start and unsubscribing in OnDestroy.
 */
using UnityEngine;
using Spine;

namespace Bellanor
{
	public class AnimatedPart : MonoBehaviour
	{
		BaseAI _ai;
		SkeletonAnimation _skeleton;
		void Start()
		{
			this._skeleton = GetComponent<SkeletonAnimation>();
			this._ai = this.FindAiInParent(transform);
			if (this._ai != null)
				this._ai.onPlayAnim += OnPlayAnim;
		}

		BaseAI FindAiInParent(Transform root)
		{
			if (root == null) return null; 
			var ai = root.GetComponent<BaseAI>();
			if (ai != null) return ai;
			return this.FindAiInParent( root.parent );
		}

		void OnPlayAnim(string animName)
		{
			// Names missing from this skeleton's data are ignored; found ones loop on track 0,
			// restarted from time zero.
			if (this._skeleton.skeleton.Data.FindAnimation(animName) != null)
			{
				var entry = this._skeleton.state.SetAnimation(0, animName, true);
				entry.time = 0f;
			}
		}

		void OnDestroy()
		{
			if (this._ai != null)
				this._ai.onPlayAnim -= OnPlayAnim;
		}
	}
}
