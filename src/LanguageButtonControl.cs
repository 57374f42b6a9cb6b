/*
 * Shows one language choice as a toggle button. Clicking it only acts when its language differs
 * from the current one: it opens an OK/Cancel popup that warns about the restart. OK switches the
 * game language, and Cancel fires updateLanguage so the owner can restore which button looks
 * selected.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class LanguageButtonControl : Control
    {
		public ButtonToggleController languageButtonToggle;
        public Image languageFlag;

		/// <summary>
		/// Set by the owner right after cloning. OnLanguage reads it on each click, so it must be
		/// assigned before the first click.
		/// </summary>
		public string language { get; set; }
        public Action updateLanguage;

        protected override void Start()
        {
            base.Start();

			languageButtonToggle.onClick.AddListener(OnLanguage);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

			languageButtonToggle.onClick.RemoveListener(OnLanguage);
        }

		void OnLanguage ()
		{
			OnLanguageChange(language);
		}

		void OnLanguageChange(string lang )
		{
            // Clicking the button of the language already in use shows no popup and fires nothing.
            if(Game.instance.currentLanguage != lang)
            {
                PopupUtils.OkCancelPopupShow("Shop Heroes", Game.instance.text.GetText("game_need_restart"), delegate
                {
                    Game.instance.ChangeLanguage(lang, true, true);
                }, delegate
                {
                    Utils.Fire(updateLanguage);
                });
            }
		}

    }
}
