/*
 * Fills a list view with improvement cards and reports which card the player selects. RefreshItems
 * collects the city's next improvements and then built improvements whose family is not yet
 * listed. It sorts them by amount still needed and adds them to the list. Start refreshes once and
 * subscribes to list selection, and OnDestroy unsubscribes.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

using Opencoding.Ui;

using IFacebook;

namespace Bellanor
{
	public class ImprovementCardsControl : Control
	{
		public ListView listView;

		/// <summary>
		/// Raised with the selected card's data, or with null when the selected object is not
		/// ImprovementData.
		/// </summary>
		public System.Action<ImprovementData> onImprovementCardSelected;

		protected override void Start ()
		{
			base.Start ();

			RefreshItems ();

			listView.onObjectSelected += OnSelectedObjectChange;

		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			listView.onObjectSelected -= OnSelectedObjectChange;

		}

		public void RefreshItems()
		{
			// Clearing first keeps repeated refreshes from stacking cards.
			listView.DeleteAll ();

			List<ImprovementData> improveList = new List<ImprovementData> ();
			
			//Populate cards with whats Next first
			foreach (string improvementUid in Game.instance.user.City.nextImprovementsUid) 
			{
				ImprovementData improvementData = Game.instance.data.Improvements[improvementUid];
				improveList.Add(improvementData);
			}

			//Then rest of whats currently build on map
			foreach (string improvementUid in Game.instance.user.City.currentImprovementsUid) 
			{
				ImprovementData improvementData = Game.instance.data.Improvements[improvementUid];

				//Duplicate (families), where there are two of same instances in map only apply one
				ImprovementData exists = improveList.SingleOrDefault(x => x.family == improvementData.family);
				if(exists == null)
					improveList.Add(improvementData);
			}

			//Sort cards by the amount still needed
			improveList.Sort(delegate(ImprovementData a, ImprovementData b) 
			                 {
				long aAmountNeeded = a.amount - Game.instance.user.City.investments.GetInvestment(a.family);
				long bAmountNeeded = b.amount - Game.instance.user.City.investments.GetInvestment(b.family);
				return aAmountNeeded.CompareTo(bAmountNeeded);
			}
			);


			foreach (ImprovementData improvementData in improveList)
			{
				listView.AddItem(improvementData);
			}
		
		}

		void OnSelectedObjectChange()
		{
			if(onImprovementCardSelected != null)
				Utils.Fire(onImprovementCardSelected, listView.SelectedObject as ImprovementData);
		}
	}
}
