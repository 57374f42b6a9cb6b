/*
 * Shows an item crafted at a high quality and offers a one-step quality upgrade paid in gems. Init
 * fills in the item display and decides whether the upgrade button is offered. OnUpgrade checks
 * the balance and then uses the embedded ConfirmGemsPurchaseControl inline. On Confirm it raises
 * the displayed quality locally and sends UpgradeLastStoredItem with the slot and the cost
 * computed in Init.
 */
namespace Bellanor
{
    public class ExceptionnalCraftPopupControl : Control
    {
        public TMPro.TextMeshPro topTitle;
        public UnityEngine.RectTransform itemContent;

        public ItemControl itemPrefab;

        public TMPro.TextMeshPro description;
        public TMPro.TextMeshPro itemName;

        public ButtonController okButton;

        public TMPro.TextMeshPro upgradeToText;
        public TMPro.TextMeshPro qualityText;

        /// <summary>
        /// Font materials indexed by quality value; index quality + 1 must exist whenever an
        /// upgrade is offered.
        /// </summary>
        public UnityEngine.Material[] qualities;
        public ButtonController upgradeButton;

        public ConfirmGemsPurchaseControl upgradeConfirm;

        public UnityEngine.ParticleSystem fx;

        private System.Action _callback;

        /// <summary>
        /// The cost computed in Init, which is sent to the server as gemsPrediction.
        /// </summary>
        private long _gemsCost;
        private long _quality;
        private long _slotIndex;

        private InventoryItem _ii;

        private ItemControl _itemControl;

        protected override void Start()
        {
            base.Start();

            okButton.onClick.AddListener(OnExit);
            upgradeButton.onClick.AddListener(OnUpgrade);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            okButton.onClick.RemoveListener(OnExit);
            upgradeButton.onClick.RemoveListener(OnUpgrade);
            Utils.Fire(_callback);
        }

        public void Init(InventoryItem ii, long quality, long slotIndex, System.Action callback = null)
        {
            _ii = ii;
            _quality = quality;
            _slotIndex = slotIndex;
            okButton.text = Game.instance.text.GetText("ok").ToUpper();

            topTitle.text = Game.instance.text.GetText("high_quality_popup").ToUpper();
            description.text = Game.instance.text.GetText("high_quality_popup_body");

            itemName.text = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + _quality)), Utils.FormatTitle(ii.itemData.name));
            // The long quality is used directly as the array index, so it has to be within the
            // qualities bounds.
            itemName.fontMaterial = qualities[quality];

            _itemControl = Control.Clone(itemPrefab, true);
            _itemControl.SetParent(itemContent);
            _itemControl.quality = System.Convert.ToInt32(quality);
            _itemControl.data = ii;

            _callback = callback;
            // An upgrade is offered only strictly between the item's minimum quality and QUALITY5.
            // For example, with a minimum of 1, quality 2 offers an upgrade to 3, while quality 1
            // or QUALITY5 hides the button.
            if (quality > ii.MinQuality && quality < InventoryItem.QUALITY5)
            {
                upgradeButton.gameObject.SetActive(true);
                _gemsCost = InventoryItem.CalculateRepairCost(ii.itemData, System.Convert.ToInt32(quality));
                upgradeToText.text =  Game.instance.data.GetText("upgrade_to");
                qualityText.text = Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + (quality + 1)));
                // The target label uses the next quality's name and material, so quality 2
                // previews as quality 3 with qualities[3].
                qualityText.fontMaterial = qualities[quality + 1];
                upgradeButton.text = Utils.FormatNumber(_gemsCost);
            }
            else
            {
                upgradeButton.gameObject.SetActive(false);
            }
        }

        private void OnExit()
        {
            Utils.Fire(_callback);
            _callback = null;
            WindowManager.instance.RemovePopupWindow();
        }

        private void OnUpgrade()
        {
            // Recomputed from the current _quality for the balance check and the analytics event,
            // while the server message uses _gemsCost from Init.
            long gemsCost = InventoryItem.CalculateRepairCost(_ii.itemData, System.Convert.ToInt32(_quality));
            if (Game.instance.user.Gems >= gemsCost)
            {
                upgradeConfirm.gameObject.SetActive(true);
                // The confirm control is reused in place: it is activated and then re-initialised
                // with a fresh callback for each upgrade attempt.
                upgradeConfirm.Init(result =>
                {
                    if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                    {
                        Analytics.LogEvent(string.Format("Gems:Purchase:UpgradeQuality:{0}", gemsCost));
                        fx.Stop();
                        fx.Play();
                        // The quality only goes up locally here; the change is sent to the server
                        // below.
                        _quality += 1;

                        itemName.text = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + _quality)), Utils.FormatTitle(_ii.itemData.name));
                        itemName.fontMaterial = qualities[_quality];

                        _itemControl.quality = System.Convert.ToInt32(_quality);

                        // Hiding the button limits the popup to a single upgrade step.
                        upgradeButton.gameObject.SetActive(false);

                        Game.instance.ServerSend("command", "UpgradeLastStoredItem",
                            "slot", _slotIndex,
                            "gemsPrediction", _gemsCost);

                    }
                });
            }
            else
            {
                // With too few gems, the missing-gems popup is shown instead of the confirm
                // dialog.
                PopupUtils.MissingGemsShow(false);
            }
        }

    }
}
