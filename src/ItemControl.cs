/*
 * Renders an item icon with an optional recipe badge, a drop shadow, a quality glow and a quality
 * particle effect. It accepts a catalog item, an inventory item, a proxy, a trade item or a trade.
 * imageName and imageQuality read the uid and quality from whichever kind is set. OnUpdateUI then
 * runs the image, shadow, glow and effect steps in order. Setters act only on a real change and
 * redraw just the affected parts once data exists. Shutdown resets every option and clears data so
 * a reused instance starts from defaults.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;



namespace Bellanor {
	public class ItemControl : ObjectControl {

		public enum Size { Regular, Icon }
		public enum Mode { Regular, Recipe }
		public enum Style { Regular, Desaturate, NoGlow, NoFx, NoGlowNoFx }
		public enum FxSize { Tiny, Small, Regular, Big }


		public SpriteRendererLoader itemSpriteImage;
		public SpriteRendererLoader shadowSpriteImage;
		public RectTransform qualityFxContent;
        public SpriteRendererLoader recipeImage;
		public UIGlow glow;

		/// <summary>
		/// One prefab per quality from 1 to 5, read by GetFx at quality - 1; quality 0 has no
		/// effect.
		/// </summary>
		public GameObject[] qualitiesFxTiny = new GameObject[5];
        public GameObject[] qualitiesFxSmall = new GameObject[5];
        public GameObject[] qualitiesFxRegular = new GameObject[5];
		public GameObject[] qualitiesFxBig = new GameObject[5];
		/// <summary>
		/// Indexed directly by quality in UpdateGlow, so it is sized by QUALITYCOUNT.
		/// </summary>
		public Color[] qualitiesColor = new Color[InventoryItem.QUALITYCOUNT];

		Mode _mode = Mode.Regular;
		Size _size = Size.Regular;
		Style _style = Style.Regular;
		FxSize _fxSize = FxSize.Regular;
        UIGlow.SamplingType _glowSamplingType = UIGlow.SamplingType.Cross;
        int _quality = 0;

		/// <summary>
		/// Mode and size change which sprites load and how they scale, so they trigger a full
		/// UpdateUI. Style and quality only refresh the glow and effect.
		/// </summary>
		public Mode mode { get { return _mode; } set { if(_mode != value) { _mode = value; if(data != null) UpdateUI(); } } }
		public Size size { get { return _size; } set { if(_size != value) { _size = value; if(data != null) UpdateUI(); } } }
		public Style style { get { return _style; } set { if(_style != value) { _style = value; if(data != null){ UpdateGlow(); UpdateFX(); } } } }
		public FxSize fxSize { get { return _fxSize; } set { if(_fxSize != value) { _fxSize = value; if(data != null) UpdateFX(); } } }
        public UIGlow.SamplingType glowSamplingType { get { return _glowSamplingType; } set { if (_glowSamplingType != value) { _glowSamplingType = value; if (data != null) UpdateGlow(); } } }
        public int quality { get{ return _quality;} set{ if(_quality != value){ _quality = value; if(data != null){ UpdateGlow(); UpdateFX(); } } } }

		/// <summary>
		/// Based on the shorter rect side: a 128 by 100 rect gives 100 * 0.390625 = 39.0625, or
		/// 23.4375 in Recipe mode.
		/// </summary>
		float scaleFactor { get { return minRectSize * 0.390625f * (mode == Mode.Regular ? 1.0f : 0.6f); } }
		/// <summary>
		/// The recipe badge is 0.48 of the shorter side at Regular size and 1.4 of it at Icon size.
		/// </summary>
		float scaleFactorRecipe { get { return minRectSize * (size == Size.Regular ? 0.48f : 1.4f); } }
		float minRectSize { get { return Mathf.Min(rectTransform.rect.width, rectTransform.rect.height); } }
		/// <summary>
		/// With a scaleFactor of 39.0625, the shadow sits about 2.08 units right and down.
		/// </summary>
		float shadowOffset { get { return scaleFactor * 0.0533f; } }

		string imageName
		{ 
			get 
			{
				// Each data kind exposes its uid under a different member; any other data returns
				// null, and the image and shadow are then hidden.
				if(data is ItemData) return (data as ItemData).uid;
				else if(data is InventoryItem) return (data as InventoryItem).Uid;
				else if(data is InventoryItemProxy) return (data as InventoryItemProxy).Uid;
				else if(data is TradeItemData) return (data as TradeItemData).ItemUid;
				else if(data is TradeData) return (data as TradeData).Uid;
				else return null;
			}
		}

		int imageQuality
		{
			get 
			{
				// Proxies and trades carry their own quality. Catalog and inventory items fall
				// back to the quality property set by the caller.
				if(data is InventoryItemProxy) return (data as InventoryItemProxy).Quality;
				else if(data is TradeItemData) return System.Convert.ToInt32((data as TradeItemData).Quality);
				else if(data is TradeData) return System.Convert.ToInt32((data as TradeData).Quality);
				else return quality;
			}
		}
        

		#region Control

		protected override void Initialize(){
			base.Initialize ();
		}

		protected override void Shutdown(){
			base.Shutdown ();

			// The backing fields are reset directly, bypassing the setters, so no redraw runs on a
			// control that is shutting down.
			_glowSamplingType = UIGlow.SamplingType.Cross;
			_quality = 0;
            _mode = Mode.Regular;
			_size = Size.Regular;
			_style = Style.Regular;
			_fxSize = FxSize.Regular;
			data = null;
		}

		protected override void OnUpdateUI(){
			UpdateImage ();
			UpdateShadow ();
			UpdateGlow ();
			UpdateFX ();
		}

		/// <summary>
		/// Scales derive from the rect size, so every dimension change reapplies them to the
		/// sprite, badge and shadow.
		/// </summary>
		protected override void OnRectTransformDimensionsChange(){
			base.OnRectTransformDimensionsChange ();
			itemSpriteImage.transform.localScale = new Vector3 (scaleFactor, scaleFactor, 1.0f);
            recipeImage.transform.localScale = new Vector3(scaleFactorRecipe, scaleFactorRecipe, 1.0f);
            shadowSpriteImage.transform.localScale = new Vector3 (scaleFactor, scaleFactor, 1.0f);
			shadowSpriteImage.transform.localPosition = new Vector3 (shadowOffset, -shadowOffset, 0.1f);
		}

		#endregion

		void UpdateImage(){
			var imageName = this.imageName;
			if(!string.IsNullOrEmpty(imageName)){
				itemSpriteImage.gameObject.SetActive(true);
				switch(size){
				case Size.Regular:
					// Regular size requests the full image by uid and passes "<uid>_icon" as the
					// second argument. Icon size requests "<uid>_icon" alone.
					itemSpriteImage.LoadAsync(imageName,string.Format("{0}_icon",imageName));
					break;
				case Size.Icon:
					itemSpriteImage.LoadAsync(string.Format("{0}_icon",imageName), string.Empty);
					break;
				}
				switch(mode){
				case Mode.Regular:
					recipeImage.gameObject.SetActive(false);
					break;
				case Mode.Recipe:
					recipeImage.gameObject.SetActive(true);
					switch(size){
					case Size.Regular:
						recipeImage.LoadAsync("recipe");
						break;
					case Size.Icon:
						recipeImage.LoadAsync("recipe_small");
						break;
					}
					break;
				}
				// Scales are reapplied on every update because scaleFactor also depends on mode.
				itemSpriteImage.transform.localScale = new Vector3 (scaleFactor, scaleFactor, 1.0f);
                recipeImage.transform.localScale = new Vector3(scaleFactorRecipe, scaleFactorRecipe, 1.0f);
            }else{
                recipeImage.gameObject.SetActive(false);
                itemSpriteImage.gameObject.SetActive(false);
				// With no image name, the sprite is hidden and the "invisible" asset is loaded in
				// its place.
				itemSpriteImage.LoadAsync("invisible");
			}
		}

		void UpdateShadow(){
			var imageName = this.imageName;
			if(!string.IsNullOrEmpty(imageName)){
				switch(style){
				// Desaturated items draw no shadow.
				case Style.Desaturate:
					shadowSpriteImage.gameObject.SetActive(false);
					break;
				default:
					shadowSpriteImage.gameObject.SetActive(true);
					switch(size){
					case Size.Regular:
						shadowSpriteImage.LoadAsync(imageName,string.Format("{0}_icon",imageName));
						break;
					case Size.Icon:
						shadowSpriteImage.LoadAsync(string.Format("{0}_icon",imageName), string.Empty);
						break;
					}
					shadowSpriteImage.transform.localScale = new Vector3(scaleFactor,scaleFactor,1.0f);
					// The shadow uses the same scale as the sprite and is pushed back on z, behind
					// it.
					shadowSpriteImage.transform.localPosition = new Vector3(shadowOffset,-shadowOffset,1.0f);
					break;
				}
			}else{
				shadowSpriteImage.gameObject.SetActive(false);
				shadowSpriteImage.LoadAsync("invisible");
			}
		}

        void UpdateGlow()
        {
            // Uses the data's quality where it has one, not necessarily the quality property.
            int quality = imageQuality;
            if (quality > 0)
            {
                switch (style)
                {
                    // NoGlow styles set the sampling to None and keep neutral alpha and
                    // saturation, even for quality items.
                    case Style.NoGlow:
                    case Style.NoGlowNoFx:
                        glow.alpha = 1;
                        glow.saturation = 0f;
                        glow.samplingType = UIGlow.SamplingType.None;
                        break;
                    default:
                        switch (mode)
                        {
                            case Mode.Regular:
                                switch (style)
                                {
                                    // In Regular mode, Desaturate changes only saturation and
                                    // leaves alpha at whatever it was before.
                                    case Style.Desaturate:
                                        glow.saturation = -1.0f;
                                        break;
                                    default:
                                        glow.alpha = 1;
                                        glow.saturation = 0f;
                                        break;
                                }
                                break;
                            case Mode.Recipe:
                                switch (style)
                                {
                                    case Style.Desaturate:
                                        // A desaturated recipe is only partly faded: alpha 0.65
                                        // and saturation -0.25.
                                        glow.alpha = 0.65f;
                                        glow.saturation = -0.25f;
                                        break;
                                    default:
                                        glow.alpha = 1;
                                        glow.saturation = 0f;
                                        break;
                                }
                                break;
                        }
                        // quality indexes qualitiesColor directly, so it must be below
                        // QUALITYCOUNT.
                        var color = qualitiesColor[quality];
                        glow.color = color;
                        glow.samplingType = glowSamplingType;

                        // 5x5 sampling uses a fixed offset of 2 and intensity 1.25; the other
                        // sampling types use an offset by size and intensity 1.5.
                        if (glowSamplingType == UIGlow.SamplingType._5x5)
                        {
                            glow.samplingOffset = 2;
                            glow.innerGlow = true;
                            glow.intensity = 1.25f;
                        }
                        else
                        {
                            switch (size)
                            {
                                case Size.Regular:
                                    glow.samplingOffset = 3;
                                    break;
                                case Size.Icon:
                                    glow.samplingOffset = 1;
                                    break;
                            }
                            glow.innerGlow = true;
                            glow.intensity = 1.5f;
                        }
                        break;
                }

                return;
            }
            // At quality 0, Desaturate keeps Cross sampling with zero intensity and full
            // desaturation; every other style turns sampling off.
            switch (style)
            {
                case Style.Desaturate:
                    glow.alpha = 1;
                    glow.saturation = -1.0f;
                    glow.intensity = 0f;
                    glow.samplingType = UIGlow.SamplingType.Cross;
                    break;
                default:
                    glow.alpha = 1;
                    glow.saturation = 0f;
                    glow.samplingType = UIGlow.SamplingType.None;
                    break;
            }
        }

		void UpdateFX(){
			int quality = imageQuality;
			// Earlier effects are destroyed on every call, so at most one effect instance exists
			// under qualityFxContent.
			Utils.DestroyChildren(qualityFxContent, true);
			switch(style){
			case Style.NoFx:
			case Style.NoGlowNoFx:
                break;
			default:
				// Only Regular size gets a quality effect; Icon size never does.
				switch(size){
				case Size.Regular:
					if(quality > 0){
						var prefab = GetFx(quality);
						var instance = Instantiate(prefab) as GameObject;
						instance.transform.SetParent(qualityFxContent,false);
					}
					break;
				}
				break;
			}
		}

		/// <summary>
		/// fxSize picks the array and quality 1 maps to element 0. A quality above an array's
		/// length, 5 by default, is out of range.
		/// </summary>
		GameObject GetFx(int quality){
			switch (fxSize) {
			case FxSize.Tiny:
				return qualitiesFxTiny [quality - 1];
			case FxSize.Small:
				return qualitiesFxSmall [quality - 1];
            case FxSize.Regular:
                return qualitiesFxRegular[quality-1];
            case FxSize.Big:
                return qualitiesFxBig[quality-1];
        }
            return null;
		}
	}
}
