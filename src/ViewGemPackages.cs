/*
 * Shows the gem packages control. At init it becomes a popup if the current UI layer is Popup or
 * System, and a full-screen window otherwise. Shutdown removes it from the same stack.
 */
using UnityEngine;

namespace Bellanor
{
	public class ViewGemPackages : View
	{
		public GemPackagesControl gemPackagesPrefab;
		private GemPackagesControl gemPackagesControl;
		private bool _isPopup;

		protected override void OnViewInit()
		{
			gemPackagesControl = Control.Clone<GemPackagesControl>(gemPackagesPrefab);
			if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.Popup
				|| WindowManager.instance.currentLayer == WindowStacksManager.UILayer.System)
			{
				// The choice is stored so that shutdown removes the window from the stack it went
				// into.
				_isPopup = true;
				WindowManager.instance.SetPopupWindow(gemPackagesControl);				
			}
			else
			{
				WindowManager.instance.SetFullScreenWindow(gemPackagesControl);
			}
		}

		protected override void OnViewShutdown()
		{
			if (_isPopup)
			{
				WindowManager.instance.RemovePopupWindow();
			}
			else
			{
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
		}

		protected override void OnViewShow()
		{
		}

		protected override void OnViewHide()
		{
		}
	}
}
