/*
 * Mayor settings panel for the user's city: a minimum player level set with plus/minus buttons, a
 * private toggle, and a preferred building cycled with arrow buttons. The minimum level is kept in
 * the text of minPlayerLevelText and parsed back through minPlayerLevel. Changes to it are sent to
 * the server only once, in OnDestroy, and only if flagged, while City.minLevel is also set locally
 * as it changes. Arrow changes write City.mayorPick at once, and this class sends no command for
 * them. Private means a minimum level of 0.
 */
using TMPro;
using System;
using System.Linq;
using Random=UnityEngine.Random;
using System.Collections.Generic;
using JsonFx.Json;
using Facebook;
using FB = Facebook.Unity.FB;
using Facebook.Unity;
using UnityEngine.UI;

namespace Bellanor
{
  public class DetailShopkeeperMayorControl : Control
  {
    public TextMeshProUGUI cityName;
    public TextMeshProUGUI minPlayerLevelTitle;
    public TextMeshProUGUI minPlayerLevelText;
    public ButtonController addButton;
    public ButtonController minusButton;
    public TextMeshProUGUI privateTitle;
    public ButtonToggleController privateButton;
    public TextMeshProUGUI preferredBuildingTitle;
    public TextMeshProUGUI preferredBuilding;
    public ImageLoader buildingImage;
    public ButtonController leftArrowButton;
    public ButtonController rightArrowButton;
    ServerCommand _command = new ServerCommand();
    int minPlayerLevelAmount;
    bool privateOnOff;
    List<ImprovementData> buildingsData = new List<ImprovementData> ();
    /// <summary>
    /// The label text is the only storage; text that fails to parse reads as 0. The setter writes
    /// only when the value differs.
    /// </summary>
    long minPlayerLevel
    {
      get
      {
        try
        {
          return Convert.ToInt64(minPlayerLevelText.text);
        }
        catch
        {
          return 0;
        }
      }
      set
      {
        if(minPlayerLevel != value)
          minPlayerLevelText.text = value.ToString();
      }
    }


    /// <summary>
    /// Set by every level or private change and read in OnDestroy to decide whether to send the
    /// level.
    /// </summary>
    bool minPlayerLevelHasChanged;
    ImprovementData mayorPick;
    /// <summary>
    /// Position of the preferred building in buildingsData. It is -1 when IndexOf finds no match,
    /// which disables both arrows, and it stays 0 when no pick is found, so the arrows start from
    /// the first building.
    /// </summary>
    int mayorPickIndex;

