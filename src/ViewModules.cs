/*
 * Shows the module control full screen on init and handles a tapped card according to its type. A
 * module in limbo goes back into the workshop shop when there is room, or always if it is an
 * appeal module. New appeal module data is bought with gold or gems. Other modules open a detail
 * view when there is room, and shop level data opens a detail view. There is room when
 * maximumFurniture for the user's shop level is greater than the current module count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ViewModules : View
    {
        public ModuleControl modulePrefab;
        public ConfirmGemsPurchaseControl confirmPrefab;
        public RectTransform controlPanel;
        private ModuleControl moduleControl;
        protected override void OnViewInit()
        {
            moduleControl = Control.Clone(modulePrefab, false);
            moduleControl.onModuleCardSelected += OnModuleCardSelected;
            WindowManager.instance.SetFullScreenWindow(moduleControl, false, false);
        }

        protected override void OnViewShutdown()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
        }

        protected override void OnViewHide()
        {
        }

        private void OnModuleCardSelected(object iiCardData)
        {
            if (iiCardData == null)
            {
                return;
            }

            if (iiCardData is Module && (iiCardData as Module).inLimbo)
            {
                Module m = iiCardData as Module;
                ShopLevelData shopLevel = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value);
                int numModules = Game.instance.user.ModulesCount;

                // For example, maximumFurniture 10 with 10 modules refuses a limbo module unless
                // its speciality is Appeal.
                if (shopLevel.maximumFurniture > numModules || m.speciality.speciality == ModuleSpecialityData.Speciality.Appeal)
                {
                    ViewShop v = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                    v.PlaceModuleFromLimbo(m);
                    ViewClose();
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_shop_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (iiCardData is Module || iiCardData is ModuleData)
            {
                ShopLevelData shopLevel = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value);
                int numModules = Game.instance.user.ModulesCount;
                bool isAppeal;
                if (iiCardData is Module)
                {
                    isAppeal = (iiCardData as Module).Data.appealScore > 0;
                }
                else
                {
                    isAppeal = (iiCardData as ModuleData).appealScore > 0;
                }

                // md is null when the card is a Module, so an appeal Module skips the purchase
                // branch and gets the room check and detail view.
                ModuleData md = iiCardData as ModuleData;

                if (isAppeal && md != null)
                {
                    long cost = Module.GetPurchaseGemCost(md);
                    long costGold = md.costGold;
                    // Gold is used when there is a gold cost the user can pay; otherwise a
                    // positive gem cost places the module with the gem flag set. For example,
                    // costGold 500 with 300 gold and a gem cost of 20 uses gems. If neither
                    // applies, nothing happens.
                    if (costGold > 0 && Game.instance.user.Gold >= costGold)
                    {
                        // Closes this module view, found through the view manager, before the new
                        // module is placed.
                        ViewModules mv = Game.instance.views.GetView<ViewModules>();
                        if (mv != null) mv.ViewClose();
                        Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.PlaceNewModule(md, false);
                    }
                    else if (cost > 0) {
                        ViewModules mv = Game.instance.views.GetView<ViewModules>();
                        if (mv != null) mv.ViewClose();
                        Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.PlaceNewModule(md, true);
                    }
                }
                else if (shopLevel.maximumFurniture > numModules)
                {
                    ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                    viewDetail.module = iiCardData;
                    viewDetail.ViewShow();
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_shop_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (iiCardData is ShopLevelData)
            {
                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.shopLevel = iiCardData;
                viewDetail.ViewShow();
            }
        }
    }
}
