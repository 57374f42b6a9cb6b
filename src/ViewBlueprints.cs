/*
 * Shows blueprints as a full-screen window: on init it clones blueprintsPrefab into WindowManager,
 * and on shutdown it removes the current full-screen window.
 */
namespace Bellanor
{
	public class ViewBlueprints : View
	{
		public BlueprintsControl blueprintsPrefab;
		private BlueprintsControl blueprintsControl;
		
		protected override void OnViewInit ()
		{
			this.blueprintsControl = Control.Clone<BlueprintsControl>(this.blueprintsPrefab, false);
			WindowManager.instance.SetFullScreenWindow(this.blueprintsControl, false);
		}
		
		protected override void OnViewShutdown ()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();	
		}
		
		protected override void OnViewShow ()
		{
			
		}
		
		protected override void OnViewHide ()
		{
			
		}
	}
}
