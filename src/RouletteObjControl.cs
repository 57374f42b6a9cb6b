/*
 * Builds one RouletteItemControl for each itemContent entry and fills it with the user's roulette
 * item at the same index. RefreshItems reassigns those rewards so that changed slots get flagged,
 * and itemsData needs at least as many entries as itemContent.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class RouletteObjControl : Control 
	{
		public GameObject rouletteTopPart;
		public RouletteItemControl itemPrefab;
		public RectTransform[] itemContent;

		public List<RouletteItemControl> items { get; set; }

		protected override void Start()
		{
			base.Start();

			items = new List<RouletteItemControl>();
			var itemsData = Game.instance.user.Roulette.Items;
			
			for (int i = 0; i < itemContent.Length; i++)
			{
				var item = Clone<RouletteItemControl>(itemPrefab);
				// GetComponentInChildren checks the object itself first, so for an active entry
				// this returns itemContent[i].
				var rect = itemContent[i].GetComponentInChildren<RectTransform>();
				item.transform.SetParent(rect, false);
				item.reward = itemsData[i];

				items.Add(item);
			}
		}

		public void RefreshItems()
		{
			var itemsData = Game.instance.user.Roulette.Items;
			for (int i = 0; i < itemContent.Length; i++)
			{
				items[i].reward = itemsData[i];
			}
		}
	}
}
