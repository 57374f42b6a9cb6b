/*
 * Shows the loading screen's splash image, swapping in a randomly chosen sprite once its
 * asynchronous load finishes and unloading that sprite on shutdown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class ControlLogin : Control
	{
		public Slider statusSlider = null;
		public TextMeshProUGUI statusText = null;
		public TextMeshProUGUI versionText = null;

		public Image splashImage;
		private ResourceRequest splashRequest = null;
		private Sprite _initialSprite;

		public int spashCount = 4;

		protected override void Awake()
		{
			base.Awake();

			_initialSprite = this.splashImage.sprite;
			// Integer Random.Range excludes its upper bound, so with spashCount 4 this loads
			// Splash1 to Splash3.
			this.splashRequest = Resources.LoadAsync<Sprite>("Textures/Splash" + UnityEngine.Random.Range(1,spashCount));
		}

		protected override void Shutdown ()
		{
			base.Shutdown();

			if(splashImage.sprite != _initialSprite)
			{
				Sprite loadedSprite = this.splashImage.sprite;
				this.splashImage.sprite = null;
				// The reference is cleared first so the image no longer uses the asset being
				// unloaded.
				Resources.UnloadAsset(loadedSprite);
			}
		}

		public void Update()
		{
			// A changed sprite means the load was already applied, so polling stops.
			if(this.splashImage.sprite != _initialSprite)
				return;

			if (this.splashRequest != null && this.splashRequest.isDone)
			{
				this.splashImage.sprite = this.splashRequest.asset as Sprite;
				this.splashRequest = null;
			}
		}
	}
}
