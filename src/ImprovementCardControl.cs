/*
 * Shows one city improvement as a card in one of three states, chosen from the user's city lists:
 * an investable next level, a capped current level, or an unknown greyed-out card. Initialize and
 * Shutdown pair the selection listener, and Shutdown also clears spawned children. OnUpdateUI
 * rebuilds the whole card from data. Clicking the selection button marks the card selected.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public class ImprovementCardControl : CardControl
  {
    public RectTransform improvementImagePrefabRoot;
    public Image improvementImage;
    public TextMeshProUGUI improvementName;
    public TextMeshProUGUI levelProgressText;
    public Slider levelProgress;

    public RectTransform improvementContent;

    public RectTransform unavailableContent;
    public TextMeshProUGUI unavailableText;

    public RectTransform unknownContent;

    public TextMeshProUGUI goldText;
    public Image goldImage;

    public Material grayScale;
    public Image backgroundImage;

    public ImprovementUnlockControl improvementUnlockPrefab;

    public ImprovementCardControl()
    {
    }

    /// <summary>
    /// The cast uses as, so this is null whenever data is not an ImprovementData.
    /// </summary>
    private ImprovementData improvementData
    {
      get { return (data as ImprovementData); }
    }

    protected override void Initialize()
    {
      base.Initialize();

      selectionButton.onClick.AddListener(OnSelection);
    }

    protected override void Shutdown()
    {
      base.Shutdown();

      selectionButton.onClick.RemoveListener(OnSelection);

      Utils.DestroyChildren(improvementImagePrefabRoot, true);
      Utils.DestroyChildren(improvementContent, true);
    }

    protected override void OnUpdateUI()
    {
      // Clears the previous model prefab first, since OnUpdateUI can run repeatedly on the same
      // card.
      Utils.DestroyChildren(improvementImagePrefabRoot, true);

      List<string> nextImprovementsUid = Game.instance.user.City.nextImprovementsUid;
      List<string> currentImprovementsUid = Game.instance.user.City.currentImprovementsUid;

      // A uid found in either the next or the current list is known; anything else falls to the
      // greyed-out unknown branch.
      if (nextImprovementsUid.Contains(improvementData.uid) || currentImprovementsUid.Contains(improvementData.uid))
      {
        backgroundImage.material = null;
        unknownContent.gameObject.SetActive(false);
         improvementImage.gameObject.SetActive(true);
        levelProgress.gameObject.SetActive(true);

        improvementImage.sprite = Game.instance.assets.GetTexture("building_" + improvementData.family);
        improvementName.text = Game.instance.data.FindImprovementName(improvementData);

        if (improvementImage.sprite != null)
        {
          // Copies the sprite's texture onto the image material so it draws the same building.
          improvementImage.material.mainTexture = improvementImage.sprite.texture;
        }

        // If the asset lookup returns a family-specific "_Card" prefab, it replaces the flat
        // image; otherwise the sprite stays visible.
        GameObject imagePrefab = Game.instance.assets.CloneGameObject(improvementData.family + "_Card");

        if (imagePrefab != null)
        {
          imagePrefab.transform.SetParent(improvementImagePrefabRoot, false);
          improvementImage.gameObject.SetActive(false);
        }
        else
        {
          improvementImage.gameObject.SetActive(true);
        }

        // Only next improvements can be invested in; a uid found only in the current list shows as
        // capped.
        if (nextImprovementsUid.Contains(improvementData.uid))
        {
          improvementContent.gameObject.SetActive(true);
          unavailableContent.gameObject.SetActive(false);
          goldImage.gameObject.SetActive(true);
          selectionButton.interactable = true;

          ImprovementData previousData = Game.instance.user.City.GetPreviousImprovementData(improvementData);
          levelProgress.minValue = 0;
          // The slider spans only this level's share: with amount 500 and a previous amount of 300
          // the maximum is 200. With no previous level, the full amount is used.
          levelProgress.maxValue = (previousData == null ? improvementData.amount : improvementData.amount - previousData.amount);

          // The quick amount is 2% of the span, rounded and capped at what remains. With max 200
          // and value 190 it stays 4; with value 198 it becomes 2.
          float quickValue = Mathf.Round(levelProgress.maxValue * 0.02f);
          quickValue = (levelProgress.value + quickValue > levelProgress.maxValue ? levelProgress.maxValue - levelProgress.value : quickValue);
          goldText.text = Utils.FormatNumber(Mathf.RoundToInt(quickValue), ',');

          // Unlocks are rebuilt on each update, and only the first one is shown.
          Utils.DestroyChildren(improvementContent, true);
          var unlocks = Game.instance.data.FindImprovementUnlocks(improvementData);

          if (unlocks != null && unlocks.Count > 0)
          {
            ImprovementUnlockControl unlock = Clone(improvementUnlockPrefab, true);
            unlock.data = new ImprovementUnlockControl.UnlockInfo(unlocks[0], false);
            unlock.SetParent(improvementContent);
          }

          // Subtracts the previous level's amount so the slider shows progress within this level:
          // 350 invested with a previous amount of 300 shows 50 of 200.
          if (previousData != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family))
          {
            levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family) - previousData.amount;
          }
          else if (Game.instance.user.City.investments.ContainInvestment(improvementData.family))
          {
            levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family);
          }
          else
          {
            levelProgress.value = 0;
          }

          // The displayed level is the data level minus one.
          levelProgressText.text = (improvementData.level - 1).ToString();
        }
        else
        {
          improvementContent.gameObject.SetActive(false);
          unavailableContent.gameObject.SetActive(true);
          selectionButton.interactable = false;

          // A capped level shows a full slider (1 of 1) with no gold price.
          levelProgress.minValue = 0;
          levelProgress.maxValue = 1;
          levelProgress.value = 1;
          levelProgressText.text = (improvementData.level - 1).ToString();
          goldText.text = string.Empty;
          goldImage.gameObject.SetActive(false);
          unavailableText.text = Game.instance.text.GetText("building_level_capped");
        }
      }
      else
      {
        // Unknown improvements get the grayscale material and hide everything except
        // unknownContent.
        selectionButton.interactable = false;

        backgroundImage.material = grayScale;
        unknownContent.gameObject.SetActive(true);
         improvementImage.gameObject.SetActive(false);
        levelProgress.gameObject.SetActive(false);
        unavailableContent.gameObject.SetActive(false);
        improvementContent.gameObject.SetActive(false);
        improvementName.text = string.Empty;
        goldText.text = string.Empty;
        goldImage.gameObject.SetActive(false);
      }
    }

    private void OnInfo()
    {
    }

    private void OnSelection()
    {
        // Sets the inherited selected property; this is the card's only response to a click.
        selected = true;
    }
  }
}
