/*
 * Floating name label that tracks one building on the city map. Assigning improvement picks the
 * label's text and material. LateUpdate moves the label to the building's name position every
 * frame. Zoom changes from the iso camera show, hide and fade the label.
 */
using UnityEngine;
using System;


namespace Bellanor
{
	public class ImprovementNameControl : Control 
	{
		public TMPro.TextMeshProUGUI improvementName;
		private ImprovementData _impData;
		public float maxZoomShow = 280;
		public float maxZoomShowAlpha = 250;
		public float maxAlpha = .7f;

		public Material cityNameMat;
		public Material mayorsPickMat;
		
		private LayoutCity _layoutCity;

		/// <summary>
		/// The townhall shows the city name in the city-name material when a name is set and
		/// follows later renames. Other improvements show their looked-up name, in the mayor's-pick
		/// material when their family matches the city's pick.
		/// </summary>
		public ImprovementData improvement
		{
			get
			{
				return _impData;
			}
			set
			{
				_impData = value;

				if(_impData != null)
				{
					if(_impData.family == "townhall"){
						Game.instance.user.City.name.onChange += OnNameChange;
						
						if(!String.IsNullOrEmpty((string)Game.instance.user.City.name)){
							improvementName.text = Game.instance.user.City.name;
							improvementName.fontSharedMaterial = cityNameMat;
						}
						else{
							improvementName.text = Game.instance.data.FindImprovementName(_impData);
						}
					}
					else{
						improvementName.text = Game.instance.data.FindImprovementName(_impData);

						if(_impData.family == Game.instance.user.City.mayorPick){
							improvementName.fontSharedMaterial = mayorsPickMat;
						}
					}

				}
			}
		}
		public GameCityObject building{get;set;}


		protected override void Start()
		{
			base.Start();

			_layoutCity = Game.instance.views.GetLayout<LayoutCity>();

			IsoCamera.currentIsoCam.onWantedZoomChange += OnWantedZoomChange ;
			OnWantedZoomChange(IsoCamera.currentIsoCam.wantedZoom);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Game.instance.gameMachine.onStateChanged -= OnStateChange;
			Game.instance.user.City.name.onChange -= OnNameChange;

			if(IsoCamera.currentIsoCam != null)
				IsoCamera.currentIsoCam.onWantedZoomChange -= OnWantedZoomChange ;
		}

		void LateUpdate()
		{

			if(_layoutCity != null && _layoutCity.CityMap != null)
			{
				// The point goes to the screen through the map's iso camera, then back to world
				// through the canvas camera, so the label sits over the building in UI space.
				Vector3 pos = building.buildingInstance.namePosition;
				Vector3 posView = _layoutCity.CityMap.isoCamera._isoCamera.WorldToScreenPoint(pos);
				Canvas canvas = WindowManager.instance.baseCanvas; 
				Camera cam = canvas.worldCamera;
				Vector3 uiPos = cam.ScreenToWorldPoint(posView);

				improvementName.transform.position = new Vector2(uiPos.x, uiPos.y);
			}



		}

		void OnStateChange(object sender, Machine.EventArgsStateChange e)
		{
			improvementName.gameObject.SetActive(Game.instance.gameMachine.InIn<StateCity>());
		}

		void OnNameChange(object sender, EventArgs e)
		{
			improvementName.text = Game.instance.user.City.GetName();
		}

		void OnWantedZoomChange(float value)
		{
			improvementName.gameObject.SetActive(value <= maxZoomShow);

			// Shown at zoom up to maxZoomShow and fading in as zoom falls toward maxZoomShowAlpha,
			// capped at maxAlpha. With the defaults, zoom 265 gives (280−265)/(280−250) = 0.5.
			// Zoom 250 or less gives 1, capped to 0.7, and Lerp clamps its factor, so zoom 280
			// gives 0.
			float alpha = Mathf.Min(maxAlpha, Mathf.Lerp(0, 1, (maxZoomShow - value) / (maxZoomShow - maxZoomShowAlpha)));
			improvementName.color = new Color(1f, 1f, 1f, alpha);
		}
		
	}
}
