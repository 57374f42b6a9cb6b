using System;
using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// Per-frame callbacks run by Game.Update in priority order: server events first, then state
	/// machines, then UI. Callbacks may register or unregister (themselves or others, even all)
	/// while Update runs: a callback added during a pass first runs on the next Update, and one
	/// removed during a pass is not called again in that pass.
	/// </summary>
	public class Scheduler
	{
		public enum Priority
		{
			ServerEvent,
			Fsm,
			Ui,
		}

		readonly List<Action>[] _updates;

		public Scheduler()
		{
			var priorities = Enum.GetValues(typeof(Priority));
			_updates = new List<Action>[priorities.Length];
			for (int i = 0; i < _updates.Length; i++)
				_updates[i] = new List<Action>();
		}

		/// <summary>
		/// Registering a callback that is already registered moves it to the given priority
		/// instead of adding it twice.
		/// </summary>
		public void RegisterUpdate(Action update, Priority priority)
		{
			if (update == null)
				return;
			UnregisterUpdate(update);
			_updates[(int)priority].Add(update);
		}

		public void UnregisterUpdate(Action update)
		{
			foreach (var list in _updates)
				list.Remove(update);
		}

		public void UnregisterAll()
		{
			foreach (var list in _updates)
				list.Clear();
		}

		public void Update()
		{
			var passes = new Action[_updates.Length][];
			for (int i = 0; i < _updates.Length; i++)
				passes[i] = _updates[i].ToArray();
			for (int i = 0; i < passes.Length; i++)
			{
				foreach (var update in passes[i])
				{
					if (_updates[i].Contains(update))
						update();
				}
			}
		}
	}
}
