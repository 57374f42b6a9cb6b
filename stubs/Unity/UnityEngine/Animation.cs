// Stand-in for UnityEngine.Animation (legacy clips), AnimationState, AnimationClip, PlayMode, QueueMode.
// There are no clips and no animation runs: isPlaying stays false, and states exist only to hold values.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum PlayMode
	{
		StopSameLayer = 0,
		StopAll = 4
	}

	public enum QueueMode
	{
		CompleteOthers = 0,
		PlayNow = 2
	}

	public class AnimationClip : Object
	{
		public float length { get; set; }
	}

	/// <summary>The playback values of one clip of an Animation; they are stored, nothing reads them.</summary>
	public class AnimationState
	{
		public string name { get; set; }
		public float speed { get; set; } = 1f;
		public float time { get; set; }
		public float normalizedTime { get; set; }
		/// <summary>No clip is loaded, so its length is 0.</summary>
		public float length { get { return 0f; } }
	}

	public class Animation : Behaviour
	{
		readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();

		/// <summary>Nothing runs, so nothing is ever playing.</summary>
		public bool isPlaying { get { return false; } }

		/// <summary>The state of the named clip, made on first use so that its values can be set.</summary>
		public AnimationState this[string name]
		{
			get
			{
				AnimationState state;
				if (!_states.TryGetValue(name, out state))
				{
					state = new AnimationState { name = name };
					_states[name] = state;
				}
				return state;
			}
		}

		// Play answers false, as Unity does for a clip it doesn't have.
		public bool Play() { return false; }
		public bool Play(string animation) { return false; }
		public bool Play(string animation, PlayMode mode) { return false; }

		public AnimationState PlayQueued(string animation) { return this[animation]; }
		public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode) { return this[animation]; }

		public void Blend(string animation) { }
		public void Stop() { }
	}
}
