/*
 * Shows one equipment slot of a hero. The slot is either the equipped item with a status icon
 * (broken, bad, ok or star) and its power, or an empty slot, plus icons for the hero's
 * proficiencies in the item types the slot accepts. Start wires the button, the long press, server
 * responses and equipment changes, and the last two re-run UpdateUI so the display follows the
 * hero's data. A tap repairs a broken item, unequips a working one, or opens the inventory for an
 * empty slot. A long press offers an inventory route and a trade route. Equips go through
 * _command, while repair and discard use Game.instance.ServerSend and patch the local equipment at
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailHeroEquipmentControl : Control
    {
        /// <summary>
        /// Main slot button: its sprite mirrors the slot state set in UpdateUI, and its click goes
        /// to OnEquipmentTrigger.
        /// </summary>
        public ButtonController selectionButton;
        public LongPress equipmentLongPress;
        public Sprite selectionEmpty;
        public Sprite selectionOk;
        public Sprite selectionBad;
        public Sprite selectionBroken;

        public RectTransform content;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created once by UpdateUI and reused on every redraw; it is hidden unless the slot holds
        /// an item uid.
        /// </summary>
        private ItemControl itemControl;
        public Image itemStatus;
        public Sprite equipOk;
        public Sprite equipBad;
        public Sprite equipBroken;
        public Sprite equipStar;
        public Sprite noEquipment;
        public Material brokenMaterial;
        public Material unbrokenMaterial;

        public TextMeshProUGUI powerTxt;

        public RectTransform proficienciesContent;
        public DetailHeroItemTypeControl proficiencyPrefab;
        public Color profiencyAColor;
        public Color profiencyBColor;
        public Color profiencyCColor;

        public CustomConfirmationControl customConfirmationPrefab;
        public TradeConfirmation tradeConfirmationPrefab;

        /// <summary>
        /// Created in Start and shared by Equip, EquipWithTrade and Unequip; each response it
        /// raises triggers UpdateUI.
        /// </summary>
        private ServerCommand _command;
        /// <summary>
        /// Only UpdateUI sets this, and only to true; OnEquipmentTrigger reads it to choose between
        /// opening the inventory and showing the unavailable message.
        /// </summary>
        private bool _hasAnyToEquip;

        public Customer.EquipmentType type { get; set; }

        public Customer hero { get; set; }

        /// <summary>
        /// Looked up again on every access from hero and type, so hero and type must both be set
        /// before anything reads it, Start and OnDestroy included.
        /// </summary>
        private CustomerEquipment equipment
        {
            get { return hero.GetEquipment(type); }
        }

        /// <summary>
        /// Slot key string from the hero, sent as "equip" in the UnequipHero and RepairItem
        /// commands and used in the button's object name.
        /// </summary>
        private string unequip
        {
            get { return hero.GetEquipmentType(type); }
        }

        /// <summary>
        /// Subscriptions come before UpdateUI, and the equipment callback is reached through hero
        /// and type, so both must already be assigned when Start runs.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            _command = new ServerCommand();
            _command.onServerResponseEvent += OnServerResponseEvent;
            equipmentLongPress.onLongPressStart += OnHoldEquipment;
            selectionButton.onClick.AddListener(OnEquipmentTrigger);
            selectionButton.gameObject.name = "EquipButton" + unequip;
            equipment.callbackContext.onChanges += OnEquipmentChange;
            UpdateUI();
        }

        /// <summary>
        /// Undoes each subscription made in Start; _command is null-checked because it only exists
        /// once Start has run, but equipment is read unguarded, so hero must still be set here.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            equipment.callbackContext.onChanges -= OnEquipmentChange;
            if (_command != null)
            {
                _command.onServerResponseEvent -= OnServerResponseEvent;
            }
            equipmentLongPress.onLongPressStart -= OnHoldEquipment;
            selectionButton.onClick.RemoveListener(OnEquipmentTrigger);
        }

        private void OnEquipmentChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Rebuilds the whole slot from current data on each call: hides the item, clears the power
        /// text, redraws proficiency icons, then fills either the empty branch or the equipped
        /// branch.
        /// </summary>
        private void UpdateUI()
        {
            if (itemControl == null)
            {
                itemControl = Clone<ItemControl>(itemPrefab, true);
                itemControl.SetParent(content);
            }
            // Hidden first on every redraw; only the equipped branch turns it back on, so an empty
            // slot shows no stale item.
            itemControl.gameObject.SetActive(false);

            powerTxt.text = string.Empty;
            if (hero != null)
            {
                // Old proficiency icons are removed so repeated calls don't stack duplicates.
                Utils.DestroyChildren(proficienciesContent, false);
                // For each rank in Customer.PROFICIENCIES, each item type the hero holds at that
                // rank gets an icon if this slot accepts it. Ranks "A", "B" and "C" pick their
                // color; any other rank keeps the prefab color. Example: a type at rank "B" gets
                // profiencyBColor and loads the image "itemtype_" plus that type.
                foreach (var prof in Customer.PROFICIENCIES)
                {
                    foreach (var item in hero.GetWeaponsProficiencies(prof))
                    {
                        if (InventoryItem.ITEM_TYPES[this.type].Contains(item))
                        {
                            DetailHeroItemTypeControl heroItemTypeControl = Clone<DetailHeroItemTypeControl>(proficiencyPrefab, false);
                            heroItemTypeControl.SetParent(proficienciesContent);
                            switch (prof)
                            {
                                case "A":
                                    heroItemTypeControl.image.SetColor(profiencyAColor);
                                    break;
                                case "B":
                                    heroItemTypeControl.image.SetColor(profiencyBColor);
                                    break;
                                case "C":
                                    heroItemTypeControl.image.SetColor(profiencyCColor);
                                    break;
                            }
                            heroItemTypeControl.image.LoadAsync("itemtype_" + item);
                        }
                    }
                }

                // Empty slot: the button reads "equip", and a scan decides whether tapping should
                // open the inventory.
                if (string.IsNullOrEmpty(equipment.uid))
                {
                    selectionButton.text = Game.instance.text.GetText("equip");
                    selectionButton.sprite = selectionEmpty;
                    itemStatus.sprite = noEquipment;
                    IEnumerable<string> relatedTypes = InventoryItem.GetRelatedItemTypes(type);
                    // A related type counts only if the hero has a non-empty rank in it and the
                    // user owns an inventory entry of that type with Quantity above zero. Once one
                    // is found, the remaining types are skipped; the break only leaves the inner
                    // loop.
                    foreach (var otherType in relatedTypes)
                    {
                        string rank = hero.GetWeaponProficiency(otherType).rank;
                        if (!_hasAnyToEquip && !string.IsNullOrEmpty(rank))
                        {
                            foreach (var item in Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.type == otherType))
                            {
                                if (item.Quantity > 0)
                                {
                                    _hasAnyToEquip = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Equipped slot: the item is looked up by uid and drawn small with the
                    // equipment's quality.
                    this.selectionButton.text = string.Empty;
                    this.itemControl.gameObject.SetActive(true);
                    // If FindItem returns null, the adequacy checks below are skipped and the
                    // status and button sprites keep whatever they were set to earlier.
                    ItemData item = Game.instance.data.FindItem(this.equipment.uid);
                    this.itemControl.quality = ((int)(long)this.equipment.quality);
                    this.itemControl.data = Game.instance.data.FindItem(this.equipment.uid);
                    this.itemControl.fxSize = ItemControl.FxSize.Small;

                    // A broken item shows no effects and uses the broken material and sprites;
                    // adequacy is not evaluated for it.
                    if ((bool)this.equipment.broken)
                    {
                        this.itemControl.style = ItemControl.Style.NoFx;
                        this.powerTxt.fontSharedMaterial = this.brokenMaterial;
                        this.itemStatus.sprite = this.equipBroken;
                        this.selectionButton.sprite = this.selectionBroken;
                    }
                    else
                    {
                        this.itemControl.style = ItemControl.Style.Regular;
                        this.powerTxt.fontSharedMaterial = this.unbrokenMaterial;
                        if (item != null)
                        {
                            float adequacyChance = this.hero.GetItemAdequacy(item.level, item.type);
                            // An item the hero can barely use is marked Bad before the break
                            // chance is even looked at.
                            if (adequacyChance < Game.instance.data.Constants.equipmentAdequacyThreshold)
                            {
                                // adequacy: Bad
                                this.itemStatus.sprite = this.equipBad;
                                // Bad applies to both the status icon and the button, and it takes
                                // precedence over the break-chance test.
                                this.selectionButton.sprite = this.selectionBad;
                            }
                            else
                            {
                                //chance of breaking
                                if (this.hero.GetItemBreakChance(adequacyChance, (int)(long)this.equipment.quality) < Game.instance.data.Constants.zeroBreakChanceThreshold)
                                {
                                    // adequacy: Great
                                    this.itemStatus.sprite = this.equipStar;
                                }
                                else
                                {
                                    // adequacy: Ok
                                    this.itemStatus.sprite = this.equipOk;
                                }
                                // Great and Ok differ only in the status icon; both use the same
                                // Ok button sprite.
                                this.selectionButton.sprite = this.selectionOk;
                            }
                        }
                    }

                    // Power is computed from the item data and the equipment quality, shown with a
                    // leading "+", and passed to Utils.FormatNumber with ',' as its separator
                    // argument.
                    this.powerTxt.text = string.Format("+{0}", Utils.FormatNumber(InventoryItem.GetItemPower(item, (long)this.equipment.quality), ','));
                    this.selectionButton.gameObject.name = "Equip" + this.equipment.uid;
                }

                // The button is disabled while the hero is busy; this runs for both empty and
                // equipped slots, but only when hero is set.
                this.selectionButton.interactable = !this.hero.IsBusy;
            }
        }

        /// <summary>
        /// A quest-return view blocks every action. Otherwise a filled slot goes to Repair if
        /// broken or Unequip if not, and an empty slot opens the inventory only when UpdateUI found
        /// something equippable.
        /// </summary>
        private void OnEquipmentTrigger()
        {
            ViewQuest _questView = Game.instance.views.GetView<ViewQuest>();

            if (_questView != null && _questView.isQuestReturn)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("in_quest_equipment_warning"), InfoPanel.MessageType.Error);
                return;
            }

            if (!string.IsNullOrEmpty(equipment.uid))
            {
                if ((bool)equipment.broken)
                {
                    Repair();
                }
                else
                {
                    Unequip();
                }
            }
            else if (_hasAnyToEquip)
            {
                ShowViewInventory();
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_equip_unavailable"), InfoPanel.MessageType.Info);
            }
        }

        /// <summary>
        /// The choice popup appears only after the "equip_hero" tutorial flag is set and the user
        /// can enter the trade house. Its first button opens the plain inventory and the second
        /// opens it in trade mode.
        /// </summary>
        private void OnHoldEquipment()
        {
            TutorialData data = Game.instance.data.tutorials["equip_hero"];
            if (Game.instance.user.Tutorials.HasFlag(data.index) && Game.instance.user.CanGoInTradeHouse())
            {
                CustomConfirmationControl confirmationControl = Clone<CustomConfirmationControl>(customConfirmationPrefab, false);
                List<CustomConfirmationControl.ButtonInfo> buttons = new List<CustomConfirmationControl.ButtonInfo>();
                CustomConfirmationControl.ButtonInfo button = new CustomConfirmationControl.ButtonInfo();
                button.callback = delegate ()
                {
                    WindowManager.instance.RemovePopupWindow();
                    ShowViewInventory();
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
                };
                button.text = Game.instance.text.GetText("inventory_title");
                buttons.Add(button);
                CustomConfirmationControl.ButtonInfo button2 = new CustomConfirmationControl.ButtonInfo();
                button2.callback = delegate ()
                {
                    WindowManager.instance.RemovePopupWindow();
                    ShowViewInventory(true);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
                };
                button2.text = Game.instance.text.GetText("trade_title");
                buttons.Add(button2);
                confirmationControl.Init(Game.instance.text.GetText("equip_title"), buttons);
                WindowManager.instance.SetPopupWindow(confirmationControl, true);
            }

            // The press is ended explicitly right after handling, whether or not a popup was
            // opened.
            equipmentLongPress.OnPointerUp(null);
        }

        /// <summary>
        /// Opens the inventory for this hero, restricted to the slot's item types in which the hero
        /// holds rank A, B, C or D, joined with commas. Example: if the slot accepts types x and y
        /// and only x has rank "B", the restriction is "x".
        /// </summary>
        private void ShowViewInventory(bool isTrade = false)
        {
            ViewInventory viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            viewInventory.contextObject = hero;            
            viewInventory.itemRestriction = string.Join(",", InventoryItem.ITEM_TYPES[this.type].Where(x => hero.GetWeaponProficiency(x).rank == "A" || hero.GetWeaponProficiency(x).rank == "B" || hero.GetWeaponProficiency(x).rank == "C" || hero.GetWeaponProficiency(x).rank == "D").ToArray());
            if (isTrade)
            {
                viewInventory.useTrade = true;
                // Each selection handler removes its own subscription before closing the view.
                viewInventory.onTradeItemDataSelected += EquipWithTrade;
            }
            else
            {
                viewInventory.onInventoryItemProxySelected += Equip;
            }
            viewInventory.ViewShow();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
        }

        void OnServerResponseEvent()
        {
            UpdateUI();
        }

        /// <summary>
        /// Unsubscribes, closes the inventory, then sends EquipHero with the hero uid, item uid and
        /// quality; the redraw comes from OnServerResponseEvent once the server answers.
        /// </summary>
        private void Equip(InventoryItemProxy iip)
        {
            ViewInventory viewInventory = Game.instance.views.GetView<ViewInventory>();
            viewInventory.onInventoryItemProxySelected -= Equip;
            viewInventory.ViewClose();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
            _command.Send("command", "EquipHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
        }

        /// <summary>
        /// A trade pick first shows a confirmation popup. Only its action removes the popup,
        /// unsubscribes, closes the inventory and sends the same EquipHero command with the trade
        /// item's uid and quality; without that action the inventory stays open and subscribed.
        /// </summary>
        private void EquipWithTrade(TradeItemData tData)
        {
            TradeConfirmation confirmation = Clone<TradeConfirmation>(tradeConfirmationPrefab, false);
            confirmation.data = tData;
            confirmation.onAction += () =>
            {
                WindowManager.instance.RemovePopupWindow();
                ViewInventory viewInventory = Game.instance.views.GetView<ViewInventory>();
                viewInventory.onTradeItemDataSelected -= EquipWithTrade;
                viewInventory.ViewClose();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
                _command.Send("command", "EquipHero", "hero", hero.Uid, "item", tData.ItemUid, "quality", tData.Quality);
            };
            WindowManager.instance.SetPopupWindow(confirmation, true);
        }

        /// <summary>
        /// Does nothing, with no message, when the user cannot unequip; otherwise it sends
        /// UnequipHero for this slot.
        /// </summary>
        private void Unequip()
        {
            if (!Game.instance.user.CanUnequip())
            {
                return;
            }

            _command.Send("command", "UnequipHero", "hero", hero.Uid, "equip", unequip);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }

        /// <summary>
        /// Builds a two-button alert for a broken item. The name gets a quality prefix when quality
        /// is above zero: quality 2 gives the text for "item_quality_2", a space, then the item
        /// name.
        /// </summary>
        private void Repair()
        {
            AlertPopupControl.Config config = new AlertPopupControl.Config();
            config.title = Game.instance.text.GetText("broken_items_top");
            config.isFullscreen = false;
            config.ignoreBlur = true;

            ItemData item = Game.instance.data.FindItem(equipment.uid);
            string itemName = ((long)equipment.quality > 0 ? Game.instance.data.GetText("item_quality_" + equipment.quality) + " " : string.Empty);
            itemName = itemName + item.name;

            config.body = string.Format(Game.instance.text.GetText("repair_confirm"), Utils.FormatTitle(itemName));

            config.button1 = new AlertPopupControl.Button();
            config.button1.mode = AlertPopupControl.Button.Mode.Negative;
            config.button1.text = Game.instance.text.GetText("discard");
            // Discard sends UnequipHero through Game.instance.ServerSend and clears the local uid
            // immediately, without waiting for a response.
            config.button1.action = delegate ()
            {
                Game.instance.ServerSend("command", "UnequipHero", "hero", hero.Uid, "equip", unequip);
                equipment.uid.Set(string.Empty);
            };

            config.button2 = new AlertPopupControl.Button();
            config.button2.mode = AlertPopupControl.Button.Mode.Gems;
            // The cost is computed once, when the popup is built; zero shows "Free". The same
            // value is logged and sent as gemsPrediction.
            long gemsCost = InventoryItem.CalculateRepairCost(equipment.uid, (int)(long)equipment.quality);
            config.button2.gemsCost = gemsCost;
            config.button2.text = gemsCost == 0 ? Game.instance.text.GetText("Free") : Utils.FormatNumber(gemsCost, ',');

            config.name = "RepairButton";
            config.button2.action = delegate ()
            {
                Analytics.LogEvent(string.Format("Gems:Purchase:ItemRepair:{0}:{1}:{2}", equipment.uid, equipment.quality, gemsCost));
                Game.instance.ServerSend("command", "RepairItem", "hero", hero.Uid, "equip", unequip, "gemsPrediction", gemsCost);
                // The local broken flag is cleared right after sending, ahead of any server reply.
                equipment.broken.Set(false);
            };

            AlertPopupControl.Show(config);
        }
    }
}
