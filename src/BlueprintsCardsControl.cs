/*
 * Offers up to three blueprint cards, one each for heavy, medium and light item types.
 * GenerateList scans game items into three level-sorted lists, and RefreshItems shows the first
 * entry of each non-empty list. A selection is forwarded as a CardInfo.
 */
using Opencoding.UI;
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class BlueprintsCardsControl : Control
	{
		public ListView listView;
		public Action<InventoryItemCardControl.CardInfo> onCardSelected;

		List<ItemData> _heavy;
		List<ItemData> _medium;
		List<ItemData> _light;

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
			GenerateList();

			listView.DeleteAll();

			if (_heavy.Count > 0)
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _heavy[0]));

			if (_medium.Count > 0)
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _medium[0]));

			if (_light.Count > 0)
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _light[0]));
		}

		void GenerateList()
		{
			// The lists are built only on the first call; later refreshes reuse them.
			if (_heavy == null || _medium == null || _light == null)
			{
				_heavy = new List<ItemData>();
				_medium = new List<ItemData>();
				_light = new List<ItemData>();

				foreach (var item in Game.instance.data.Items.Values)
				{
					// Only items whose rare value lies strictly between 0 and 3 qualify, and each
					// goes to the first of the heavy, medium or light sets that contains its type.
					if (item.rare > 0 && item.rare < 3)
					{
						var inventoryItem = Game.instance.user.FindInventoryItemByUid(item.uid);

						// Conditions - player doens't own this item: N or still has to learn the blueprint
						if (inventoryItem == null || !inventoryItem.CanCraft)
						{
							if (StaticData.BLUEPRINTS_HEAVY.Contains(item.type))
							{
								_heavy.Add(item);
							}
							else if (StaticData.BLUEPRINTS_MEDIUM.Contains(item.type))
							{
								_medium.Add(item);
							}
							else if (StaticData.BLUEPRINTS_LIGHT.Contains(item.type))
							{
								_light.Add(item);
							}
						}
					}
				}

				_heavy.Sort(SortByLevel);
				_medium.Sort(SortByLevel);
				_light.Sort(SortByLevel);
			}
		}

		/// <summary>
		/// Lower level comes first, with uid as the tie-break, so each list's first entry is its
		/// lowest-level blueprint.
		/// </summary>
		private int SortByLevel(ItemData x, ItemData y)
		{
			if (x.level == y.level) return x.uid.CompareTo(y.uid);
			return x.level.CompareTo(y.level);
		}

		void AddItemTypes(List<ItemData> list, List<string> types)
		{
		}

		private void OnSelectedObjectChange()
		{
			// A selected object that is not a CardInfo is passed on as null.
			Utils.Fire(onCardSelected, listView.SelectedObject as InventoryItemCardControl.CardInfo);
		}
	}
}
