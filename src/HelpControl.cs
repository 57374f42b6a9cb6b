/*
 * Shows a localized help-center popup whose three actions forward to the Help singleton and whose
 * two close buttons remove it through WindowManager. ShowDialog clones the prefab, stores the
 * close callback on the clone and registers the clone as the popup window. Start then fills the
 * texts and wires the listeners, and OnDestroy undoes that wiring. The close callback runs from
 * OnDestroy, so it fires however the window is removed, not just from the buttons.
 */
using UnityEngine;
using System;
using TMPro;

namespace Bellanor
{
	public class HelpControl : Control
	{
        public TextMeshProUGUI titleText;
        public ButtonController faqButton;
        public ButtonController askButton;
        public ButtonController rateButton;
        public ButtonController closeButton;
        public ButtonController exitButton;

        /// <summary>
        /// Invoked directly in OnDestroy with no null check, so ShowDialog must be given a non-null
        /// callback.
        /// </summary>
        Action<HelpControl> _onClose;

        //--------------------------------------------------------------------
        public static HelpControl ShowDialog(HelpControl prefab, Action<HelpControl> closeCallback)
		{
            HelpControl popupWindow = Clone<HelpControl>(prefab);

            popupWindow._onClose = closeCallback;

            WindowManager.instance.SetPopupWindow(popupWindow);

			return popupWindow;
		}
        //--------------------------------------------------------------------
        public void CloseDialog()
        {
            WindowManager.instance.RemovePopupWindow(this);
        }
        //--------------------------------------------------------------------
        protected override void Start()
		{
			base.Start();

            // Localized strings are looked up by key each time the dialog starts, so they follow
            // whatever language is active at that moment.
            titleText.text = Game.instance.text.GetText("settings_help_center");
            faqButton.text = Game.instance.text.GetText("help_center_faq");
            askButton.text = Game.instance.text.GetText("help_center_ask");
            rateButton.text = Game.instance.text.GetText("help_center_rate");
            closeButton.text = Game.instance.text.GetText("close");

            faqButton.onClick.AddListener(OnFaq);
            askButton.onClick.AddListener(OnAsk);
            rateButton.onClick.AddListener(OnRate);
            
            closeButton.onClick.AddListener(OnClose);
            // The exit button and the close button share one handler, so both dismiss the dialog
            // the same way.
            exitButton.onClick.AddListener(OnClose);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
		}
        //--------------------------------------------------------------------
        protected override void OnDestroy()
        {
            // Runs before the listeners are removed and before base teardown, so the callback
            // still sees this dialog with its fields set.
            _onClose(this);

            faqButton.onClick.RemoveListener(OnFaq);
            askButton.onClick.RemoveListener(OnAsk);
            rateButton.onClick.RemoveListener(OnRate);

            closeButton.onClick.RemoveListener(OnClose);
            exitButton.onClick.RemoveListener(OnClose);

            base.OnDestroy();
        }
        //--------------------------------------------------------------------
        void OnFaq()
        {
            Help.instance.onShowFAQsClick(Game.instance.currentLanguage);
        }
        //--------------------------------------------------------------------
        void OnAsk()
        {
            Help.instance.onShowConversationClick();
        }
        //--------------------------------------------------------------------
        void OnRate()
        {
            Help.instance.onShowReviewReminderClick();
            // Rating also closes the help center, whereas the FAQ and ask actions leave it open.
            CloseDialog();
        }
        //--------------------------------------------------------------------
        void OnClose()
		{
            CloseDialog();
        }
        //--------------------------------------------------------------------
    }
}
