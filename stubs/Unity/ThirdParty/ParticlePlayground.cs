// Stand-in for the Particle Playground package (PlaygroundC, PlaygroundParticlesC, ManipulatorObjectC, events): only what src/ calls.
using System.Collections.Generic;
using UnityEngine;

namespace ParticlePlayground
{
	// The Playground manager: no particle system is simulated here, so no particle event ever fires.
	public static class PlaygroundC
	{
		public static List<Transform> referenceTransform = new List<Transform>();

		public static PlaygroundEventC GetEvent(int eventNumber, PlaygroundParticlesC playgroundParticles)
		{
			return playgroundParticles.GetEvent(eventNumber);
		}
	}

	public class PlaygroundParticlesC : MonoBehaviour
	{
		public int particleCount;
		// src/ sets the target of manipulators[0] on every effect, so a particle system carries one manipulator.
		public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC> { new ManipulatorObjectC() };

		[System.NonSerialized] List<PlaygroundEventC> _events = new List<PlaygroundEventC>();

		internal PlaygroundEventC GetEvent(int eventNumber)
		{
			while (_events.Count <= eventNumber) _events.Add(new PlaygroundEventC());
			return _events[eventNumber];
		}
	}

	[System.Serializable]
	public class ManipulatorObjectC
	{
		public PlaygroundTransformC transform = new PlaygroundTransformC();
	}

	[System.Serializable]
	public class PlaygroundTransformC
	{
		public Transform transform;
	}

	public delegate void OnPlaygroundParticle(PlaygroundEventParticle particle);

	public class PlaygroundEventC
	{
		public event OnPlaygroundParticle particleEvent;
	}

	public class PlaygroundEventParticle
	{
	}
}