    /// <summary>
    /// Builds buildingsData before looking up the mayor pick in it. The pick is resolved to the
    /// family's next improvement first, then to the current improvement data.
    /// </summary>
    protected override void Start()
    {
      base.Start();

      addButton.onClick.AddListener(OnAdd);
      minusButton.onClick.AddListener(OnMinus);
      privateButton.onToggled += OnPrivate;
      leftArrowButton.onClick.AddListener(OnLeftArrow);
      rightArrowButton.onClick.AddListener(OnRightArrow);

      minPlayerLevelTitle.text = Game.instance.text.GetText("min_player_level");
      privateTitle.text = Game.instance.text.GetText("private");
      preferredBuildingTitle.text = Game.instance.text.GetText("preferred_building");
      cityName.text = Game.instance.user.City.name;
      minPlayerLevelText.text = Game.instance.user.City.minLevel.ToString();
      // A city minimum level of 0 means private, which also disables the plus and minus buttons.
      privateButton.isToggled = ( Game.instance.user.City.minLevel == 0 );
      privateButton.text = privateButton.isToggled ? Game.instance.text.GetText( "on" ) : Game.instance.text.GetText( "off" );
      addButton.interactable = !privateButton.isToggled;
      minusButton.interactable = !privateButton.isToggled;
      UpdateBuildingsData ();
      if( !string.IsNullOrEmpty( Game.instance.user.City.mayorPick ) )
      {
        buildingImage.LoadAsync("icon_building_" + Game.instance.user.City.mayorPick);
        mayorPick = Game.instance.user.City.GetNextFamilyImprovementData( Game.instance.user.City.mayorPick );
        if( mayorPick == null )
        {  
          mayorPick = Game.instance.user.City.GetImprovementData( Game.instance.user.City.mayorPick );
          if( mayorPick != null )
          {
            preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(mayorPick));
            mayorPickIndex = buildingsData.IndexOf(mayorPick);
          }
        }
        else
        {
          preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(mayorPick));
          mayorPickIndex = buildingsData.IndexOf(mayorPick);
        }
      }
    }

    /// <summary>
    /// Sends SetCityMinLevel with the value parsed from the label and mirrors it on the local city.
    /// </summary>
    protected override void OnDestroy()
    {
      addButton.onClick.RemoveListener(OnAdd);
      minusButton.onClick.RemoveListener(OnMinus);
      privateButton.onToggled -= OnPrivate;
      leftArrowButton.onClick.RemoveListener(OnLeftArrow);
      rightArrowButton.onClick.RemoveListener(OnRightArrow);

      if(minPlayerLevelHasChanged)
      {
        _command.Send("command", "SetCityMinLevel", "minLevel", minPlayerLevel);
        Game.instance.user.City.minLevel.Set(minPlayerLevel);
      }
    }

    /// <summary>
    /// Clamped after the increment, so 40 goes to 41 and back to 40.
    /// </summary>
    void OnAdd()
    {
      minPlayerLevel++;
      if(minPlayerLevel > 40)  minPlayerLevel = 40;
      minPlayerLevelHasChanged = true;
    }

    /// <summary>
    /// The lower bound is 1, so 0 can only be reached through the private toggle.
    /// </summary>
    void OnMinus()
    {
      minPlayerLevel--;
      if(minPlayerLevel < 1) minPlayerLevel = 1;
      minPlayerLevelHasChanged = true;
    }

    /// <summary>
    /// On sets the level to 0 and locks the buttons, off resets it to 1 and unlocks them; both set
    /// City.minLevel locally and flag the change for OnDestroy.
    /// </summary>
    void OnPrivate()
    {
      if(privateButton.isToggled)
      {
        privateButton.text = Game.instance.text.GetText("on");
        addButton.interactable = false;
        minusButton.interactable = false;
        Game.instance.user.City.minLevel.Set(0);
        minPlayerLevel = 0;
      }
      else
      {
        addButton.interactable = !privateButton.isToggled;
        minusButton.interactable = !privateButton.isToggled;
        privateButton.text = Game.instance.text.GetText("off");
        Game.instance.user.City.minLevel.Set(1);
        minPlayerLevel = 1;

      }
      minPlayerLevelHasChanged = true;
    }

    /// <summary>
    /// Wraps around: with 4 buildings, index 0 moves to 3. The family is stored as mayorPick and
    /// used as the icon key.
    /// </summary>
    void OnLeftArrow()
    {
      if( mayorPickIndex != -1 )
      {  
        mayorPickIndex -= 1;
        if (mayorPickIndex < 0)
        {
          mayorPickIndex = buildingsData.Count - 1;
        }
        Game.instance.user.City.mayorPick.Set(buildingsData[mayorPickIndex].family);
        buildingImage.LoadAsync("icon_building_" + Game.instance.user.City.mayorPick);
        preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(buildingsData[mayorPickIndex]));
      }
    }

    /// <summary>
    /// Wraps past the last building back to index 0.
    /// </summary>
    void OnRightArrow()
    {
      if( mayorPickIndex != -1 )
      {  
        mayorPickIndex += 1;
        if (mayorPickIndex >= buildingsData.Count)
        {
          mayorPickIndex = 0;
        }
        Game.instance.user.City.mayorPick.Set(buildingsData[mayorPickIndex].family);
        buildingImage.LoadAsync("icon_building_" + Game.instance.user.City.mayorPick);
        preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(buildingsData[mayorPickIndex]));
      }
    }

    /// <summary>
    /// Next improvements come first. A current improvement is added only when no entry of its
    /// family is in the list yet.
    /// </summary>
    void UpdateBuildingsData()
    {
      buildingsData.Clear();
      foreach(string eachNextImprovement in Game.instance.user.City.nextImprovementsUid)
      {
        buildingsData.Add(Game.instance.data.Improvements[eachNextImprovement]);
      }
      foreach(string eachCurrentImprovement in Game.instance.user.City.currentImprovementsUid)
      {
        ImprovementData currentImprovement = Game.instance.data.Improvements[eachCurrentImprovement];
        if(buildingsData.SingleOrDefault(x => x.family == currentImprovement.family) == null)
        {
          buildingsData.Add(currentImprovement);
        }
      }

    }
  }
}
