/*
 * Lists five unlock entries for a craftable inventory item and shows progress toward the next
 * mastery level from the item's craft count. Null or non-craftable data leaves the list and
 * progress bar as they were.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor {
	public class InventoryItemUnlocksControl : ObjectControl {

        public ListView listView;

        public Slider unlockProgress;
        public Text unlockProgressText;

        InventoryItem inventoryItem { get { return data as InventoryItem; } }

        protected override void OnUpdateUI()
        {
            if (inventoryItem != null && inventoryItem.CanCraft)
            {
                // The list is cleared first so each refresh rebuilds exactly five entries instead
                // of appending more.
                listView.DeleteAll();
                // Indices 1 to 5 are the 1-based unlock indices that InventoryItemUnlockControl
                // compares with the level.
                for (long index = 1; index <= 5; index++)
                {
                    listView.AddItem(new InventoryItemUnlockControl.UnlockInfo(index, inventoryItem));
                }

                // Level 5 or above counts as mastered, and the bar is pinned full with a 0 to 1
                // range.
                if(inventoryItem.Level.value >= 5)
                {
                    unlockProgressText.text = Game.instance.text.GetText("mastered");
                    unlockProgress.minValue = 0;
                    unlockProgress.maxValue = 1;
                    unlockProgress.value = 1;
                }
                else
                {
                    // Fields "l1" to "l5" hold cumulative craft totals. At level 1 with l1 = 10,
                    // l2 = 25 and 14 crafted, the text shows "4/15" and the slider runs from 10 to
                    // 25 with value 14.
                    var nextLevel = inventoryItem.Level.value + 1;
                    var nextLevelCraftRequirement = (int)inventoryItem.GetDataField("l" + nextLevel);
                    var currentLevelCraftRequirement = nextLevel > 1 ? (int)inventoryItem.GetDataField("l" + (nextLevel - 1)) : 0;
                    unlockProgressText.text = string.Format("{0}/{1}", inventoryItem.Crafted.value - currentLevelCraftRequirement,
                        nextLevelCraftRequirement - currentLevelCraftRequirement);
                    // The minimum equals currentLevelCraftRequirement, so the bar spans only the
                    // current level's share of crafts.
                    unlockProgress.minValue = nextLevel == 1 ? 0 : (int)inventoryItem.GetDataField("l" + (nextLevel - 1));
                    unlockProgress.maxValue = nextLevelCraftRequirement;
                    unlockProgress.value = (int)inventoryItem.Crafted.value;
                }
            }
        }
    }
}
