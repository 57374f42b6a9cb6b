/*
 * Lets the player preview and buy shopkeeper cosmetics: it spawns a shopkeeper rig under hdRoot,
 * fills a list view with customizations chosen by the category buttons, and applies the selected
 * item to the rig. Start wires the buttons and builds the view only in User mode. UpdateUI
 * rebuilds the rig, and for the user also the list, when the tab toggles, the gender changes or
 * the rig is flipped. The category handlers fill _modes, which UpdateList reads, and an empty
 * _modes means the color lists. Selecting an unlocked item equips it through a server command,
 * while a locked item goes through OnBuy, a confirmation dialog and UnlockAndEquip.
 */
using TMPro;
using System.Linq;
using Random=UnityEngine.Random;
using System.Collections.Generic;
using JsonFx.Json;
using Facebook;
using FB = Facebook.Unity.FB;
using Facebook.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class DetailShopkeeperCustomizationsControl : Control
  {
    public Transform hdRoot;
    public ListView listView;
    public ButtonToggleController tabButton;
    public ButtonToggleController hatButton;
    public ButtonToggleController eyewearsButton;
    public ButtonToggleController capeButton;
    public ButtonToggleController colorButton;
    public ButtonToggleController armsButton;
    public ButtonController buyButton;
    public ButtonToggleController maleButton;
    public ButtonToggleController femaleButton;
    public Button flipShopKepperButton;
    public ConfirmGemsPurchaseControl confirmControl;
    public DetailShopkeeperControl skControl;
    ServerCommand _command = new ServerCommand();
    /// <summary>
    /// Part types the list shows; an empty list selects color mode, so the first list built (with
    /// colorButton toggled in Start) shows colors.
    /// </summary>
    List<ShopkeeperPartsContainer.PartTypes> _modes = new List<ShopkeeperPartsContainer.PartTypes>();
    ShopkeeperCustomizationData _currentCustomization;
    /// <summary>
    /// Invalid for part items, otherwise the color channel the selected color item targets;
    /// OnObjectSelected sets it before currentCustomization so that UpdatePart takes the right
    /// branch.
    /// </summary>
    ShopkeeperPartsContainer.PartColor currentPartColor { get; set; }
    ShopkeeperPartsContainer _shopkeeperParts;
    /// <summary>
    /// Chooses the _front or _back prefab in InitShopkeeper; OnFlip inverts it.
    /// </summary>
    bool _isFront = true;

    /// <summary>
    /// Assigning a customization previews it at once, because the setter runs UpdatePart.
    /// </summary>
    ShopkeeperCustomizationData currentCustomization
    {
      get { return _currentCustomization; }
      set { _currentCustomization = value; UpdatePart(); }
    }

    /// <summary>
    /// Does nothing until both a rig and a selection exist; after refreshing the rig it swaps in a
    /// part when the color is Invalid, or recolors that channel with the item's uid otherwise.
    /// </summary>
    void UpdatePart()
    {
      if(_shopkeeperParts != null && _currentCustomization != null)
      {
        _shopkeeperParts.UpdateShopkeeperParts();

        if(currentPartColor == ShopkeeperPartsContainer.PartColor.Invalid)
        {
          _shopkeeperParts.ChangePart(_currentCustomization);
        }
        else
        {
          _shopkeeperParts.ChangeColor(currentPartColor, _currentCustomization.uid);
        }
      }
    }

    /// <summary>
    /// The buy button starts disabled and stays so until OnObjectSelected finds a locked,
    /// purchasable item.
    /// </summary>
    protected override void Start()
    {
      base.Start();
      tabButton.onToggled += UpdateUI;
      listView.onObjectSelected += OnObjectSelected;
      Game.instance.user.Shopkeeper.gender.onChange += OnGenderChange;
      buyButton.onClick.AddListener(OnBuy);
      maleButton.onClick.AddListener(OnMale);
      femaleButton.onClick.AddListener(OnFemale);
      flipShopKepperButton.onClick.AddListener(OnFlip);
      hatButton.onClick.AddListener(OnHat);
      eyewearsButton.onClick.AddListener(OnEyewear);
      capeButton.onClick.AddListener(OnCape);
      colorButton.onClick.AddListener(OnColor);
      armsButton.onClick.AddListener(OnArms);
      colorButton.isToggled = true;
      buyButton.interactable = false;

      // Mirrors the current gender on the male/female toggle pair.
      if(Game.instance.user.Shopkeeper.gender == "m")
      {
        maleButton.isToggled = true;
      }
      else
      {
        femaleButton.isToggled = true;
      }

      // CityMember mode relies on UpdateUI being called from outside once the member is set, since
      // this method only builds the view in User mode.
      if(skControl.mode == DetailShopkeeperControl.Mode.User)
      {
        UpdateUI();
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      tabButton.onToggled -= UpdateUI;
      listView.onObjectSelected -= OnObjectSelected;
      Game.instance.user.Shopkeeper.gender.onChange -= OnGenderChange;
      maleButton.onClick.RemoveListener(OnMale);
      femaleButton.onClick.RemoveListener(OnFemale);
      flipShopKepperButton.onClick.RemoveListener(OnFlip);
      hatButton.onClick.RemoveListener(OnHat);
      eyewearsButton.onClick.RemoveListener(OnEyewear);
      capeButton.onClick.RemoveListener(OnCape);
      colorButton.onClick.RemoveListener(OnColor);
      armsButton.onClick.RemoveAllListeners();
      buyButton.onClick.RemoveListener(OnBuy);
      DetailShopkeeperCustomizationControl.Clear();
    }

    void OnGenderChange(object sender, CallbackArg e)
    {
      UpdateUI();
    }

    /// <summary>
    /// CityMember mode shows the member's shopkeeper with the gender buttons hidden and no list;
    /// User mode shows the user's own shopkeeper and rebuilds the list.
    /// </summary>
    public void UpdateUI()
    {
      if(skControl.mode == DetailShopkeeperControl.Mode.CityMember)
      {
        maleButton.gameObject.SetActive(false);
        femaleButton.gameObject.SetActive(false);
        InitShopkeeper(skControl.cMember.currentShopkeeper);
      }
      else
      {
        maleButton.gameObject.SetActive(true);
        femaleButton.gameObject.SetActive(true);
        InitShopkeeper(Game.instance.user.Shopkeeper);
        UpdateList();
      }
    }

    /// <summary>
    /// Destroys the previous rig first, then clones a prefab named from gender and facing; for
    /// example a male shopkeeper seen from behind loads "shop_keeper_male_back", and a null
    /// shopkeeper falls back to female. SetParent with false keeps the local values, which are then
    /// set to scale 34, z -150, and a further -5 along the rig's own z.
    /// </summary>
    void InitShopkeeper(Shopkeeper shopkeeper)
    {
      if(_shopkeeperParts != null)
      {
        Utils.DestroyChildren(hdRoot);
      }

      string gender = shopkeeper == null ? "female" : (shopkeeper.gender == "m") ? "male" : "female" ;
      string frontOrBack = _isFront ? "_front" : "_back";
      SkeletonAnimation go = Game.instance.assets.CloneGameObject<SkeletonAnimation>("shop_keeper_" + gender + frontOrBack);
      _shopkeeperParts = go.GetComponent<ShopkeeperPartsContainer>();
      _shopkeeperParts.shopKeeper = shopkeeper;
      _shopkeeperParts.transform.SetParent(hdRoot.transform, false);
      _shopkeeperParts.transform.localScale = new Vector3(34, 34, 1);
      _shopkeeperParts.transform.localPosition = new Vector3(_shopkeeperParts.transform.localPosition.x, _shopkeeperParts.transform.localPosition.y, -150);
      _shopkeeperParts.transform.localRotation = new Quaternion(_shopkeeperParts.transform.localRotation.x,-180,_shopkeeperParts.transform.localRotation.z, _shopkeeperParts.transform.localRotation.w);;
      _shopkeeperParts.transform.Translate(0, 0, -5);
      _shopkeeperParts.ScaleSorting(-25);
      DetailShopkeeperCustomizationControl.Clear();
    }

    /// <summary>
    /// Does nothing unless the tab is toggled. In part mode each part type whose family name exists
    /// in the data is listed cheapest first; in color mode five fixed color families are listed.
    /// </summary>
    void UpdateList()
    {
      if(!tabButton.isToggled)
      {
        return;
      }

      listView.DeleteAll();

      if(_modes.Count > 0)
      {
        foreach(ShopkeeperPartsContainer.PartTypes eachPart in _modes)
        {
          if(!Game.instance.data.ShopkeeperCustomizationsByFamily.ContainsKey(ShopkeeperPartsContainer.partTypeToName[eachPart]))
          {
            continue;
          }

          List<ShopkeeperCustomizationData> customData = Game.instance.data.ShopkeeperCustomizationsByFamily[ShopkeeperPartsContainer.partTypeToName[eachPart]].OrderBy(x => x.cost).ToList();

          foreach(ShopkeeperCustomizationData curData in customData)
          {
            // Gender "x" fits both; an "f" item is skipped for a shopkeeper whose gender is "m".
            if(curData.gender != "x" && Game.instance.user.Shopkeeper.gender != curData.gender)
            {
              continue;
            }

            // An item of level 10 is hidden from a level 8 user unless the shopkeeper has already
            // unlocked it.
            if(curData.level > Game.instance.user.Level && !Game.instance.user.Shopkeeper.IsCustomizationUnlocked(curData))
            {
              continue;
            }


            listView.AddItem(new DetailShopkeeperCustomizationControl.Info(curData,ShopkeeperPartsContainer.PartColor.Invalid, _shopkeeperParts));
          }
        }
      }
      else
      {
        AddColorsToListView(Game.instance.data.ShopkeeperCustomizationsByFamily["color_skin"], ShopkeeperPartsContainer.PartColor.Skin);
        AddColorsToListView(Game.instance.data.ShopkeeperCustomizationsByFamily["color_hair"], ShopkeeperPartsContainer.PartColor.Hair);
        AddColorsToListView(Game.instance.data.ShopkeeperCustomizationsByFamily["color_shirt"], ShopkeeperPartsContainer.PartColor.Shirt);
        AddColorsToListView(Game.instance.data.ShopkeeperCustomizationsByFamily["color_pants"], ShopkeeperPartsContainer.PartColor.Pants);
        AddColorsToListView(Game.instance.data.ShopkeeperCustomizationsByFamily["color_eyes"], ShopkeeperPartsContainer.PartColor.Eyes);
      }

    }

    /// <summary>
    /// Sorts by cost and skips entries with a null uid or a level above the user's; unlike parts,
    /// unlocking does not make a higher-level color visible.
    /// </summary>
    void AddColorsToListView(List<ShopkeeperCustomizationData> data, ShopkeeperPartsContainer.PartColor partColor)
    {
      List<ShopkeeperCustomizationData> colorsLimit = data.OrderBy(x => x.cost).ToList();
      foreach(ShopkeeperCustomizationData eachColor in colorsLimit)
      {
        if(eachColor.uid == null || Game.instance.user.Level < eachColor.level)
        {
          continue;
        }
        listView.AddItem(new DetailShopkeeperCustomizationControl.Info(eachColor, partColor, _shopkeeperParts));
      }
    }

    void OnEyewear()
    { //Face and Tattoo
      _modes.Clear();
      _modes.Add(ShopkeeperPartsContainer.PartTypes.Face);
      _modes.Add(ShopkeeperPartsContainer.PartTypes.Tattoo);
      UpdateAfterFilterChange();
    }

    void OnHat()
    { //Hat
      _modes.Clear();
      _modes.Add(ShopkeeperPartsContainer.PartTypes.Hat);
      UpdateAfterFilterChange();
    }

    void OnCape()
    { //Cape and wings
      _modes.Clear();
      _modes.Add(ShopkeeperPartsContainer.PartTypes.Cape);
      _modes.Add(ShopkeeperPartsContainer.PartTypes.Wings);
      UpdateAfterFilterChange();
    }

    void OnColor()
    { // Colors
      _modes.Clear();
      UpdateAfterFilterChange();
    }

    void OnArms()
    {
      _modes.Clear();
      _modes.Add(ShopkeeperPartsContainer.PartTypes.leftArm);
      UpdateAfterFilterChange();
    }

    /// <summary>
    /// Shared by all five category handlers after they replace _modes: refreshes the rig, calls the
    /// item control's static Clear, then rebuilds the list.
    /// </summary>
    void UpdateAfterFilterChange()
    {
      _shopkeeperParts.UpdateShopkeeperParts();
      DetailShopkeeperCustomizationControl.Clear();
      UpdateList();
    }

    /// <summary>
    /// Acts only when the selected Info has data and is toggled down; otherwise the buy button is
    /// disabled. A free item (cost 0) counts as unlocked, so it is never bought, only equipped.
    /// </summary>
    void OnObjectSelected()
    {
      DetailShopkeeperCustomizationControl.Info info = listView.SelectedObject as DetailShopkeeperCustomizationControl.Info;
      currentPartColor = info.partColor;
      if(info.customizationData != null && info.toggleDown)
      {
        currentCustomization = info.customizationData;
        bool unlocked = Game.instance.user.Shopkeeper.IsCustomizationUnlocked(currentCustomization) || currentCustomization.cost == 0;
        // Buying is offered only for a locked item and only when CanBuyCustomizations allows it.
        buyButton.interactable = !unlocked && Game.instance.user.CanBuyCustomizations();

        if(unlocked)
        {
          if(currentPartColor != ShopkeeperPartsContainer.PartColor.Invalid)
          {
            _shopkeeperParts.ChangeColor(currentPartColor, currentCustomization.uid);
          }
          Equip();
        }
		}
		else
		{
			buyButton.interactable = false;
		}
    }

    /// <summary>
    /// Equips without gems, so the gem prediction is 0; an item with a null uid is not sent.
    /// </summary>
    void Equip()
    {
      if(currentCustomization.uid == null)
      {
        return;
      }

      _command.Send("command", "EquipShopkeeperCustomization",
        "uid", currentCustomization.uid,
        "useGems", false,
      "gemsPrediction", 0);
    }

    /// <summary>
    /// The price is the cost, doubled below the item's level: cost 50, item level 5, user level 3
    /// gives 100 gems. It logs the uid and price, sends the equip with useGems true, then disables
    /// buy so the same selection cannot send a second purchase.
    /// </summary>
    void UnlockAndEquip()
    {
      long gems = currentCustomization.cost;
      //If user's level is lower than the customization limit they have to pay double its price
      if(Game.instance.user.Level < currentCustomization.level)
      {
        gems *= 2;
      }

      if(currentCustomization.uid == null)
      {
        return;
      }
      Analytics.LogEvent("Gems:Purchase:ShopkeeperCustomization:" + currentCustomization.uid + ":" + gems);
      _command.Send("command", "EquipShopkeeperCustomization",
        "uid", currentCustomization.uid,
        "useGems", true,
      "gemsPrediction", gems);
      buyButton.interactable = false;

    }

    /// <summary>
    /// Computes the same price as UnlockAndEquip. An already unlocked item does nothing here; with
    /// too few gems the missing-gems popup shows, otherwise the confirm dialog opens and only a
    /// Confirm result buys.
    /// </summary>
    void OnBuy()
    {
      bool unlocked = Game.instance.user.Shopkeeper.IsCustomizationUnlocked(currentCustomization) || currentCustomization.cost == 0;

      long gems = currentCustomization.cost;
      //If user's level is lower than the customization limit they have to pay double its price
      if(Game.instance.user.Level < currentCustomization.level)
      {
        gems *= 2;
      }

      //Flow: Available => Purchase => Unlock and Equip
      if(!unlocked )
      {
        if (Game.instance.user.Gems >= gems)
        {
          confirmControl.gameObject.SetActive (true);
          confirmControl.Init(result_ =>
            {
              if (result_ == ConfirmGemsPurchaseControl.DialogResult.Confirm)
              {
                UnlockAndEquip();
              }
            });
        }
        else
        {
          PopupUtils.MissingGemsShow(false);
        }
      }
    }


    /// <summary>
    /// Rebuilding through UpdateUI loads the prefab for the new facing, and in User mode also
    /// rebuilds the list.
    /// </summary>
    void OnFlip()
    {
      _isFront = !_isFront;
      UpdateUI();
    }

    /// <summary>
    /// Sends the gender change only when the gender differs; OnMale and OnFemale leave the view
    /// refresh to the gender onChange handler registered in Start.
    /// </summary>
    void OnMale()
    {
      if(Game.instance.user.Shopkeeper.gender.value == "f")
      {
        _command.Send("command", "ChangeShopkeeperGender");
      }
    }

    void OnFemale()
    {
      if(Game.instance.user.Shopkeeper.gender.value == "m")
      {
        _command.Send("command", "ChangeShopkeeperGender");
      }
    }
  }
}
