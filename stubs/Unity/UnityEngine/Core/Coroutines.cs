// Stand-in for the Unity engine's coroutines and Invoke: yield instructions, nested routines, and the
// per-frame scheduler that resumes them (run by Engine.Step after Update).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Headless;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	/// <summary>
	/// Here both just wait one frame: the scheduler resumes them in the next frame's coroutine
	/// pass, whereas Unity resumes WaitForEndOfFrame later in the same frame and WaitForFixedUpdate
	/// after the next physics step.
	/// </summary>
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal string method;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		internal int readyFrame;
		internal float readyTime;
		internal object waitingOn;
	}
}

namespace UnityEngine.Headless
{
	static class Coroutines
	{
		static readonly List<Coroutine> _running = new List<Coroutine>();

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
		{
			var co = new Coroutine { owner = owner, routine = routine, method = method };
			co.stack.Push(routine);
			_running.Add(co);
			Advance(co);
			return co;
		}

		internal static void Stop(MonoBehaviour owner, object what)
		{
			foreach (var co in _running.Where(c => c.owner == (object)owner && (c == what || c.routine == what || (what is string s && c.method == s))).ToArray())
				Finish(co);
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (var co in _running.Where(c => c.owner == (object)owner).ToArray()) Finish(co);
		}

		static void Finish(Coroutine co)
		{
			co.done = true;
			_running.Remove(co);
		}

		internal static void Run()
		{
			foreach (var co in _running.ToArray())
				if (!co.done && Ready(co)) Advance(co);
		}

		static bool Ready(Coroutine co)
		{
			switch (co.waitingOn)
			{
				case Coroutine other: return other.done;
				case WWW www: return www.isDone;
				case AsyncOperation op: return op.isDone;
			}
			return Time.frameCount >= co.readyFrame && Time.time >= co.readyTime;
		}

		static void Advance(Coroutine co)
		{
			co.waitingOn = null;
			co.readyTime = 0f;
			while (!co.done)
			{
				if (co.owner._destroyed) { Finish(co); return; }
				var top = co.stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (System.Exception e)
				{
					Debug.LogException(e);
					Finish(co);
					return;
				}
				if (!moved)
				{
					co.stack.Pop();
					if (co.stack.Count == 0) { Finish(co); return; }
					continue;
				}
				var current = top.Current;
				if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
				if (current is CustomYieldInstruction custom) { co.stack.Push(custom); }
				co.readyFrame = Time.frameCount + 1;
				if (current is WaitForSeconds wait) co.readyTime = Time.time + wait.seconds;
				else if (current is Coroutine || current is WWW || current is AsyncOperation) co.waitingOn = current;
				return;
			}
		}
	}

	static class Invokes
	{
		class Entry { public MonoBehaviour owner; public string method; public float time; public float rate; }

		static readonly List<Entry> _entries = new List<Entry>();

		internal static void Add(MonoBehaviour owner, string method, float delay, float rate)
		{
			_entries.Add(new Entry { owner = owner, method = method, time = Time.time + delay, rate = rate });
		}

		internal static void Cancel(MonoBehaviour owner, string method)
		{
			_entries.RemoveAll(e => e.owner == (object)owner && (method == null || e.method == method));
		}

		internal static bool IsInvoking(MonoBehaviour owner, string method)
		{
			return _entries.Any(e => e.owner == (object)owner && (method == null || e.method == method));
		}

		internal static void Run()
		{
			foreach (var e in _entries.Where(x => x.time <= Time.time).ToArray())
			{
				if (e.rate > 0f) e.time += e.rate;
				else _entries.Remove(e);
				if (!e.owner._destroyed) Engine.Call(e.owner, e.method);
			}
		}
	}
}
