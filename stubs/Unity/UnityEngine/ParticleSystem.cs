// Stand-in for UnityEngine.ParticleSystem: no particles are simulated, so it is never playing nor alive.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		public bool isPlaying { get { return false; } }
		public bool IsAlive() { return false; }
		public void Play() { }
		public void Play(bool withChildren) { }
		public void Stop() { }
	}
}
