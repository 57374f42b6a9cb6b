/*
 * Generic confirm-or-cancel popup whose title, description and confirm label all come from the
 * arguments passed to Init. Each button sends its result to the callback, if there is one, and
 * then removes the popup. Destroying the popup any other way sends no result, because OnDestroy
 * only unhooks the buttons.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class PushNotificationPopupControl : Control
	{
        public TMPro.TextMeshProUGUI topTitle;
        public TMPro.TextMeshProUGUI description;
        public ButtonController confirmButton;
        public ButtonController exitButton;
        public enum DialogResult { Confirm, Cancel }

        Action<DialogResult> callback;

        //--------------------------------------------------------------------
        protected override void Start()
        {
            base.Start();

            confirmButton.onClick.AddListener(OnConfirmClick);
            exitButton.onClick.AddListener(OnExitClick);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }
        //--------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();

            confirmButton.onClick.RemoveListener(OnConfirmClick);
            exitButton.onClick.RemoveListener(OnExitClick);
        }
        //--------------------------------------------------------------------
        public void Init(string topTitle, string description, string confirmText, Action<DialogResult> callback)
        {
            this.topTitle.text = topTitle;
            this.description.text = description;
            confirmButton.text = confirmText;

            this.callback = callback;
        }
        //--------------------------------------------------------------------
        void OnConfirmClick()
        {
            // A null callback is allowed; the click then only closes the popup.
            if (callback != null)
            {
                Utils.Fire(callback, DialogResult.Confirm);
            }

            Close();
        }
        //--------------------------------------------------------------------
        void OnExitClick()
        {
            // Exit reports Cancel, so the caller hears the same result as a refusal.
            if (callback != null)
            {
                Utils.Fire(callback, DialogResult.Cancel);
            }

            Close();
        }
        //--------------------------------------------------------------------
        void Close()
        {
            WindowManager.instance.RemovePopupWindow();            
        }
    }
}
