/*
 * Shows a details popup for a starter package or a gem package, depending on the type of the bound
 * data, and closes itself through the window manager. Its buy button first removes the popup, then
 * fires onBuyNow for whoever opened it.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;
namespace Bellanor
{
    public class GemPackageInfoControl : ObjectControl
    {
        public ImageLoader image;
        public TextMeshProUGUI title;
        public TextMeshProUGUI price;
        public TextMeshProUGUI description;
        public ButtonController exitButton;
        public ButtonController buyButton;

        public System.Action onBuyNow
        {
            get; set;
        }

        private StarterPackageData package
        {
            get { return data as StarterPackageData; }
        }

        private GemPackageData offer
        {
            get { return data as GemPackageData; }
        }

        protected override void Start()
        {
            base.Start();
            exitButton.onClick.AddListener(OnExit);
            buyButton.onClick.AddListener(OnBuy);

            buyButton.text = Game.instance.text.GetText("buy_now");
        }

        /// <summary>
        /// Removes the listeners added in Start.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            exitButton.onClick.RemoveListener(OnExit);
            buyButton.onClick.RemoveListener(OnBuy);
        }

        protected override void OnUpdateUI()
        {
            // Starter data takes precedence. For a gem package, the title comes from the localized
            // gem package text with a shared description, and the image key is the plain uid
            // rather than uid plus "pack".
            if(package != null)
            {
                title.text = package.name;
                description.text = package.description;
                image.LoadAsync(package.uid + "pack");
                price.text = string.Format("${0}<size=-5>USD", package.usd);
            }
            else if (offer != null)
            {
                title.text = Game.instance.text.GetGemPackagesText(offer);
                description.text = Game.instance.text.GetText("fountain_description");
                price.text = string.Format("${0}<size=-5>USD", offer.usd);
                image.LoadAsync(offer.uid);
            }
        }

        /// <summary>
        /// The popup is closed before the buy callback runs.
        /// </summary>
        void OnBuy()
        {
            OnExit();

            Utils.Fire(onBuyNow);
        }

        void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
