/*
 * Shows a full-screen dialog control that is created at init and removed at shutdown. A visitor
 * can be passed to it through a write-only property.
 */
using UnityEngine;

namespace Bellanor
{
	public class ViewDialog : View
	{
		public DialogControl dialogPrefab;

		public Visitor visitor
		{
			// A value set before OnViewInit creates the control is dropped.
			set
			{
				if (dialogControl != null)
				{
					dialogControl.visitor = value;				
				}
			}
		}

		public DialogControl dialogControl;
		
		protected override void OnViewInit()
		{
			base.OnViewInit();

			dialogControl = Control.Clone<DialogControl>(dialogPrefab);
            WindowManager.instance.SetFullScreenWindow(dialogControl);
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
		
	}
}
