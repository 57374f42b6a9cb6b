/*
 * Draws one entry in a package list, which may hold a starter package, a gem package or a free
 * package, told apart by the type of its data. Each redraw hides every optional part and clears
 * materials, then enables what the detected type needs. Selecting the entry, or buying from its
 * info popup, sets selected. For time-limited starter packages, Update refreshes a countdown each
 * frame and redraws once time runs out, which marks the entry expired and stops the countdown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;
namespace Bellanor
{
    public class GemPackageItemControl : SelectableObjectControl
    {
        public ButtonController selectionButton;

        public ImageLoader offerImage;

        public ImageLoader packSmallImage;
        public ImageLoader packImage;

        public ImageLoader freeImage;
       
        public ButtonController infoButton;

        public RectTransform flag;
        public TextMeshProUGUI topFlagText, bottomFlagText;

        //starter
        public RectTransform packagePanel;
        public TextMeshProUGUI packageName, packageDescription;
        public Material packageRedName, packagePurpleName, packagePurpleDescription;

        public RectTransform timerPanel;
        public TextMeshProUGUI timerText;

        public RectTransform gemsPanel;
        public TextMeshProUGUI gemsText;

        public TextMeshProUGUI priceText;
        public Material priceNormal;
        public Image banner;
        public Sprite redBanner, purpleBanner, blueBanner, gemsBanner;

        public Image kongKredImg;

        public Image background;
        public Image backgroundTop;

        public GemPackageInfoControl packInfoPrefab;

        GemPackageData gemPackageData
        {
            get { return data as GemPackageData; }
        }

        StarterPackageData starterPackageData
        {
            get { return data as StarterPackageData; }
        }

        FreePackageData freePackageData
        {
            get { return data as FreePackageData; }
        }

        /// <summary>
        /// True when the user already has this starter package's flag or its time limit has passed.
        /// OnUpdateUI sets it, Update reads it to stop the countdown, and Shutdown resets it.
        /// </summary>
        bool _isExpired;

        protected override void Initialize()
        {
            base.Initialize();
            selectionButton.onClick.AddListener(OnSelection);
            infoButton.onClick.AddListener(OnInfo);
        }

        /// <summary>
        /// Clears _isExpired so it does not carry over to data bound later.
        /// </summary>
        protected override void Shutdown()
        {
            base.Shutdown();
            selectionButton.onClick.RemoveListener(OnSelection);
            infoButton.onClick.RemoveListener(OnInfo);

            _isExpired = false;
        }

        protected override void OnUpdateUI()
        {
            // Every optional part is hidden first so nothing from a previous data type stays
            // visible.
            offerImage.gameObject.SetActive(false);
            packImage.gameObject.SetActive(false);
            packSmallImage.gameObject.SetActive(false);
            freeImage.gameObject.SetActive(false);

            infoButton.gameObject.SetActive(false);

            kongKredImg.gameObject.SetActive(false);
            flag.gameObject.SetActive(false);
            timerPanel.gameObject.SetActive(false);
            packagePanel.gameObject.SetActive(false);
            gemsPanel.gameObject.SetActive(false);

            background.material = null;
            banner.material = null;
            backgroundTop.enabled = true;

            // Starter data is checked first, then gem data, then free data; data of any other type
            // leaves everything hidden.
            if (starterPackageData != null)
            {
                packagePanel.gameObject.SetActive(true);
               

                var active = Game.instance.user.Flags.HasFlag(starterPackageData.flag);
                _isExpired = active || (starterPackageData.expiresType == StarterPackageData.ExpiresType.TimeLimited && starterPackageData.timeLeft.TotalMilliseconds <= 0);

                backgroundTop.enabled = true;
                selectionButton.interactable = true;
                infoButton.gameObject.gameObject.SetActive(true);
                priceText.fontSharedMaterial = priceNormal;

                // Inside Kongregate the price is shown in kreds next to the kred icon; otherwise
                // the payments manager formats it and is passed the USD string.
                string usd = string.Format("${0}<size=-10>USD", starterPackageData.usd);
                string textPrice;
                if (Bootstrap.insideKongregate)
                {
                    kongKredImg.gameObject.SetActive(true);
                    textPrice = Utils.FormatNumber(starterPackageData.kreds);
                }
                else
                {
                    textPrice = Game.instance.paymentsManager.GetFormattedPrice(starterPackageData.uid, usd);
                }

                priceText.text = textPrice;

                // The package with uid "starter" gets red styling, the small pack image and no
                // description. Any other starter package gets purple styling, a one-time-purchase
                // note and the large pack image. Both load the image keyed by uid plus "pack".
                if (starterPackageData.uid == "starter")
                {
                    packageName.fontSharedMaterial = packageRedName;
                    packageName.text = starterPackageData.name;

                    packageDescription.fontSharedMaterial = packageRedName;
                    packageDescription.text = "";

                    banner.sprite = redBanner;

                    packSmallImage.gameObject.SetActive(true);
                    packSmallImage.SetMaterial(null);
                    packSmallImage.LoadAsync(starterPackageData.uid + "pack");
                }
                else
                {
                    packageName.fontSharedMaterial = packagePurpleName;
                    packageName.text = starterPackageData.name;

                    packageDescription.fontSharedMaterial = packagePurpleDescription;
                    packageDescription.text = Game.instance.text.GetText("one_time_purchase");

                    banner.sprite = purpleBanner;

                    packImage.gameObject.SetActive(true);
                    packImage.SetMaterial(null);
                    packImage.LoadAsync(starterPackageData.uid + "pack");
                }  
            }
            else if (gemPackageData != null)
            {
                selectionButton.interactable = true;
                offerImage.gameObject.SetActive(true);
                offerImage.LoadAsync(gemPackageData.uid);
                priceText.fontSharedMaterial = priceNormal;

                string usd = string.Format("${0}<size=-10>USD", gemPackageData.usd);
                string textPrice;
                if (Bootstrap.insideKongregate)
                {
                    textPrice = Utils.FormatNumber(gemPackageData.kreds);
                    kongKredImg.gameObject.SetActive(true);
                }
                else
                {
                    textPrice = Game.instance.paymentsManager.GetFormattedPrice(gemPackageData.uid, usd);
                }

                priceText.text = textPrice;

                gemsPanel.gameObject.SetActive(true);
                gemsText.text = Utils.FormatNumber(gemPackageData.gems);

                // The info value selects the flag. A value of 2 shows the best-value flag, the
                // info button, the blue banner and a 30-days note under the gem count. A value of
                // 1 shows the best-offer flag, and any other value shows only the gems banner.
                if (gemPackageData.info == 2)
                {
                    infoButton.gameObject.SetActive(true);
                    flag.gameObject.SetActive(true);
                    topFlagText.text = Game.instance.text.GetText("offer_flag_best_value1");
                    bottomFlagText.text = Game.instance.text.GetText("offer_flag_best_value2");

                    banner.sprite = blueBanner;

                    gemsText.text += "\n<size=-12>" + Game.instance.text.GetText("on_30_days");
                }
                else if (gemPackageData.info == 1)
                {
                    flag.gameObject.SetActive(true);
                    topFlagText.text = Game.instance.text.GetText("offer_flag_best_offer1");
                    bottomFlagText.text = Game.instance.text.GetText("offer_flag_best_offer2");

                    banner.sprite = gemsBanner;
                }
                else
                {
                    banner.sprite = gemsBanner;
                }
            }
            else if (freePackageData != null)
            {
                selectionButton.interactable = true;
                freeImage.gameObject.SetActive(true);
                // The free image key is the package type's name in lower case.
                freeImage.LoadAsync(freePackageData.type.ToString().ToLower());
                priceText.text = Game.instance.text.GetText("free");
            }
        }

        /// <summary>
        /// Marks the entry as chosen; the same handler also serves the info popup's buy button.
        /// </summary>
        void OnSelection()
        {
            selected = true;
        }

        /// <summary>
        /// Only starter packages and the gem package with uid "offer0" open a details popup, and
        /// the popup's buy action selects this entry.
        /// </summary>
        void OnInfo()
        {
            if (starterPackageData != null)
            {
                GemPackageInfoControl gemInfo = packInfoPrefab.Clone(false);
                gemInfo.data = starterPackageData;
                gemInfo.onBuyNow += OnSelection;

                WindowManager.instance.SetPopupWindow(gemInfo);
            }
            else if (gemPackageData != null && gemPackageData.uid == "offer0")
            {
                GemPackageInfoControl info = packInfoPrefab.Clone(false);
                info.data = gemPackageData;
                info.onBuyNow += OnSelection;

                WindowManager.instance.SetPopupWindow(info);
            }
        }

        /// <summary>
        /// Runs only for unexpired, time-limited starter packages. When time has run out, a full
        /// redraw sets _isExpired, which stops this branch; otherwise the timer panel shows the
        /// time left.
        /// </summary>
        private void Update()
        {
            if (starterPackageData != null && starterPackageData.expiresType == StarterPackageData.ExpiresType.TimeLimited && !_isExpired)
            {
                if (starterPackageData.timeLeft.TotalMilliseconds <= 0)
                {
                    UpdateUI();
                    return;
                }

                timerPanel.gameObject.SetActive(true);
                timerText.text = Utils.FormatTimeSpan(starterPackageData.timeLeft);
            } 
        }
    }
}
