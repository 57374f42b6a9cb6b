/*
 * Fills a ListView with hero cards from the settings of its parent HeroControl and passes the
 * selected card's CardInfo to onHeroCardSelected. heroControl must be assigned before Start,
 * because RefreshItems reads the mode, restriction, exclusions and quest data from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class HeroCardsControl : Control
    {
        public ListView listView;
        public System.Action<HeroCardControl.CardInfo> onHeroCardSelected;

        public HeroControl heroControl { get; set; }

        /// <summary>
        /// Pass-throughs to the owning HeroControl; they fail if heroControl has not been assigned.
        /// </summary>
        private List<string> excludedHeroes
        {
            get
            {
                return heroControl.excludedHeroes;
            }
        }

        private string heroRestriction
        {
            get
            {
                return heroControl.heroRestriction;
            }
        }

        private HeroControl.Mode mode
        {
            get
            {
                return heroControl.mode;
            }
        }

        protected override void Start()
        {
            base.Start();

            RefreshItems();

            listView.onObjectSelected += OnSelectedObjectChange;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            listView.onObjectSelected -= OnSelectedObjectChange;
        }

        public void RefreshItems()
        {
            listView.DeleteAll();

            // A restriction counts only when it is non-empty and is a key in the game's customer
            // data. Then a single Selector-mode card is shown, or none if the user does not own
            // that hero.
            if (!string.IsNullOrEmpty(heroRestriction) && Game.instance.data.Customers.ContainsKey(heroRestriction))
            {
                Customer hr = Game.instance.user.FindCustomerByUid(heroRestriction);

                if (hr != null)
                {
                    listView.AddItem(new HeroCardControl.CardInfo(HeroControl.Mode.Selector, hr, heroControl.questData));
                }
            }
            else
            {
                // A null exclusion list is treated as empty. Unlocked heroes whose uid is not
                // excluded are sorted with SortCustomerByLocked and added in the mode of the
                // owner.
                List<string> excluded = excludedHeroes == null ? new List<string>() : excludedHeroes;
                Customer[] heroes = Game.instance.user.Customers.Where(x => !x.isLocked && !excluded.Contains((string)x.Uid)).ToArray();
                Utils.Quicksort(heroes, SortingUtils.SortCustomerByLocked);

                foreach (Customer hero in heroes)
                {
                    listView.AddItem(new HeroCardControl.CardInfo(mode, hero, heroControl.questData));
                }
            }
        }

        private void OnSelectedObjectChange()
        {
            if (onHeroCardSelected != null)
            {
                // The item is cast to CardInfo; anything else is passed on as null.
                Utils.Fire(onHeroCardSelected, listView.SelectedObject as HeroCardControl.CardInfo);
            }
        }
    }
}
