/*
 * Fills a list view with one entry per quest of the assigned hero, or with the user's available
 * adventures when no hero is set. It forwards list selection changes through onTavernCardSelected.
 * Start builds the list, so hero has to be assigned before Start runs.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor {
    public class TavernCardsControl : Control
    {
        /// <summary>
        /// Null means adventure mode. A set hero switches the list to that hero's quests.
        /// </summary>
        public Customer hero { get; set; }

        public ListView listView;

        public Action<object> onTavernCardSelected;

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

        /// <summary>
        /// Clears the list and rebuilds it from scratch. For adventures, List.Reverse reorders the
        /// list object returned by availableAdventures in place before the items are added.
        /// </summary>
        void RefreshItems()
        {
            listView.DeleteAll();

            if(hero != null)
            {
                foreach(QuestData q in hero.allQuestsData)
                {
                    listView.AddItem(q);
                }
            } else
            {
                List<AdventureData> adventures = Game.instance.user.availableAdventures;
                adventures.Reverse();
                foreach (AdventureData a in adventures)
                {
                    listView.AddItem(a);
                }
            }
        }

        /// <summary>
        /// Passes the list view's currently selected object to listeners, if any.
        /// </summary>
        private void OnSelectedObjectChange()
        {
            if (onTavernCardSelected != null)
                Utils.Fire(onTavernCardSelected, listView.SelectedObject);
        }
    }
}
