/*
 * Banner above the furniture list with a title, a capacity line reading "owned/maximum" and an add
 * button. The capacity turns red when full, and the button opens a detail view for the next shop
 * level. Start hooks shop-level changes and filter refreshes, and OnDestroy unhooks them.
 * moduleControl must be assigned before Start because both methods dereference it.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;
using TMPro;
using UnityEngine.SceneManagement;

namespace Bellanor {
	public class ModuleBannerControl : Control {

		public TextMeshProUGUI topText;
		public TextMeshProUGUI descText1;
        public TextMeshProControl descText2;

		public ButtonController addModuleButton;

		public ModuleControl moduleControl { get; set; }

		protected override void Start()
		{
			base.Start();

			topText.text = Utils.FormatTitle(Game.instance.text.GetText("furnitures", true));
			descText1.text = string.Format("{0}:", Game.instance.text.GetText("capacity", true));

			// Text is filled before the listeners are attached, so the banner is correct even if
			// no change event ever fires.
			UpdateText();

			Game.instance.user.ShopLevel.onChange += OnShopLevelChange;
			moduleControl.moduleFilters.RefreshCallback += UpdateBottomPanel;
			addModuleButton.onClick.AddListener(OnClick);
			UpdateBottomPanel();
		}

		

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.user.ShopLevel.onChange -= OnShopLevelChange;
			moduleControl.moduleFilters.RefreshCallback -= UpdateBottomPanel;
			addModuleButton.onClick.RemoveListener(OnClick);
		}

		void OnShopLevelChange(object sender, CallbackArg e)
		{
			UpdateText();
		}

		void UpdateBottomPanel()
		{
			// The button's parent panel is hidden while one of these four filters is active and
			// shown for any other filter.
			if (moduleControl.moduleFilters.currentFilter == "floor"
					|| moduleControl.moduleFilters.currentFilter == "object"
					|| moduleControl.moduleFilters.currentFilter == "wall"
					|| moduleControl.moduleFilters.currentFilter == "exterior")
			{
				addModuleButton.transform.parent.gameObject.SetActive(false);
			}
			else
			{
				addModuleButton.transform.parent.gameObject.SetActive(true);
			}
		}

		void UpdateText()
		{
            // The button is hidden when no next shop level exists, an upgrade isn't allowed, or a
            // module must be bought first. Nothing here shows it again.
            if (Game.instance.user.ShopLevel.value + 1 >= Game.instance.data.shopLevels.Count || (!Game.instance.user.CanUpgradeShop() || Game.instance.user.ForcedModuleToBuy != null))
            {
                addModuleButton.gameObject.SetActive(false);
            }

            var l = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value);
            var q = Game.instance.user.ModulesCount;

			descText2.text = string.Format("{0}/{1}", q, l.maximumFurniture);
			// The count turns red once it reaches the maximum, e.g. "12/12".
			descText2.SetMaterial(q >= l.maximumFurniture ? "red" : "normal");
		}

		void OnClick()
		{
			var viewDetail = Game.instance.views.ViewCreate<ViewDetail>();

            // The detail view is given the data of the level after the current one.
            viewDetail.shopLevel = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value + 1);
            viewDetail.ViewShow();
		}
	}

}
