// Stand-in for the Spine runtime (SkeletonAnimation, SkeletonUtilitySubmeshRenderer, Spine.AnimationState, Spine.Skeleton...): only what src/ calls.
using System;
using System.Collections.Generic;

// No skeleton data ships with the stand-in: a skeleton has no slots and knows no animation, and an animation
// has no length. A started animation therefore completes on the next frame: Complete fires once per start
// (AnimationName change, Reset, SetAnimation), so callers that wait for the end of a one-shot go on.
// The skeleton is drawn by the object's MeshRenderer with its atlas page's material (a blank one here).
[UnityEngine.RequireComponent(typeof(UnityEngine.MeshRenderer))]
public class SkeletonAnimation : UnityEngine.MonoBehaviour
{
	public float timeScale = 1f;
	public float alpha = 1f;
	public bool loop;

	[NonSerialized] Spine.AnimationState _state;
	[NonSerialized] Spine.Skeleton _skeleton;
	[NonSerialized] string _animationName;

	public Spine.AnimationState state
	{
		get { if (_state == null) _state = new Spine.AnimationState(skeleton.Data); return _state; }
	}

	public Spine.Skeleton skeleton
	{
		get { if (_skeleton == null) _skeleton = new Spine.Skeleton(); return _skeleton; }
	}

	public string AnimationName
	{
		get { return _animationName; }
		set
		{
			if (value == _animationName) return;
			_animationName = value;
			if (value == null) state.ClearTrack();
			else state.SetAnimation(0, value, loop);
		}
	}

	void Awake()
	{
		var meshRenderer = GetComponent<UnityEngine.MeshRenderer>();
		if (meshRenderer.sharedMaterials.Length == 0) meshRenderer.sharedMaterial = new UnityEngine.Material { name = name.Replace("(Clone)", "") + "_Material" };
	}

	public void Reset()
	{
		if (_animationName != null) state.SetAnimation(0, _animationName, loop);
	}

	void Update()
	{
		if (_state != null) _state.Step();
	}
}

public class SkeletonUtilitySubmeshRenderer : UnityEngine.MonoBehaviour
{
	public UnityEngine.Material overrideMaterial;
	public int sortingOrder;
}

namespace Spine
{
	public delegate void CompleteDelegate(AnimationState state, int trackIndex, int loopCount);
	public delegate void EventDelegate(AnimationState state, int trackIndex, Event e);

	public class AnimationState
	{
		public event CompleteDelegate Complete;
		public event EventDelegate Event;

		readonly AnimationStateData _data;
		bool _completePending;

		public AnimationState(SkeletonData data)
		{
			_data = new AnimationStateData(data);
		}

		public AnimationStateData Data { get { return _data; } }

		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			_completePending = true;
			return new TrackEntry();
		}

		internal void ClearTrack()
		{
			_completePending = false;
		}

		// Called once a frame by the owning SkeletonAnimation: the zero-length animation ends.
		internal void Step()
		{
			if (!_completePending) return;
			_completePending = false;
			if (Complete != null) Complete(this, 0, 1);
		}
	}

	public class AnimationStateData
	{
		public AnimationStateData(SkeletonData skeletonData) { SkeletonData = skeletonData; }
		public SkeletonData SkeletonData { get; }
	}

	public class TrackEntry
	{
		public float time;
	}

	public class Event
	{
	}

	public class Animation
	{
	}

	public class SkeletonData
	{
		// The stand-in has no skeleton files, so no animation is found.
		public Animation FindAnimation(string animationName) { return null; }
	}

	public class Skeleton
	{
		public SkeletonData Data { get; } = new SkeletonData();
		public List<Slot> Slots { get; } = new List<Slot>();
	}

	public class BoneData
	{
		public string name;
	}

	public class SlotData
	{
		public BoneData BoneData;
	}

	public class Slot
	{
		public SlotData Data;
		public object attachment;
	}
}

namespace Spine.Unity
{
	// Imported by src/ files; nothing from it is used (SkeletonAnimation is declared in the global namespace). The internal marker keeps the namespace in the assembly.
	internal static class NamespaceMarker { }
}
