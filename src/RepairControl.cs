using System.Collections.Generic;

namespace Bellanor
{
    public partial class RepairControl : Control
    {
        /// <summary>
        /// Ends the repair screen for the quest's party: each broken item the player picked is repaired
        /// for its gems (RepairItem), every other broken item is taken off its hero (UnequipHero). With
        /// discardAll nothing is repaired. Both are shown at once, as the hero equipment screen does.
        /// </summary>
        private void RepairAndUnequip(bool discardAll)
        {
            var toRepair = new List<InventoryItemCardControl.CardInfo>(itemsToRepair);
            foreach (string uid in quest.Party)
            {
                var hero = Game.instance.user.FindCustomerByUid(uid);
                foreach (var kvp in hero.equipments)
                {
                    var equipment = kvp.Value;
                    if (equipment == null || !equipment.broken)
                    {
                        continue;
                    }

                    string slot = hero.GetEquipmentType(kvp.Key);
                    var card = discardAll ? null : toRepair.Find(c => c.hero == hero
                        && (c.data as InventoryItemProxy).Uid == (string)equipment.uid
                        && (c.data as InventoryItemProxy).Quality == (long)equipment.quality);
                    if (card != null)
                    {
                        toRepair.Remove(card);
                        long gemsCost = (card.data as InventoryItemProxy).RepairGemCost;
                        Game.instance.ServerSend("command", "RepairItem", "hero", hero.Uid, "equip", slot, "gemsPrediction", gemsCost);
                        equipment.broken.Set(false);
                    }
                    else
                    {
                        Game.instance.ServerSend("command", "UnequipHero", "hero", hero.Uid, "equip", slot);
                        // Emptied whole, so that nothing reads a broken piece without an item (the repair cost) until the answer.
                        equipment.broken.Set(false);
                        equipment.uid.Set(string.Empty);
                    }
                }
            }
        }
    }
}
