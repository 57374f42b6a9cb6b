/*
 * Shows the upgrade offer for the player's shop: the price in gold and in gems, and how the
 * current shop level compares with the next in visitor cap, furniture cap and storefront size.
 * Start hooks up the buttons, a boost-change handler and the server-command response, and
 * OnDestroy unhooks the same set and closes the owning view. OnUpdateUI draws from the
 * ShopLevelData held in data plus the user's current shop level, and runs again whenever boosts
 * change. Both purchase buttons send an UpgradeShop command, and the server's answer closes this
 * view and the modules view.
 */
using System;
using UnityEngine;
using TMPro;
using Bellanor;

namespace Bellanor
{

  public class DetailUpgradeShopControl : ObjectControl
  {

    public ViewDetail view { get; set; }

    /// <summary>
    /// Null when data is not a ShopLevelData, in which case OnUpdateUI leaves every label as it is.
    /// </summary>
    private ShopLevelData shopData { get { return data as ShopLevelData; } }

    public TextMeshProUGUI topTitle;
    public TextMeshProUGUI nextLevelText;
    public ButtonController exitButton;

    public TextMeshProUGUI currentSizeText;
    public TextMeshProUGUI nextSizeText;

    public ButtonController goldButton;
    public ButtonController gemsButton;
    public ButtonControllerCurrencyConfirm gemsConfirm;
    public GameObject gemsImage;

	public TilesDisplayControl grid;
	public TextMeshProUGUI sizeText;
	public TextMeshProUGUI currentSize;
	public TextMeshProUGUI nextSize;

    public TextMeshProUGUI furnituresText;
    public TextMeshProUGUI currentFurniture;
    public TextMeshProUGUI nextFurniture;

    public TextMeshProUGUI visitorsText;
    public TextMeshProUGUI currentVisitor;
    public TextMeshProUGUI nextVisitor;
    
    public Material boostedMat;
    public Material unboostedMat;

    ServerCommand _command;

    protected override void Start()
    {
      base.Start();

      _command = new ServerCommand();
      _command.onServerResponseEvent += OnServerCommandExit;

      exitButton.onClick.AddListener(OnExit);
      goldButton.onClick.AddListener(OnGold);
      // Visibility of the gold option is decided once here and is not re-evaluated by OnUpdateUI.
      goldButton.gameObject.SetActive(Game.instance.user.CanUpgradeShopWithGold());
      gemsButton.onClick.AddListener(OnGems);
      // Boost changes re-run OnUpdateUI so the discounted gold price stays current; OnDestroy
      // removes this handler.
      Game.instance.user.City.boosts.onChange += OnBoostChange;

      Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

      goldButton.title = Game.instance.text.GetText("upgrade");
      gemsButton.title = Game.instance.text.GetText("upgrade");
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      _command.onServerResponseEvent -= OnServerCommandExit;

      exitButton.onClick.RemoveListener(OnExit);
      goldButton.onClick.RemoveListener(OnGold);
      gemsButton.onClick.RemoveListener(OnGems);
      Game.instance.user.City.boosts.onChange -= OnBoostChange;

      // Flags the view before closing it, so the close is the same whether it starts from the exit
      // button or from this control being destroyed.
      if (view != null)
      {
        view.hasBeenDestroyed = true;
        view.ViewClose();
      }
    }

    void OnBoostChange(object sender, CallbackArg e)
    {
      OnUpdateUI();
    }

