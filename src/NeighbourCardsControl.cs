/*
 * Keeps a list view of neighbour cards in step with the user's city. It adds one card per member
 * and one empty-slot card per free place, and rebuilds the list when the member list or the free
 * count changes. Selecting a card is forwarded through onNeighbourCardSelected.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class NeighbourCardsControl : Control
    {
        public ListView listView;

        public System.Action<object> onNeighbourCardSelected;

        protected override void Start()
        {
            base.Start();

            listView.onObjectSelected += OnSelectedObjectChange;

            Game.instance.user.City.free.onChange += OnCityFreeChange;
            Game.instance.user.City.members.onChange += OnMembersChange;

            RefreshItems();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            listView.onObjectSelected -= OnSelectedObjectChange;

            Game.instance.user.City.free.onChange -= OnCityFreeChange;
            Game.instance.user.City.members.onChange -= OnMembersChange;
        }

        private void RefreshItems()
        {
            var city = Game.instance.user.City;

            // Keyed by member id for the lookups below; LINQ's ToDictionary throws if two members
            // share an id.
            var localMembers = city.members.ToDictionary(x => x.id);

            var selectedItem = listView.SelectedObject;

            var toDelete = new List<object>();

            // Items are collected first and deleted afterwards, so the list is not changed while
            // it is being enumerated. Empty-slot cards are always removed and rebuilt at the end.
            foreach (NeighbourCardControl.CardInfo item in listView.Items)
            {
                if (item.cityMember == null || !localMembers.ContainsKey(item.cityMember.id))
                {
                    toDelete.Add(item);

                    // If the selected member has left, the saved selection is dropped so it is not
                    // restored below.
                    if (item.cityMember != null && selectedItem != null)
                        if (item.cityMember.id == ((NeighbourCardControl.CardInfo)selectedItem).cityMember.id)
                            selectedItem = null;
                }
            }

            foreach (var item in toDelete)
                listView.DeleteItem(item);

            foreach (var cityMember in localMembers.Values)
            {
                var data = new NeighbourCardControl.CardInfo(cityMember, 0);

                // Only members without a card get a new one, so existing member cards are kept
                // across refreshes.
                if (!listView.HasItem(x => data.cityMember.id == ((NeighbourCardControl.CardInfo)x).cityMember.id))
                {
                    listView.AddItem(data);

                    // The user's own card gets focus when it is first added.
                    if (data.cityMember.id == Game.instance.user.Id)
                        listView.FocusOnItem(data);
                }
            }

            listView.SortItems((a, b) => SortingUtils.SortByCityMemberLevel(((NeighbourCardControl.CardInfo)a).cityMember, ((NeighbourCardControl.CardInfo)b).cityMember));

            listView.SelectedObject = selectedItem;

            // Empty slots are appended after sorting, so they stay at the end. For example, 3
            // members and 2 free places give the 3 member cards sorted by level, followed by slot
            // cards 0 and 1.
            for (var i = 0; i < city.free; i++)
                listView.AddItem(new NeighbourCardControl.CardInfo(null, i));
        }

        private void OnMembersChange(object sender, CallbackArg e)
        {
            // Both change handlers clear the selection before refreshing, so a refresh they
            // trigger starts with nothing selected.
            listView.SelectedObject = null;

            RefreshItems();
        }

        private void OnCityFreeChange(object sender, CallbackArg e)
        {
            listView.SelectedObject = null;

            RefreshItems();
        }

        private void OnSelectedObjectChange()
        {
            Utils.Fire(onNeighbourCardSelected, listView.SelectedObject);
        }
    }
}
