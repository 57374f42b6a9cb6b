/*
 * Shows a detail panel for one kind of object. Callers set one of the data properties and then
 * call ViewShow. OnViewShow clones the prefab for the first non-null property in a fixed order,
 * gives it the data and this view, and hands it to the window manager as a popup or a full-screen
 * window according to isPopup. Shutdown removes that window from the same stack unless
 * hasBeenDestroyed is set.
 */
using UnityEngine;
using IFacebook;
using UnityEngine.UI;

namespace Bellanor
{
	public class ViewDetail : View
	{
		public DetailItemControl itemPrefab;
        public DetailModuleControl modulePrefab;
        public DetailBuildingControl buildingPrefab;
		public DetailHeroControl heroPrefab;
		public DetailWorkerControl workerPrefab;
		public DetailUpgradeShopControl shopPrefab;
        public DetailShopkeeperControl shopkeeperPrefab;

        /// <summary>
        /// Only one of these data properties is expected to be set. If several are, the first in
        /// OnViewShow's order wins.
        /// </summary>
        public object item { get; set; }
        public object hero { get; set; }
		public object module { get; set; }
		public object building { get; set; }
		public object worker { get; set; }
        public object shopkeeper { get; set; }
        public object shopLevel { get; set; }

        /// <summary>
        /// Passed through to the window manager with the control in SetFullscreenOrPopup.
        /// </summary>
        public bool ignoreUnselect { get; set; }
        public bool isPopup { get; set; }
		/// <summary>
		/// When true, shutdown skips removing the window.
		/// </summary>
		public bool hasBeenDestroyed { get; set; }
		public bool isMaxed { get; set; }


        protected override void OnViewInit()
        {
			base.OnViewInit();
	    }

		protected override void OnViewShutdown()
		{
			base.OnViewShutdown();

			// Removes from the popup stack or the full-screen stack so that it matches where
			// SetFullscreenOrPopup placed the control.
			if (!hasBeenDestroyed)
			{
				if (isPopup)
				{
                    WindowManager.instance.RemovePopupWindow();
				}
				else
				{
					WindowManager.instance.RemoveCurrentFullScreenWindow();
				}
			}
		}

		protected override void OnViewShow()
		{
			base.OnViewShow();
	        // The checks go in order item, module, building, hero, worker, shopkeeper, shopLevel.
	        // Only the item branch passes isPopup as the blur flag; the others use the default
	        // false.
	        if (item != null)
	        {
	            var detailItemControl = Control.Clone<DetailItemControl>(itemPrefab, false);
	            detailItemControl.data = item;
	            detailItemControl.view = this;
	            SetFullscreenOrPopup(detailItemControl, isPopup);
	        }
            else if (module != null)
            {
	            var detailModuleControl = Control.Clone<DetailModuleControl>(modulePrefab, false);
	            detailModuleControl.data = module;
	            detailModuleControl.view = this;
	            SetFullscreenOrPopup(detailModuleControl);
            }
            else if (building != null)
            {
                var detailBuildingControl = Control.Clone<DetailBuildingControl>(buildingPrefab, true);
	            detailBuildingControl.isMaxed = isMaxed;
                detailBuildingControl.data = building;
	            detailBuildingControl.view = this;
                SetFullscreenOrPopup(detailBuildingControl);
            }
			else if (hero != null)
			{
                var detailHeroControl = Control.Clone<DetailHeroControl>(heroPrefab, false);
                detailHeroControl.data = hero;
                detailHeroControl.view = this;
                SetFullscreenOrPopup(detailHeroControl);
            }
			else if(worker != null)
			{
                var detailWorkerControl = Control.Clone<DetailWorkerControl>(workerPrefab, true);
                detailWorkerControl.data = worker;
                detailWorkerControl.view = this;
                SetFullscreenOrPopup(detailWorkerControl);
			}
			else if(shopkeeper != null)
			{
				var detailShopkeeperControl = Control.Clone<DetailShopkeeperControl>(shopkeeperPrefab, false);
				// The cast gives null if the object is not a CityMember.
				detailShopkeeperControl.cMember = shopkeeper as CityMember;
				detailShopkeeperControl.view = this;
				SetFullscreenOrPopup(detailShopkeeperControl);
			}
            else if (shopLevel != null)
            {
                var detailShopControl = Control.Clone<DetailUpgradeShopControl>(shopPrefab, false);
                detailShopControl.data = shopLevel;
                detailShopControl.view = this;
                SetFullscreenOrPopup(detailShopControl);
            }
		}

	    /// <summary>
	    /// ignoreBlur and ignoreUnselect are handed on unchanged to whichever window stack isPopup
	    /// selects.
	    /// </summary>
	    private void SetFullscreenOrPopup(Control control, bool ignoreBlur = false)
	    {
	        if (isPopup)
	        {
                WindowManager.instance.SetPopupWindow(control, ignoreBlur, ignoreUnselect);
	        }
	        else
	        {
	            WindowManager.instance.SetFullScreenWindow(control, ignoreBlur, ignoreUnselect);
	        }
	    }

	    protected override void OnViewHide()
		{
			base.OnViewHide();
		}
	}
}
