/*
 * A window listing what crafting inventoryItem in slot requires, with a toggle between normal and
 * auto crafting. Start expects inventoryItem and slot to be set already. It fills the fixed texts,
 * subscribes to slot changes, the inventory count and every resource's stored amount, and decides
 * whether auto is offered. UpdateUI checks the toggle against disciplines and auto requirements,
 * rebuilds one MissingComponentControl per requirement and refreshes the craft button. Inventory,
 * stored-amount and row trade changes only refresh the craft button through UpdateCraft. Crafting
 * hands off to the inventory view, and OnUnlock buys permanent auto for the slot.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
    public class MissingComponentsControl : Control
    {

        public TextMeshProUGUI topTitle;
        public TextMeshProUGUI topWindowName;
        public TextMeshProUGUI itemLevel;
        public Material[] qualitiesNameMaterials;
        public TextMeshProUGUI autoCraftTitle;
        public RectTransform autoButtonGemPanel;
        public TextMeshProUGUI autoButtonGemText;
        public ButtonToggleController autoButton;
        public TextMeshProUGUI unlockAutoCraftTitle;
        public ButtonController unlockButton;
        public TextMeshProUGUI craftingTime;
        public ButtonController craftButton;
        public ConfirmGemsPurchaseControl craftConfirm;
        public RectTransform itemContent;
        public MissingComponentControl itemPrefab;
        public ButtonController exitButton;
        /// <summary>
        /// Lets the first UpdateUI skip the missing-requirement warning when the slot is already
        /// auto.
        /// </summary>
        bool _isFirstUpdate = true;

        /// <summary>
        /// Every row created, kept so OnDestroy can detach UpdateCraft from each one.
        /// </summary>
        List<MissingComponentControl> missingComponentControls = new List<MissingComponentControl>();

        public InventoryItem inventoryItem
        {
            get;
            set;
        }

        public Slot slot
        {
            get;
            set;
        }

        protected override void Start()
        {
            base.Start();

            topWindowName.text = Game.instance.text.GetText("missing_components", true);
            topTitle.text = Utils.FormatTitle(inventoryItem.itemData.name);
            // The item's MinQuality indexes the title materials, so the array needs an entry for
            // each quality.
            topTitle.fontSharedMaterial = qualitiesNameMaterials[System.Convert.ToInt32((long)inventoryItem.MinQuality)];
            itemLevel.text = inventoryItem.itemData.level.ToString();
            autoButton.onToggled += OnAuto;
            unlockButton.onClick.AddListener(OnUnlock);
            craftButton.onClick.AddListener(OnCraft);
            exitButton.onClick.AddListener(OnExit);

            craftButton.text = Game.instance.text.GetText("call_to_action_craft", true);
            unlockAutoCraftTitle.text = Game.instance.text.GetText("auto_craft_unlock", true);
            autoCraftTitle.text = Game.instance.text.GetText("auto_craft", true);
            unlockButton.text = Utils.FormatNumber(Game.instance.user.GetNextAutoSlotPrice(), ',');
            autoButtonGemText.text = Utils.FormatNumber(Game.instance.data.Constants.autoCraftPriceOnce, ',');

            slot.callbackContext.onChanges += OnSlotChange;
            Game.instance.user.InventoryCount.onChange += OnInventoryChange;
            foreach (Resource r in Game.instance.user.Resources)
            {
                r.Stored.onChange += OnStoredChange;
            }

            // Auto is offered only when item1 or item2 names an item whose type is not "si". The
            // unlock button also requires that the slot is not auto yet.
            bool autoIsValid = false;
            if (!string.IsNullOrEmpty(inventoryItem.itemData.item1))
            {
                ItemData it = Game.instance.data.FindItem(inventoryItem.itemData.item1);
                if (it.type != "si")
                {
                    autoIsValid = true;
                }
            }
            if (!string.IsNullOrEmpty(inventoryItem.itemData.item2))
            {
                ItemData it = Game.instance.data.FindItem(inventoryItem.itemData.item2);
                if (it.type != "si")
                {
                    autoIsValid = true;
                }
            }
            autoButton.gameObject.SetActive(autoIsValid);
            unlockButton.gameObject.SetActive(autoIsValid && !slot.Auto);
            // The toggle opens in the slot's permanent auto state.
            autoButton.isToggled = slot.Auto;

            UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            autoButton.onToggled -= OnAuto;
            unlockButton.onClick.RemoveListener(OnUnlock);
            craftButton.onClick.RemoveListener(OnCraft);
            exitButton.onClick.RemoveListener(OnExit);
            slot.callbackContext.onChanges -= OnSlotChange;
            Game.instance.user.InventoryCount.onChange -= OnInventoryChange;
            foreach (Resource r in Game.instance.user.Resources)
            {
                r.Stored.onChange -= OnStoredChange;
            }

            foreach (MissingComponentControl mc in missingComponentControls)
            {
                mc.inventoryHasChanged -= UpdateCraft;
            }
        }

        void OnAuto()
        {
            UpdateUI();
        }

        void OnInventoryChange(object sender, CallbackArg e)
        {
            UpdateCraft();
        }

        void OnStoredChange(object sender, CallbackArg e)
        {
            UpdateCraft();
        }

        void OnSlotChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        void UpdateUI()
        {
            if (inventoryItem != null && slot != null)
            {
                // When toggled on, the toggle falls back to normal unless the disciplines and the
                // auto requirements are met. A missing discipline warns with the first name in the
                // list.
                if (autoButton.isToggled == true)
                {
                    if (!inventoryItem.HaveDisciplines(Game.instance.user.CurrentDisciplines, true))
                    {
                        List<string> missingDisc = inventoryItem.MissingAutoDisciplines;
                        if (missingDisc.Count > 0)
                        {
                            Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_auto_craft_missing_disciplines", true), Game.instance.text.GetText(missingDisc[0], true)), InfoPanel.MessageType.Error);

                        }
                        autoButton.isToggled = false;
                    }
                    else if (!inventoryItem.HaveRequirements(1, true, true))
                    {
                        InventoryItem.MissingItemRequirement miss = inventoryItem.MissingAutoItemRequirement();
                        if (miss != null)
                        {
                            // The warning is shown except on the first update of a slot that is
                            // already auto. Opening such a slot stays quiet, while later toggles
                            // still warn.
                            if (!slot.Auto || !_isFirstUpdate)
                            {
                                // A quality prefix appears only above 0; for example, quality 2
                                // reads the item_quality_2 text.
                                string mQuality = miss.quality > 0 ? Game.instance.text.GetText("item_quality_" + miss.quality, true) : string.Empty;
                                string mTitle = string.Format("{0} {1}", mQuality, miss.iData.name);
                                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_auto_craft_missing_craft", true), mTitle), InfoPanel.MessageType.Error);
                            }
                        }
                        autoButton.isToggled = false;
                    }
                }

                // Toggled on for a non-auto slot means a one-time gem charge, so the label gives
                // way to the gem price panel.
                if (autoButton.isToggled == true && !slot.Auto)
                {
                    autoButton.text = string.Empty;
                    autoButtonGemPanel.gameObject.SetActive(true);
                }
                else
                {
                    autoButton.text = Game.instance.text.GetText("auto_craft_activate", true);
                    autoButtonGemPanel.gameObject.SetActive(false);
                }

                // The value is in milliseconds, and auto mode uses craftingTimeAuto; for example,
                // 90000 becomes a 90-second TimeSpan for FormatTimeSpan.
                var timeInMs = (autoButton.isToggled) ? inventoryItem.craftingTimeAuto : inventoryItem.craftingTime;
                TimeSpan t = TimeSpan.FromMilliseconds(timeInMs);
                craftingTime.text = Utils.FormatTimeSpan(t);

                // Clears and rebuilds the rows for the current mode from BuildRequirements for one
                // craft. Each requirement becomes a resource row or an item row.
                Utils.DestroyChildren(itemContent);
                AddItemsToList(inventoryItem, autoButton.isToggled);
                UpdateCraft();
                _isFirstUpdate = false;
            }
        }

        void UpdateCraft()
        {
            // Checks the requirements for one craft, using the auto variant when the toggle is on.
            craftButton.interactable = autoButton.isToggled ? inventoryItem.HaveRequirements(1, true, false) : inventoryItem.HaveRequirements(1, false, false);
        }

        void AddItemsToList(InventoryItem ii, bool auto)
        {
            foreach (InventoryItem.Requirement rr in ii.BuildRequirements(1, auto).Values)
            {
                if (rr.type == InventoryItem.Requirement.Type.Resource)
                {
                    AddResourceToList(new KeyValuePair<string, long>(rr.uid, rr.quantity));
                }
                else
                {
                    AddItemToList(rr.uid, rr.quality, rr.quantity);
                }
            }
        }

        void AddResourceToList(KeyValuePair<string, long> resource)
        {
            var info = new MissingComponentControl.ComponentInfo();
            // Uses the user's own resource object, so the row reads the live stored amount.
            info.resource = Game.instance.user.FindResourceByUid(resource.Key);
            info.quantity = resource.Value;
            var mcControl = Clone<MissingComponentControl>(itemPrefab);
            missingComponentControls.Add(mcControl);
            mcControl.data = info;
            mcControl.SetParent(itemContent);
            mcControl.inventoryHasChanged += UpdateCraft;
        }

        void AddItemToList(string uid, long quality, long quantity)
        {
            var info = new MissingComponentControl.ComponentInfo();
            info.iData = Game.instance.data.FindItem(uid);
            info.quality = quality;
            info.quantity = quantity;
            var mcControl = Clone<MissingComponentControl>(itemPrefab);
            missingComponentControls.Add(mcControl);
            mcControl.data = info;
            mcControl.SetParent(itemContent);
            mcControl.inventoryHasChanged += UpdateCraft;
        }

        /// <summary>
        /// Asks for confirmation first; the gem check runs only on confirm. GetNextAutoSlotPrice
        /// supplies the check, the log entry and the server's gemsPrediction. The unlock button
        /// hides once the command is sent.
        /// </summary>
        void OnUnlock()
        {
            PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("single_precraft_confirmation_title", true),
                                      Game.instance.text.GetText("single_precraft_warning", true),
                                      Game.instance.text.GetText("confirm", true), string.Empty,
                                      delegate()
                                      {
                                          if ((long)Game.instance.user.Gems >= Game.instance.user.GetNextAutoSlotPrice())
                                          {
                                              Analytics.LogEvent(string.Format("{0}:{1}:{2}:{3}", "Gems", "Purchase",
                                                  "PrefcraftPermanent", Game.instance.user.GetNextAutoSlotPrice()));
                                              Game.instance.ServerSend("command", "UnlockSlotAutoCraft", "slot", (long)slot.Index,
                                                                       "gemsPrediction", Game.instance.user.GetNextAutoSlotPrice());
                                              unlockButton.gameObject.SetActive(false);
                                          }
                                          else
                                          {
                                              PopupUtils.MissingGemsShow(false);
                                          }
                                      });
        }

        void OnCraft()
        {
            // Gems are due only when auto is toggled on a slot without permanent auto. The balance
            // is checked against autoCraftPriceOnce before the confirm dialog, and a shortfall
            // shows the missing-gems popup.
            bool useGems = (!slot.Auto && autoButton.isToggled == true);
            if (!useGems || (useGems && (long)Game.instance.user.Gems >= Game.instance.data.Constants.autoCraftPriceOnce))
            {
                if (useGems)
                {
                    craftConfirm.gameObject.SetActive(true);
                    craftConfirm.Init(delegate(ConfirmGemsPurchaseControl.DialogResult result)
                    {
                        if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                        {
                            StartCrafting(useGems);
                            craftConfirm.gameObject.SetActive(false);
                        }
                    });
                }
                else
                {
                    StartCrafting(useGems);
                }
            }
            else
            {
                PopupUtils.MissingGemsShow(false);
            }
        }

        /// <summary>
        /// Logs the one-time gem purchase, closes this window and hands the craft to the inventory
        /// view.
        /// </summary>
        void StartCrafting(bool useGems)
        {
            if (useGems)
            {
                Analytics.LogEvent(string.Format("{0}:{1}:{2}:{3}", "Gems", "Purchase",
                    "Prefcraft", Game.instance.data.Constants.autoCraftPriceOnce));
            }
            ViewInventory vInventory = Game.instance.views.GetView<ViewInventory>();

            if (vInventory != null)
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();

                // The second argument is true only when the one-time auto price is paid; the third
                // says whether this is an auto craft.
                vInventory.CraftItem(inventoryItem, autoButton.isToggled == true && !slot.Auto, autoButton.isToggled);
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
