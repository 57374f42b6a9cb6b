/*
 * Comparison callbacks over untyped objects for ordering heroes, inventory items, recipes and city
 * members. A negative result puts a before b. Each method casts with as, so an argument of another
 * type becomes null and throws on first member access. Most comparers chain: a primary key
 * decides, and ties fall through to the next comparer. For heroes the chain is locked, then
 * ready/busy, resting and healing, with survival score breaking ties within a group.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public static class SortingUtils
  {

    // Sorting hero powers in HeroSlots
    public static int SortCustomerByLocked(object a, object b) {
      Customer c = a as Customer;
      Customer d = b as Customer;

      if (c.isLocked && !d.isLocked) {
        return 1;
      } else if (!c.isLocked && d.isLocked) {
        return -1;
      } else {
        return SortCustomerByBusy(a,b);
      }
    }

    public static int SortCustomerByBusy(object a, object b) {
      Customer c = a as Customer;
      Customer d = b as Customer;

      // Ready heroes come first. If both are ready or both busy, higher power decides. Any other
      // mix falls through to the resting comparison.
      if (!c.IsReady && d.IsReady) {
        return 1;
      } else if (c.IsReady && !d.IsReady) {
        return -1;
      } else if ((c.IsReady && d.IsReady) || (c.IsBusy && d.IsBusy)) {
        return SortCustomerBySurvivalScore(a,b);
      } else {
        return SortCustomerByResting(a,b);
      }
    }

    public static int SortCustomerByResting(object a, object b) {
      Customer c = a as Customer;
      Customer d = b as Customer;

      // Resting heroes come before non-resting ones, and two resting heroes are ordered by power.
      // If neither is resting, the healing comparison decides.
      if (!c.IsResting && d.IsResting) {
        return 1;
      } else if (c.IsResting && !d.IsResting) {
        return -1;
      } else if (c.IsResting && d.IsResting) {
        return SortCustomerBySurvivalScore(a,b);
      } else {
        return SortCustomerByHealing(a,b);
      }
    }

    public static int SortCustomerByHealing(object a, object b) {
      Customer c = a as Customer;
      Customer d = b as Customer;

      // Healing heroes come first and two healing heroes are ordered by power. If neither is
      // healing, the result is 0 and their relative order is left to the sort.
      if (!c.IsHealing && d.IsHealing) {
        return 1;
      } else if (c.IsHealing && !d.IsHealing) {
        return -1;
      } else if (c.IsHealing && d.IsHealing) {
        return SortCustomerBySurvivalScore(a,b);
      } else {
        return 0;
      }
    }

    public static int SortCustomerBySurvivalScore(object a, object b) {
      Customer c = a as Customer;
      Customer.HeroPowerInfo x = c.GetHeroPowerInfo (c.powers);
      Customer d = b as Customer;
      Customer.HeroPowerInfo y = d.GetHeroPowerInfo (d.powers);

      // Higher power sorts first. For example, powers 120 and 80 return -1, so the 120 hero leads.
      if (x.power < y.power) {
        return 1;
      } else if (x.power > y.power) {
        return -1;
      } else {
        return 0;
      }
    }

    // Sorting by recently used
    public static int FilterByRecents(object a, object b) {
      InventoryItem itemProxyA = a as InventoryItem;
      InventoryItem itemProxyB = b as InventoryItem;
      // Operands are swapped to give descending order, so the most recent LastActivity comes
      // first.
      return itemProxyB.LastActivity.CompareTo (itemProxyA.LastActivity);
    }

    // Sorting by favorites and level
    public static int FilterByFavorites(object a, object b) {
      InventoryItem itemProxyA = a as InventoryItem;
      InventoryItem itemProxyB = b as InventoryItem;
      // Favorites come first; items with equal favorite status fall back to descending level.
      if (!itemProxyA.IsFavorite && itemProxyB.IsFavorite) {
        return 1;
      } else if (itemProxyA.IsFavorite && !itemProxyB.IsFavorite) {
        return -1;
      } else {
        return FilterByLevel (a, b);
      }
    }

    public static int FilterByLevel(object a, object b) {
      // Accepts either a proxy, which is unwrapped to its item, or a bare InventoryItem. The
      // swapped CompareTo then puts the higher level first.
      InventoryItem itemProxyA = a is InventoryItemProxy ? (a as InventoryItemProxy).InventoryItem : (a as InventoryItem);
      InventoryItem itemProxyB = b is InventoryItemProxy ? (b as InventoryItemProxy).InventoryItem : (b as InventoryItem);
      return itemProxyB.itemData.level.CompareTo (itemProxyA.itemData.level);
    }

    public static int FilterResources(object a, object b) {
      InventoryItem itemProxyA = a is InventoryItemProxy ? (a as InventoryItemProxy).InventoryItem : (a as InventoryItem);
      InventoryItem itemProxyB = b is InventoryItemProxy ? (b as InventoryItemProxy).InventoryItem : (b as InventoryItem);
      int xIndex = StaticData.RESOURCES.IndexOf (itemProxyA.Uid);
      int yIndex = StaticData.RESOURCES.IndexOf (itemProxyB.Uid);

      // The item with the larger index in StaticData.RESOURCES comes first. For example, indices 2
      // and 5 return 1 for (2, 5), placing the index-5 resource ahead.
      if (xIndex < yIndex) {
        return 1;
      } else if (xIndex > yIndex) {
        return -1;
      } else {
        return 0;
      }
    }

    public static int FilterRecipeBook(object a, object b) {

      ItemData itemDataA = a is InventoryItemProxy ? (a as InventoryItemProxy).InventoryItem.itemData : (a as ItemData);
      ItemData itemDataB = b is InventoryItemProxy ? (b as InventoryItemProxy).InventoryItem.itemData : (b as ItemData);

      // Case of fusion items
      if (itemDataA.type == "ch" && itemDataB.type == "ch") {
        int comparing = itemDataA.level.CompareTo (itemDataB.level);
        if (comparing == 0)
          comparing = itemDataA.uid.CompareTo (itemDataB.uid);
        return comparing;
      } else {
        // Any other pair sorts by ascending level. At equal level, only two proxies are further
        // ordered by quality; bare ItemData pairs tie.
        if (itemDataA.level > itemDataB.level || itemDataB.level > itemDataA.level) {
          return itemDataA.level.CompareTo(itemDataB.level);
        } else if (a is InventoryItemProxy && b is InventoryItemProxy) {
          return SortItemProxyByQuality (a, b);
        } else {
          return 0;
        }
      }
    }

    public static int FilterInventoryAll(object a, object b) {
      InventoryItemProxy itemProxyA = a as InventoryItemProxy;
      InventoryItemProxy itemProxyB = b as InventoryItemProxy;

      // Normal items come before all others and are ordered by quantity, then name.
      if ((itemProxyA.InventoryItem.IsNormalItem) && !(itemProxyB.InventoryItem.IsNormalItem)) {
        return -1;
      } else if (!(itemProxyA.InventoryItem.IsNormalItem) && (itemProxyB.InventoryItem.IsNormalItem)) {
        return 1;
      } else if (!(itemProxyA.InventoryItem.IsNormalItem) && !(itemProxyB.InventoryItem.IsNormalItem)) {

        // Among non-normal items, type "si" comes first; otherwise the higher level leads.
        if (itemProxyA.InventoryItem.itemData.type == "si" && itemProxyB.InventoryItem.itemData.type != "si") {
          return -1;
        } else if (itemProxyA.InventoryItem.itemData.type != "si" && itemProxyB.InventoryItem.itemData.type == "si") {
          return 1;
        }

        return itemProxyB.InventoryItem.itemData.level.CompareTo(itemProxyA.InventoryItem.itemData.level);
      } else {
        return SortItemProxyByQuantity (a, b);
      }
    }

    public static int SortItemProxyByQuantity(object a, object b) {
      InventoryItemProxy itemProxyA = a as InventoryItemProxy;
      InventoryItemProxy itemProxyB = b as InventoryItemProxy;

      // The larger quantity comes first; equal quantities fall back to ascending Uid.
      if (itemProxyA.Quantity > itemProxyB.Quantity || itemProxyB.Quantity > itemProxyA.Quantity) {
        return itemProxyB.Quantity.CompareTo (itemProxyA.Quantity);
      } else {
        return SortItemProxyByName (a, b);
      }
    }

    public static int SortItemByLastCraft(object a, object b)
    {
      InventoryItem itemProxyA = a as InventoryItem;
      InventoryItem itemProxyB = b as InventoryItem;

      // The larger LastCraft value comes first; equal values tie.
      if (itemProxyA.LastCraft < itemProxyB.LastCraft) {
        return 1;
      } else if (itemProxyA.LastCraft > itemProxyB.LastCraft) {
        return -1;
      }
      return 0;
    }

    public static int SortItemProxyByName(object a, object b) {
      InventoryItemProxy itemProxyA = a as InventoryItemProxy;
      InventoryItemProxy itemProxyB = b as InventoryItemProxy;
      return itemProxyA.Uid.CompareTo (itemProxyB.Uid);
    }

    public static int SortItemProxyByQuality(object a, object b) {
      InventoryItemProxy itemProxyA = a as InventoryItemProxy;
      InventoryItemProxy itemProxyB = b as InventoryItemProxy;

      // Sorts by ascending quality, and breaks ties by Uid through SortItemProxyByName.
      var quality = itemProxyA.Quality.CompareTo (itemProxyB.Quality);

      if (quality == 0) {
        // By name
        return SortItemProxyByName (a, b);
      } else {
        // By quality
        return quality;
      }

    }
    //## Cities
    public static int SortByCityMemberLevel(object a, object b) {
      CityMember cityMemberA = a as CityMember;
      CityMember cityMemberB = b as CityMember;

      // Higher-level members come first; equal levels are ordered by gold invested.
      if (cityMemberA.currentLevel < cityMemberB.currentLevel) {
        return 1;
      } else if (cityMemberA.currentLevel > cityMemberB.currentLevel) {
        return -1;
      } else {
        return SortByInvestment(cityMemberA, cityMemberB);
      }
    }
    public static int SortByInvestment(CityMember a, CityMember b) {
      // Operands are swapped so the member who invested more gold comes first.
      return b.currentAchievementStats.gold.value.CompareTo(a.currentAchievementStats.gold.value);
    }
  }

}
