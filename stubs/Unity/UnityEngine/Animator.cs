// Stand-in for UnityEngine.Animator, AnimatorStateInfo and RuntimeAnimatorController.
// No state machine runs: parameters and triggers are stored, and the current state is the one last
// named by Play or CrossFade; until then it is the controller's default state (none, hash 0, without one); the controller's
// transitions by exit time (scene data) move on from a state the frame after it was entered, its clip's animation events sent
// to the animator's object as it does.
using System.Collections.Generic;

namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
		/// <summary>The name of the base layer's default state, where an Animator using this controller starts (scene data: no controller asset is here).</summary>
		public string defaultState;
		/// <summary>The base layer's transitions by exit time: state name -> the state it goes on to once played (scene data). No clip is
		/// here, so a state so left ends the frame after it was entered.</summary>
		public Dictionary<string, string> exitTransitions = new Dictionary<string, string>();
		/// <summary>The function an animation event of a state's clip calls (scene data), by state name: sent to the animator's object
		/// as the state is left by its exit time, the clip played.</summary>
		public Dictionary<string, string> events = new Dictionary<string, string>();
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

		public bool IsName(string name) { return m_Hash != 0 && (Animator.StringToHash(name) == m_Hash || Animator.StringToHash("Base Layer." + name) == m_Hash); }
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
		readonly HashSet<string> _triggers = new HashSet<string>();
		readonly Dictionary<int, AnimatorStateInfo> _layers = new Dictionary<int, AnimatorStateInfo>();
		int _enteredFrame;   // the frame the base layer's state was entered

		[field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public void SetTrigger(string name) { _triggers.Add(name); }
		public void ResetTrigger(string name) { _triggers.Remove(name); }
		public void SetBool(string name, bool value) { _bools[name] = value; }
		public bool GetBool(string name) { bool v; return _bools.TryGetValue(name, out v) && v; }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			if (!_layers.TryGetValue(layerIndex, out info) && layerIndex == 0 && runtimeAnimatorController != null && runtimeAnimatorController.defaultState != null)
			{
				info.m_Hash = StringToHash("Base Layer." + runtimeAnimatorController.defaultState);
				_layers[0] = info;
				_enteredFrame = Time.frameCount;
			}
			if (layerIndex == 0 && Time.frameCount > _enteredFrame && runtimeAnimatorController != null)
				foreach (var t in runtimeAnimatorController.exitTransitions)
					if (info.IsName(t.Key))
					{
						if (runtimeAnimatorController.events.TryGetValue(t.Key, out var e)) SendMessage(e);
						Play("Base Layer." + t.Value); return _layers[0];
					}
			return info;
		}

		public void Play(string stateName) { Play(StringToHash(stateName), 0, 0f); }
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			_layers[layer < 0 ? 0 : layer] = new AnimatorStateInfo { m_Hash = stateNameHash, m_NormalizedTime = normalizedTime };
			if (layer <= 0) _enteredFrame = Time.frameCount;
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
