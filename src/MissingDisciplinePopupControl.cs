/*
 * Asks the player to confirm when a discipline is missing and reports Confirm or Cancel to a
 * callback. Init sets the message and the callback, and Start localizes the fixed texts and wires
 * the two buttons. Each click sends its result and then closes through Close. OnDestroy sends
 * Cancel if no click has already sent a result, so dismissing the popup any other way still yields
 * an answer.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class MissingDisciplinePopupControl : Control
	{
        public ButtonController exitButton;
        public ButtonController confirmButton;
        public TMPro.TextMeshProUGUI topText;
        public TMPro.TextMeshProUGUI middleText;

        Action<DialogResult> callback;

		public enum DialogResult { Confirm, Cancel }
        /// <summary>
        /// Set by Close before the window is removed, so OnDestroy knows a result was already sent
        /// and does not add a Cancel.
        /// </summary>
        bool _hasResultBeenSent = false;

        //--------------------------------------------------------------------
        protected override void Start()
        {
            base.Start();

            topText.text = Game.instance.text.GetText("popup_missing_discipline_title");
            confirmButton.text = Game.instance.text.GetText("yes");

            exitButton.onClick.AddListener(OnCancelClick);
            confirmButton.onClick.AddListener(OnConfirmClick);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }
        //--------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();

            exitButton.onClick.RemoveListener(OnCancelClick);
            confirmButton.onClick.RemoveListener(OnConfirmClick);

            if (!_hasResultBeenSent && callback != null)
            {
                Utils.Fire(callback, DialogResult.Cancel);
            }

            callback = null;
        }

        //--------------------------------------------------------------------
        public void Init(string missingDiscipline, Action<DialogResult> callback)
		{
            // The localized discipline name fills both format arguments, so the message template
            // may use {0} and {1} for the same name.
            middleText.text = string.Format(Game.instance.text.GetText("popup_missing_discipline"), 
                                            Game.instance.text.GetText(missingDiscipline),
                                            Game.instance.text.GetText(missingDiscipline));

            // Forces the confirm button's TextMeshPro mesh to rebuild right away instead of
            // waiting for its normal update.
            confirmButton.buttonText.ForceMeshUpdate();

            this.callback = callback;
        }

        //--------------------------------------------------------------------
        void OnConfirmClick()
        {
            if (callback != null)
            {
                Utils.Fire(callback, DialogResult.Confirm);
            }

            Close();
        }
        //--------------------------------------------------------------------
        void OnCancelClick()
        {
            if (callback != null)
            {
                Utils.Fire(callback, DialogResult.Cancel);
            }

            Close();
        }
        //--------------------------------------------------------------------
        void Close()
        {
			// Must come before RemovePopupWindow so the flag is already set when OnDestroy runs.
			_hasResultBeenSent = true;
		    WindowManager.instance.RemovePopupWindow(); 
        }
    }
}
