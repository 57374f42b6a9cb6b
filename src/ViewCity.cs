/*
 * Hosts the city HUD: on init it clones cityPrefab under cityPanel, on shutdown it destroys that
 * clone, and a clicked improvement opens a detail popup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ViewCity : View
	{
		public Image improvementCityFocus;

		public CityHudControl cityPrefab;
		private CityHudControl cityControl;
		public RectTransform cityPanel;

		protected override void OnViewInit()
		{	
			this.cityControl = Control.Clone<CityHudControl>(this.cityPrefab, false);
			this.cityControl.SetParent(this.cityPanel);

		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(this.cityControl);

		}

		protected override void OnViewShow()
		{
			
		}

		protected override void OnViewHide()
		{

		}

		/// <summary>
		/// Creates a new ViewDetail on every click, assigns isMaxed and building to it, and only
		/// then calls ViewShow.
		/// </summary>
		public void OnImprovementControlClick(ImprovementData improvementData, bool isMaxed = false)
		{
			var viewDetailPopup = Game.instance.views.ViewCreate<ViewDetail>();
			viewDetailPopup.isMaxed = isMaxed;
			viewDetailPopup.building = improvementData;
			viewDetailPopup.ViewShow();
		}

		public void CloseCityImprovementPopup()
		{

		}
	}
}
