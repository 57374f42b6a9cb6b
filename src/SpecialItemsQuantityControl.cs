/*
 * Keeps a row of special item counters in step with the user's inventory, rebuilding it on any
 * inventory or child change. Non-default counters are first parked in a temporary container. The
 * owned special items are then sorted by last craft, and up to maxItems are placed back, reusing a
 * parked counter found through its Uid-named GameObject or cloning a new one. Counters still
 * parked at the end are destroyed.
 */
using UnityEngine;
using System.Collections.Generic;
using I2.Loc;

namespace Bellanor {
public class SpecialItemsQuantityControl : Control {
    
    public SpecialItemQuantityControl SpecialItemsPrefab;
    public RectTransform content;
    public RectTransform tempContent;

    List<InventoryItem> unsortedList = new List<InventoryItem>();
    public int maxItems = 10;
    InventoryItem[] sortedList;

    protected override void Start() {

        base.Start();

        Game.instance.user.Inventory.onChange += OnInventoryChange;
        Game.instance.user.Inventory.onChildChange += OnInventoryChange;

        UpdateUI();
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        Game.instance.user.Inventory.onChange -= OnInventoryChange;
        Game.instance.user.Inventory.onChildChange -= OnInventoryChange;
        
    }

    private void UpdateUI()
    {

        // Default counters are never parked, so they stay in place across rebuilds.
        SpecialItemQuantityControl[] siControlList = content.GetComponentsInChildren<SpecialItemQuantityControl>();

        for (int i = 0; i < siControlList.Length; ++i)
        {
            if (!siControlList[i].isDefault)
            {
                siControlList[i].transform.SetParent(tempContent, true);
            }
        }

        unsortedList.Clear();

        //Get qty of items is player's inventory
        foreach (ItemData itemData in Game.instance.data.SpecialItems) {
            InventoryItem itemInventory = Game.instance.user.FindInventoryItemByUid(itemData.uid);
            // Only items the user actually holds with type "si" are listed; items not in the
            // inventory are skipped.
            if (itemInventory != null && itemInventory.itemData.type == "si")
            {
                unsortedList.Add(itemInventory);
            }
        }

        sortedList = unsortedList.ToArray();

        Utils.Quicksort(sortedList, (a, b) => SortingUtils.SortItemByLastCraft(a, b));

        // With maxItems 10 and 14 owned items, only the first 10 in sorted order get counters.
        for (int i = 0; i < sortedList.Length && i < maxItems; i++)
        {
           
            // GameObject.Find matches active objects by name, so reuse depends on each counter
            // being named with its item Uid as below.
            GameObject go = GameObject.Find(sortedList[i].Uid);
            if (go != null)
            {
                go.transform.SetParent(content);
            }
            else
            {
                SpecialItemQuantityControl newItemsPrefabs = Control.Clone(SpecialItemsPrefab, false);
                newItemsPrefabs.gameObject.name = sortedList[i].Uid;
                newItemsPrefabs.data = sortedList[i];
                newItemsPrefabs.SetParent(content);
            }
        }

        // Destroys whatever wasn't reclaimed, such as items beyond maxItems or items no longer
        // owned.
        Utils.DestroyChildren(tempContent , true);
    }

    void OnInventoryChange(object sender, CallbackArg e) {
        UpdateUI();
    }

}

}
