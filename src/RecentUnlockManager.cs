/*
 * Tracks unlocked modules, workers and customers the user has not yet viewed. Init seeds the
 * worker and customer lists from the user's modifier data, treating an item as unseen when its
 * flag is not set, then listens for modifier and level changes to add newly unlocked entries.
 * Marking an item seen through an NList, or any new addition, fires onChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	public class RecentUnlockManager
	{
		private List<string> _uWorkers, _uCustomers;
		private bool _isInit;

		/// <summary>
		/// Fixed at false, regardless of what the modules list holds.
		/// </summary>
		public bool hasNotSeenModules { get { return false; } }
		public bool hasNotSeenWorkers { get { return this.workers.Count > 0; } }
		public bool hasNotSeenCustomers { get { return this.customers.Count > 0; } }

		public NList<ModuleData> modules { get; set; }
		public NList<WorkerData> workers { get; set; }
		public NList<CustomerData> customers { get; set; }

		public Action onChange { get; set; }

		public void Init()
		{
			// Guarded so repeated calls neither recreate the lists nor subscribe twice.
			if (this._isInit) return;

			this._isInit = true;

			this.modules = new NList<ModuleData>();
			this.workers = new NList<WorkerData>();
			this.customers = new NList<CustomerData>();

			this.modules.onSetSeen += OnChange;
			this.workers.onSetSeen += OnChange;
			this.customers.onSetSeen += OnChange;

			this._uWorkers = new List<string>();
			this._uCustomers = new List<string>();

			var workers = Game.instance.user.Modifier.value["workers"] as List<object>;
			foreach(var worker in Game.instance.data.workers.Select( x => x.Value))
			{
				// Seen or not, every unlocked uid is remembered, so OnModifierChange treats only
				// uids absent here as new unlocks.
				if ( workers.Contains(worker.uid))
				{
					if (Game.instance.user.Flags.HasFlag(worker.flag))
					{
						this._uWorkers.Add(worker.uid);
					}
					else
					{
						// Not yet viewed, so it goes into the list, and its uid is remembered too.
						this._uWorkers.Add(worker.uid);
						this.workers.AddNotSeen(worker);
					}
				}
			}

			var heroes = Game.instance.user.Modifier.value["heroes"] as List<object>;
			foreach(var hero in Game.instance.data.customers.Select( x => x.Value))
			{
				if ( heroes.Contains(hero.uid))
				{
					if (Game.instance.user.Flags.HasFlag(hero.flag))
					{
						this._uCustomers.Add(hero.uid);
					}
					else
					{
						this._uCustomers.Add(hero.uid);
						this.customers.AddNotSeen(hero);
					}
				}
			}


			Game.instance.user.Level.onChange += OnUserLevelChange;
			Game.instance.user.Modifier.onChange += OnModifierChange;


		}

		public void Shutdown()
		{
			// Call only after Init, since the lists it unsubscribes from are created there.
			this.modules.onSetSeen -= OnChange;
			this.workers.onSetSeen -= OnChange;
			this.customers.onSetSeen -= OnChange;

			Game.instance.user.Level.onChange -= OnUserLevelChange;
			Game.instance.user.Modifier.onChange -= OnModifierChange;
		}

		private void OnChange()
		{
			Utils.Fire(this.onChange);
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			var changed = false;
			// If the list holds "w1" and "w2" and only "w1" was remembered, just "w2" is added as
			// unseen and onChange fires once.
			foreach(string worker in Game.instance.user.Modifier.value["workers"] as List<object>)
			{
				if (!this._uWorkers.Contains(worker))
				{
					this._uWorkers.Add(worker);
					this.workers.AddNotSeen(Game.instance.data.FindWorker(worker));
					changed = true;
				}
			}

			foreach(string customer in Game.instance.user.Modifier.value["heroes"] as List<object>)
			{
				if (!this._uCustomers.Contains(customer))
				{
					this._uCustomers.Add(customer);
					this.customers.AddNotSeen(Game.instance.data.FindCustomer(customer));
					changed = true;
				}
			}

			if ( changed )
			{
				Utils.Fire(this.onChange);
			}
		}

		private void OnUserLevelChange (object sender, CallbackArg e )
		{
			var changed = false;

			// Only modules whose first tier requires exactly the new level are added; AddNotSeen
			// ignores ones already listed.
			var level = (long)Game.instance.user.Level;
			foreach(var pair in Game.instance.data.Modules)
			{
				var first = pair.Value[0];
				if ( first.levelRequirement == level)
				{
					this.modules.AddNotSeen(first);
					changed = true;
				}
			}

			if ( changed )
			{
				Utils.Fire(this.onChange);
			}
		}

		/// <summary>
		/// An unseen list without duplicates; SetSeen removes the item and fires onSetSeen even
		/// when the item was not present.
		/// </summary>
		public class NList<T>
		{
			private List<T> _list = new List<T>();

			public int Count { get { return _list.Count; } }

			public Action onSetSeen { get; set; }

			public void AddNotSeen(T t)
			{
				if (!_list.Contains(t)) this._list.Add(t);
			}

			public bool HasNotSeen(T t)
			{
				return _list.Contains(t);
			}

			public void SetSeen(T t)
			{
				_list.Remove(t);
				Utils.Fire(this.onSetSeen);
			}
		}
	}
}
