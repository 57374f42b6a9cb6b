/*
 * Shows the achievements screen as a full-screen window: on init it clones achievementsPrefab and
 * hands it to WindowManager, and on shutdown it removes whichever full-screen window is current.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class ViewAchievements : View
	{
		public AchievementsControl achievementsPrefab;
		private AchievementsControl achievementsControl;

		protected override void OnViewInit ()
		{
			this.achievementsControl = Control.Clone<AchievementsControl>(this.achievementsPrefab, false);
			WindowManager.instance.SetFullScreenWindow(this.achievementsControl, false);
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
