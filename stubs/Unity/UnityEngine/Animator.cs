// Stand-in for UnityEngine.Animator, AnimatorStateInfo and RuntimeAnimatorController.
// No state machine runs: parameters and triggers are stored, and the current state is the one last
// named by Play or CrossFade (none, hash 0, until then).
using System.Collections.Generic;

namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
	}

	public struct AnimatorStateInfo
	{
		internal int m_Hash;
		internal float m_NormalizedTime;

		public int nameHash { get { return m_Hash; } }
		public int fullPathHash { get { return m_Hash; } }
		public int shortNameHash { get { return m_Hash; } }
		public float normalizedTime { get { return m_NormalizedTime; } }
		public float length { get { return 0f; } }

		public bool IsName(string name) { return m_Hash != 0 && Animator.StringToHash(name) == m_Hash; }
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
		readonly HashSet<string> _triggers = new HashSet<string>();
		readonly Dictionary<int, AnimatorStateInfo> _layers = new Dictionary<int, AnimatorStateInfo>();

		[field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public void SetTrigger(string name) { _triggers.Add(name); }
		public void ResetTrigger(string name) { _triggers.Remove(name); }
		public void SetBool(string name, bool value) { _bools[name] = value; }
		public bool GetBool(string name) { bool v; return _bools.TryGetValue(name, out v) && v; }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			_layers.TryGetValue(layerIndex, out info);
			return info;
		}

		public void Play(string stateName) { Play(StringToHash(stateName), 0, 0f); }
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			_layers[layer < 0 ? 0 : layer] = new AnimatorStateInfo { m_Hash = stateNameHash, m_NormalizedTime = normalizedTime };
		}
		public void CrossFade(int stateNameHash, float transitionDuration, int layer, float normalizedTime)
		{
			Play(stateNameHash, layer, normalizedTime);
		}

		/// <summary>The CRC-32 of the name, as Unity hashes state and parameter names.</summary>
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
			}
			return (int)~crc;
		}
	}
}
