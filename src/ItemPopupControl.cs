/*
 * Displays one item in a popup whose OK button cannot dismiss it during its first second. Init
 * clones an ItemControl into the content area with a forced quality and stores a callback. Update
 * counts the delay down and then hides the click catcher. OnExit runs the callback and removes the
 * popup, and OnDestroy runs whatever callback is still stored.
 */
using UnityEngine;
using System;

using TMPro;
using UnityEngine.UI;
using JsonFx.Json;
using JsonFx.Serialization;
using JsonFx.Serialization.Resolvers;
using Bellanor;

namespace Bellanor
{
    //--------------------------------------------------------------------------
	public class ItemPopupControl : Control
	{
        public TextMeshPro topTitle;
        public TextMeshPro description;
		public RectTransform itemContent;
		public ItemControl itemPrefab;
        public TextMeshPro bonus;
        public SpriteLoader bonusImage;
        public SpriteLoader shieldImage;
        public UIGlow shieldImageGlow;
        public Color[] shieldGlowColors;
        public RectTransform bonusTextLayout;
        public Transform bonusImageLayout;
        public ButtonController okButton;
        public Button clickCatcher;
        public Material[] qualityMaterials;
        //----------------------------------------------------------------------
		protected override void Start()
		{
			base.Start();

			okButton.text = Game.instance.text.GetText("ok").ToUpper();

			okButton.onClick.AddListener(OnExit);
		}
        //----------------------------------------------------------------------
        Action _callback;
		/// <summary>
		/// forcedQuality is a long narrowed with Convert.ToInt32, which throws OverflowException
		/// outside the int range; the default 0 gives quality 0.
		/// </summary>
		public void Init(object data, long forcedQuality = 0, Action callback = null)
        {
            ItemControl itemControl = Clone<ItemControl>(itemPrefab, true);
            itemControl.SetParent(itemContent);

            // Poner bien la calidad
            itemControl.quality = Convert.ToInt32(forcedQuality);

            itemControl.data = data;

            _callback = callback;
        }
        //----------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();

            okButton.onClick.RemoveListener(OnExit);

            Utils.Fire(_callback);
        }
        //----------------------------------------------------------------------
        void OnExit()
		{
			if(canClose)
			{	
                Utils.Fire(_callback);
                // Clearing the field means the OnDestroy that follows removal passes null rather
                // than the same callback again.
                _callback = null;
				WindowManager.instance.RemovePopupWindow();
			}
        }
        //----------------------------------------------------------------------
        bool canClose;
		/// <summary>
		/// Seconds before the popup may close; at 60 frames per second, for example, the OK button
		/// starts working after about 60 frames.
		/// </summary>
		float timer = 1f;
		void Update()
		{
			timer -= Time.deltaTime;

			if(timer <= 0)
			{
                canClose = true;
				clickCatcher.gameObject.SetActive(false);
			}
		}
    }
}
