/*
 * Runs the gem store window: it creates a GemPackageItemsControl under mainContent, switches its
 * contents with the tab buttons, and starts a platform purchase for a selected package.
 * _isInPlatformPurchase blocks further selections until the payments manager reports a consume or
 * a cancel, or until the window is closed. A consumed purchase closes the store view. OnDestroy
 * unhooks every listener that Start added and closes the view.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
public class GemPackagesControl : Control
{
    public enum Mode
    {
        All,
        Gems,
        Packs,
        Free,
    }

    private Mode _mode;

    public TMPro.TextMeshProUGUI topTitle;
    public RectTransform mainContent;
    public ButtonController exitButton;
    public Button exitPanel;
    public GemPackageItemsControl itemsPrefab;
    private GemPackageItemsControl itemsControl;
    public ButtonToggleController allButton;
    public ButtonToggleController gemsButton;
    public ButtonToggleController packsButton;

    public Mode mode
    {
        get { return _mode; }
        // Refreshes only once the items control exists. Start creates it before assigning the
        // first mode, so that assignment fills the list.
        set
        {
            _mode = value;
            if (itemsControl != null)
            {
                itemsControl.RefreshItems(_mode);
            }
        }
    }

    protected override void Start()
    {
        base.Start();
        itemsControl = Clone(itemsPrefab);
        itemsControl.SetParent(mainContent);
        itemsControl.onObjectSelected += OnObjectSelected;
        exitButton.onClick.AddListener(OnCloseClick);
        exitPanel.onClick.AddListener(OnCloseClick);

        allButton.onClick.AddListener(OnAll);
        gemsButton.onClick.AddListener(OnGems);
        packsButton.onClick.AddListener(OnPacks);

        topTitle.text = Game.instance.text.GetText("offer_store", true);

        mode = Mode.All;

        // These handlers release the purchase lock; after a consume the store also closes.
        Game.instance.paymentsManager.onConsume += OnConsumePurchase;
        Game.instance.paymentsManager.onCancel += OnCancelPurchase;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        var viewGP = Game.instance.views.GetView<ViewGemPackages>();
        if (viewGP != null)
        {
            viewGP.ViewClose();
        }
        
        itemsControl.onObjectSelected -= OnObjectSelected;
        exitButton.onClick.RemoveListener(OnCloseClick);
        exitPanel.onClick.RemoveListener(OnCloseClick);

        allButton.onClick.RemoveListener(OnAll);
        gemsButton.onClick.RemoveListener(OnGems);
        packsButton.onClick.RemoveListener(OnPacks);

        Game.instance.paymentsManager.onConsume -= OnConsumePurchase;
        Game.instance.paymentsManager.onCancel -= OnCancelPurchase;
    }

    private void OnCloseClick()
    {
        // Clears the lock before closing, so a window left open can still start a purchase.
        _isInPlatformPurchase = false;
        var viewGP = Game.instance.views.GetView<ViewGemPackages>();
        if (viewGP != null)
        {
            viewGP.ViewClose();
        }
    }

    private void OnConsumePurchase(string id)
    {
        OnCloseClick();
    }

    private void OnCancelPurchase()
    {
        _isInPlatformPurchase = false;
    }

    /// <summary>
    /// Set just before each paymentsManager.Purchase call, and cleared by cancel, by consume
    /// (through OnCloseClick) or by closing.
    /// </summary>
    bool _isInPlatformPurchase;
    private void OnObjectSelected(object data)
    {
        if (_isInPlatformPurchase) return;

        // It is important to only allow a single purchase to happen at a time.
        if (data is GemPackageData)
        {
            var packageData = (GemPackageData)data;
            // This package with a positive dailyGems value asks for confirmation first. The lock
            // is set only inside the confirm action, so declining keeps the store usable.
            if (packageData.uid == "offer0" && Game.instance.user.dailyGems > 0)
            {
                PopupUtils.ConfirmPopupShow(
                    Game.instance.text.GetText("confirm_gems_fountain_title", true),
                    string.Format(Game.instance.text.GetText("confirm_gems_fountain_description", true), Game.instance.user.dailyGems / 100),
                    Game.instance.text.GetText("confirm", true),
                    string.Empty,
                    () =>
                    {
                        _isInPlatformPurchase = true;
                        Game.instance.paymentsManager.Purchase(packageData.uid);
                    });
            }
            else
            {
                _isInPlatformPurchase = true;
                Game.instance.paymentsManager.Purchase(packageData.uid);
            }
        }
        else if (data is StarterPackageData)
        {
            // Starter packages can only be bought after HasUnlockedCarpenter returns true;
            // otherwise an explanatory popup is shown and no purchase starts.
            if (Game.instance.user.HasUnlockedCarpenter())
            {
                var starterPackageData = data as StarterPackageData;
                _isInPlatformPurchase = true;
                Game.instance.paymentsManager.Purchase(starterPackageData.uid);
            }
            else
            {
                PopupUtils.OkPopupShow(Game.instance.text.GetText("missing_tutorial", true), Game.instance.text.GetText("complete_tutorial_unlock_worker", true));
            }
        }
        else if (data is FreePackageData)
        {
            var freePackageData = data as FreePackageData;
            switch (freePackageData.type)
            {
                // Free offers log an analytics event and open the ad network's offers without
                // setting the purchase lock.
                case FreePackageData.Type.Tapjoy:
                    Analytics.LogEvent("Gems:ViewPackages:FreeGemsOfferPopup");
                    Game.instance.adNetworksManager.ShowFreeOffers();
                    break;
                default:
                    break;
            }
        }
    }

    private void OnAll()
    {
        mode = Mode.All;
    }

    private void OnGems()
    {
        mode = Mode.Gems;
    }

    private void OnPacks()
    {
        mode = Mode.Packs;
    }

    private void OnFree()
    {

        mode = Mode.Free;
    }
}
}
