/*
 * Shows the hero list either to inspect heroes or to pick one. OnViewShow passes the restriction
 * and exclusion settings to the control and picks the mode from contextObject's type. A pick in
 * Selector mode goes to onHeroSelected only if the hero is ready for a quest; otherwise, and in
 * Inspector mode, the hero's details open instead.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class ViewHeroes : View
	{
    	public HeroControl heroControlPrefab;

    	private HeroControl heroControl;

		public System.Action<HeroCardControl.CardInfo> onHeroSelected;

		public object contextObject { get; set; }
		public string heroRestriction { get; set; }
		public List<string> excludedHeroes { get; set; }

		protected override void OnViewInit()
		{
			heroControl = Control.Clone<HeroControl>(heroControlPrefab);
			heroControl.onHeroSelected += OnHeroSelected;

			WindowManager.instance.SetFullScreenWindow(heroControl);
		}

		protected override void OnViewShutdown()
		{
			heroControl.onHeroSelected -= OnHeroSelected;
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		protected override void OnViewShow()
		{
			heroControl.excludedHeroes = excludedHeroes;
			heroControl.heroRestriction = heroRestriction;
			// Adventure or quest contexts turn on picking. Any other context, including null,
			// gives Inspector mode.
			heroControl.mode = (contextObject is AdventureData || contextObject is QuestData) ? HeroControl.Mode.Selector : HeroControl.Mode.Inspector;
			heroControl.questData = contextObject is QuestData ? contextObject as QuestData : null;
		}

		protected override void OnViewHide()
		{
		}

	    private void OnHeroSelected(HeroCardControl.CardInfo cardInfo)
	    {
	        var data = cardInfo.data as Customer;
	        if (heroControl != null)
	        {
                // Locked heroes, and cards whose data is not a Customer, are ignored.
                if (data != null && !data.isLocked)
                {
					if (heroControl.mode == HeroControl.Mode.Inspector)
					{
						ShowDetails(data);
					}
					else if (heroControl.mode == HeroControl.Mode.Selector)
					{
						bool hasBrokenItems = data.HasBrokenItems;
						// The hero is accepted only with a non-negative QuestAt, a
						// LocalNextQuestAt in the past, and no broken items.
						if (data.QuestAt >= 0 && data.LocalNextQuestAt < DateTime.Now && !hasBrokenItems)
						{
							if (onHeroSelected != null)
							{
								onHeroSelected.Fire(cardInfo);
							}
						}
						else
	                    {
							// A hero with broken items gets the error message as well as the
							// details view.
							if (hasBrokenItems)
							{
								Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("quest_hero_broken_item_warning"), InfoPanel.MessageType.Error);
							}
							ShowDetails(data);
	                    }
					}
	            }
	        }
	    }

	    private void ShowDetails(Customer hero)
	    {
	        var viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
	        viewDetail.hero = hero;
	        viewDetail.ViewShow();
	    }
	}
}