    protected override void OnUpdateUI()
    {
      if (shopData != null)
      {
        // The upgrade boost is used as a fractional discount on the gold price; any positive value
        // switches the gold label to the boosted font material.
        float up = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);
        if (up > 0)
        {
          goldButton.buttonText.fontSharedMaterial = boostedMat;
        }
        else
        {
          goldButton.buttonText.fontSharedMaterial = unboostedMat;
        }

        // Floors the discounted price, e.g. cost 1000 with boost 0.25 gives 1000 * 0.75 = 750;
        // with boost 0 the full cost is charged.
        long cost = Convert.ToInt64(Mathf.Floor(shopData.cost * (1 - up)));

        topTitle.text = Game.instance.text.GetText("module_card_upgrade_shop");
        // "free" is chosen from the undiscounted cost, so only a base cost of zero shows it;
        // otherwise the discounted figure is abbreviated.
        goldButton.text = shopData.cost == 0 ? Game.instance.text.GetText("free") : Utils.abreviateNumber(cost, 1);
        gemsButton.text = shopData.gems == 0 ? Game.instance.text.GetText("free") : Utils.FormatNumber(shopData.gems, ',');
        gemsImage.SetActive(shopData.gems > 0);
        // Affordability is checked against the discounted price, not the base cost.
        goldButton.interactable = Game.instance.user.Gold >= cost;

        // Both lookups index ShopLevels by the user's level, so the table must hold an entry at
        // level + 1 for this to succeed.
        ShopLevelData lvlCurrent = Game.instance.data.ShopLevels[(int)Game.instance.user.ShopLevel.value];
        ShopLevelData lvlNext = Game.instance.data.ShopLevels[(int)Game.instance.user.ShopLevel.value + 1];

        nextLevelText.text = Game.instance.text.GetText("next_level");

        visitorsText.text = Game.instance.text.GetText("module_card_visitors");
        currentVisitor.text = lvlCurrent.maximumVisitors.ToString();
        // The visitor delta is left blank when the next level adds none, while the furniture delta
        // below is always shown, even as "+0".
        if (lvlNext.maximumVisitors - lvlCurrent.maximumVisitors != 0)
        {
          nextVisitor.text = string.Format("+{0}", lvlNext.maximumVisitors - lvlCurrent.maximumVisitors);
        }
        else
        {
          nextVisitor.text = string.Empty;
        }

        furnituresText.text = Game.instance.text.GetText("module_card_furnitures");
        currentFurniture.text = lvlCurrent.maximumFurniture.ToString();
        nextFurniture.text = string.Format("+{0}", lvlNext.maximumFurniture - lvlCurrent.maximumFurniture);
      
				// Layout ids come from the current shop user's level, offset by one and padded to
				// two digits, e.g. level 4 gives "layout05" and "layout06".
				string currentLayoutId = string.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel.value + 1);
				string nextLayoutId = string.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel.value + 2);

				grid.currentSize = Game.instance.data.storeFrontLayout.GetLayoutSize(currentLayoutId);
		    grid.nextSize = Game.instance.data.storeFrontLayout.GetLayoutSize(nextLayoutId);
		    grid.SpawnTiles();

				sizeText.text = Game.instance.text.GetText("module_card_size");
				// Each layout cell is shown as three tiles per side, e.g. a 4 by 5 layout reads
				// "12x15".
				currentSize.text = string.Format("{0}x{1}", grid.currentSize.x * 3, grid.currentSize.y * 3);
		    nextSize.text =  string.Format("{0}x{1}", grid.nextSize.x * 3, grid.nextSize.y * 3);

			

      }
    }

    void OnGold()
    {
      // No local gold check happens here; the button's interactable state set in OnUpdateUI is
      // what gates this send.
      _command.Send("command", "UpgradeShop", "useGems", false, "gemsPrediction", 0);
    }

    void OnGems()
    {
      long gemsCost = shopData.gems;
      // A zero gem price sends straight away with no confirmation; an affordable price goes
      // through the confirm button first; otherwise the missing-gems popup opens.
      if (gemsCost == 0)
      {
        _command.Send("command", "UpgradeShop", "useGems", true, "gemsPrediction", shopData.gems);
        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
      }
      else if (Game.instance.user.Gems >= gemsCost)
      {
        gemsConfirm.Activate(ButtonControllerCurrencyConfirm.Type.Gems, shopData.gems, () => {
          Analytics.LogEvent(string.Format("Gems:Purchase:ShopLevelUp:{0}", shopData.gems));
          _command.Send("command", "UpgradeShop", "useGems", true, "gemsPrediction", shopData.gems);
        });
      }
      else
      {
        PopupUtils.MissingGemsShow(false);
      }
    }

    void OnExit()
    {
      if (view != null)
      {
        view.ViewClose();
      }
    }

    /// <summary>
    /// Any server response to the upgrade command closes this detail view and, if it is open, the
    /// modules view behind it.
    /// </summary>
    void OnServerCommandExit()
    {
      OnExit();
      var modules = Game.instance.views.GetView<ViewModules>();
      if (modules != null)
      {
        modules.ViewClose();
      }
    }
  }
}
