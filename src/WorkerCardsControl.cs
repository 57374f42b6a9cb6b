/*
 * Fills a list view with worker cards. Hired workers come first, in employee slot order. What
 * follows depends on the user's hiring state: only the carpenter, or the remaining unlocked and
 * low-tier workers in sorted order. The list is rebuilt on Start and on every employee change, and
 * selection changes are forwarded through onWorkerCardSelected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public class WorkerCardsControl : Control
    {		
		public ListView listView;
		public Worker focusedWorker { get; set; }

		public Action< object > onWorkerCardSelected;
		
		protected override void Start() 
		{
			base.Start();

			listView.onObjectSelected += OnSelectedObjectChange;
			Game.instance.user.Employees.onChildChange += OnEmployeeChange;

			RefreshItems();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Game.instance.user.Employees.onChildChange -= OnEmployeeChange;
			listView.onObjectSelected -= OnSelectedObjectChange;
		}

		private void OnEmployeeChange(object sender, CallbackArg e)
		{
			RefreshItems();
		}

		public void RefreshItems()
		{
			// The list is rebuilt from empty on every refresh.
			listView.DeleteAll();

			if (Game.instance.user.CanScrollWorkers() == false)
			{
				// Scrolling is disabled here but never re-enabled within this method.
				listView.DisableScroll();
			}

			List< Worker > _employedWorkers = new List<Worker>();
			Worker[] workersToShow = new Worker[]{};

			// Employees are ordered by Index, and slots without a worker are skipped.
			_employedWorkers.AddRange(
				Game.instance.user.Employees.OrderBy(x => x.Index).Where( x => x.Worker != null ).Select( x => x.Worker ) );

			workersToShow = Game.instance.user.Workers.Where(x => !_employedWorkers.Contains(x)).ToArray();
			
			// The sort puts unlocked workers first, then orders by ascending xpScale, then by uid.
			Utils.Quicksort(workersToShow, filterByUnlocked);

			foreach (var worker in _employedWorkers)
			{
				listView.AddItem(worker);
			}

			// With ForceCanHireWorker set, only the hired workers are listed.
			if (!Game.instance.user.ForceCanHireWorker)
			{
				if (!Game.instance.user.CanHireAllWorkers())
				{
					//show only builders
					string workerCarpenterUid = "carpenter";
					Worker workerCarpenter = Game.instance.user.FindWorkerByUid(workerCarpenterUid);
					if (!_employedWorkers.Contains(workerCarpenter))
					{
						listView.AddItem(workerCarpenter);
					}
				}
				else
				{
					foreach (var worker in workersToShow)
					{
						if (worker.isUnlocked || worker.tier <= 2)
						{
							listView.AddItem(worker);
						}
					}
				}
			}

			if (focusedWorker != null)
			{
				// The focused worker is re-selected after the rebuild.
				listView.SelectedObject = focusedWorker;
			}
		}

		private void OnSelectedObjectChange()
		{
			Utils.Fire(onWorkerCardSelected, listView.SelectedObject);
		}

		/// <summary>
		/// For example, an unlocked worker sorts before a locked one whatever their scale; two
		/// locked workers with xpScale 1 and 2 sort by scale; equal scales fall back to ordinal uid
		/// comparison.
		/// </summary>
		private int filterByUnlocked(object a, object b)
		{
			Worker x = a as Worker;
			Worker y = b as Worker;
			
			if (x.isUnlocked && !y.isUnlocked)
			{
				return -1;
			}
			else if (!x.isUnlocked && y.isUnlocked)
			{
				return 1;
			}
			else
			{
				int result = filterByScale(a, b);

				if (result == 0)
				{
					//the same scale ? just sorted by uid
					return x.Uid.value.CompareTo(y.Uid.value);
				}
				return result;				
			}
		}
		
		private int filterByScale(object a, object b)
		{
			Worker x = a as Worker;
			Worker y = b as Worker;

			return x.data.xpScale.CompareTo(y.data.xpScale);
		}
	}
}
