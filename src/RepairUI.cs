/*
 * Runs the repair screen shown after a quest. RepairControl builds a half-screen card list with a
 * banner and a RepairCardsControl. That control lists every broken equipped item of each party
 * member of the quest. Selecting a card adds it to or removes it from the repair list and sets
 * whether the repair button is enabled. Repair confirms through a gems popup priced at the summed
 * RepairGemCost, then calls RepairAndUnequip(false) and closes ViewRepair. The exit buttons
 * confirm a discard, then call RepairAndUnequip(true) and close it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;

namespace Bellanor
{
    public class RepairBannerControl : Control
    {
        public TextMeshProUGUI topText;

        protected override void Start()
        {
            base.Start();
            topText.text = Game.instance.text.GetText("repair");
        }
    }

    public class RepairCardsControl : Control
    {
        public ListView listView;

        /// <summary>
        /// Must be set before Start, because RefreshItems reads quest.Party there.
        /// </summary>
        public Quest quest { get; set; }
        public Action<object> onCardSelected;

        protected override void Start()
        {
            base.Start();

            listView.onObjectSelected += OnSelectedObjectChange;
            RefreshItems();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            listView.onObjectSelected -= OnSelectedObjectChange;
        }

        public void RefreshItems()
        {
            // Clears the list first, so calling this again does not duplicate cards.
            listView.DeleteAll();

            foreach (string uid in quest.Party)
            {
                var cst = Game.instance.user.FindCustomerByUid(uid);
                foreach (var kvp in cst.equipments)
                {
                    // Skips empty equipment slots and unbroken items.
                    if(kvp.Value != null && kvp.Value.broken)
                    {
                        // find for the repair cost
                        var proxy = Game.instance.user.FindInventoryItemProxyByUid((string)kvp.Value.uid, (long)kvp.Value.quality);

                        // When the inventory has no proxy for this uid and quality, a placeholder
                        // item is added with its price taken from the item data and empty modified
                        // resources. The lookup is then repeated.
                        if (proxy == null)
                        {
                            InventoryItem item = new InventoryItem();
                            item.UpdateFrom(new Dictionary<string, object>());
                            ItemData data = Game.instance.data.FindItem((string)kvp.Value.uid);
                            item.Price.Set(data.price);
                            item.Uid = (string) kvp.Value.uid;
                            item.ModifiedResources.value = new Dictionary<string, object>();
                            Game.instance.user.Inventory.Add(item);

                            // this is a hack to fetch the proxy
                            proxy = Game.instance.user.FindInventoryItemProxyByUid((string)kvp.Value.uid, (long)kvp.Value.quality);
                        }

                        // Each card carries repair mode, the item proxy and the customer who owns
                        // it.
                        listView.AddItem(new InventoryItemCardControl.CardInfo(
                            InventoryControl.Mode.Repair,
                            proxy,
                            cst,
                            null));
                    }
                }
            }
        }

        private void OnSelectedObjectChange()
        {
            // Forwards the list's current selection to onCardSelected.
            Utils.Fire(onCardSelected, listView.SelectedObject);
        }
    }

    public partial class RepairControl : Control
    {
        public Quest quest { get; set; }

        public CardsListHalfControl cardsListPrefab;
        private CardsListHalfControl cardsList;

        public RepairCardsControl cardsPrefab;
        private RepairCardsControl cardsControl;

        public RepairBannerControl bannerPrefab;
        private RepairBannerControl bannerControl;

        /// <summary>
        /// Cards currently chosen for repair, in selection order.
        /// </summary>
        private List<InventoryItemCardControl.CardInfo> itemsToRepair = new List<InventoryItemCardControl.CardInfo>();
        
        protected override void Start()
        {
            base.Start();

            cardsList = Clone(cardsListPrefab);
            cardsList.SetParent(this);

            cardsList.backgroundExitButton.onClick.AddListener(Discard);
            cardsList.exitButton.onClick.AddListener(Discard);

            cardsList.contextButton.gameObject.SetActive(true);
            cardsList.contextButton.onClick.AddListener(Repair);
            cardsList.contextButton.text = Game.instance.text.GetText("repair");
            // Starts disabled and is enabled by OnCardSelected once at least one card is chosen.
            cardsList.contextButton.interactable = false;

            cardsControl = Clone(cardsPrefab);
            cardsControl.SetParent(cardsList.cardsPanel);
            // Assigned right after cloning so the cards control has its quest when its Start runs.
            cardsControl.quest = quest;

            bannerControl = Clone(bannerPrefab);
            bannerControl.SetParent(cardsList);

            // Increments a HUD counter that OnDestroy decrements, keeping the two balanced.
            Game.instance.playerHud.shortMenu++;

            cardsControl.onCardSelected += OnCardSelected;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            cardsList.backgroundExitButton.onClick.RemoveListener(Discard);
            cardsList.exitButton.onClick.RemoveListener(Discard);

            cardsList.contextButton.onClick.RemoveListener(Repair);

            cardsControl.onCardSelected -= OnCardSelected;

            Game.instance.playerHud.shortMenu--;
        }

        private void OnCardSelected(object data)
        {
            // add to repair list
            InventoryItemCardControl.CardInfo cardInfo = data as InventoryItemCardControl.CardInfo;
            // The card's repair flag reflects its toggled state. Removing a card that is not in
            // the list leaves the list unchanged.
            if (cardInfo.repair)
            {
                itemsToRepair.Add(cardInfo);
            }
            else
            {
                itemsToRepair.Remove(cardInfo);
            }

            cardsList.contextButton.interactable = itemsToRepair.Count > 0;
        }

        private void Repair()
        {
            // With nothing selected, Repair falls back to the discard confirmation.
            if (itemsToRepair.Count > 0)
            {
                AlertPopupControl.Config cfg = new AlertPopupControl.Config();
                cfg.isFullscreen = false;
                cfg.ignoreBlur = true;
                cfg.title = Game.instance.text.GetText("repair");
                cfg.body = Game.instance.text.GetText("repair_selected");
                cfg.topImage = "icon_crafting";

                cfg.button1 = new AlertPopupControl.Button();
                cfg.button1.mode = AlertPopupControl.Button.Mode.Negative;
                cfg.button1.text = Game.instance.text.GetText("cancel");

                cfg.button2 = new AlertPopupControl.Button();
                cfg.button2.mode = AlertPopupControl.Button.Mode.Gems;
                // calculate repair cost
                long repairCost = 0;
                // Sums the gem cost of every selected item. For example, items costing 3 and 5 put
                // 8 on the gems button.
                foreach (var cardInfo in itemsToRepair)
                {
                    repairCost += (cardInfo.data as InventoryItemProxy).RepairGemCost;
                }
                cfg.button2.gemsCost = repairCost;
                cfg.button2.text = repairCost.FormatNumber();
                cfg.button2.action = () =>
                {
                    RepairAndUnequip(false);
                    Exit();
                };

                AlertPopupControl.Show(cfg);
            }
            else
            {
                Discard();
            }
        }

        private void Discard()
        {
            PopupUtils.ConfirmPopupShow(
                Game.instance.text.GetText("discard"),
                Game.instance.text.GetText("repair_none"),
                Game.instance.text.GetText("confirm"),
                Game.instance.text.GetText("cancel"),
                () =>
                {
                    // Passes true in the discard path and false in the paid path, and both paths
                    // then close the view.
                    RepairAndUnequip(true);
                    Exit();
                },
                null,
                false,
                true,
                false,
                "icon_crafting"
            );
        }

        private void Exit()
        {
            // Closes the view only if a ViewRepair is currently open.
            View view = Game.instance.views.GetView<ViewRepair>();
            if (view != null)
            {
                view.ViewClose();
            }
        }
    }
}
