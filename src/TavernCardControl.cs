/*
 * Fills one tavern card with either an adventure or a hero quest, depending on the type of the
 * bound data. OnUpdateUI first reads any active city QuestTime boost, then shows the card as
 * locked, current, or done. In each case it sets visibility, the selection button, the shortened
 * duration and the reward preview. Initialize and Shutdown add and remove the selection listener
 * as a pair. OnSelection marks the card selected and plays a location or menu sound.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor {
    public class TavernCardControl : CardControl
    {
        /// <summary>
        /// Loads the adventure image by adventure uid, or the hero's head texture for quests.
        /// </summary>
        public ImageLoader questImage;

        public TMPro.TextMeshProUGUI unknownText;

        public TMPro.TextMeshProUGUI questName;
        public TMPro.TextMeshProUGUI questTime;

        /// <summary>
        /// Font materials for questTime: boostedMaterial when a non-zero QuestTime boost shortened
        /// the duration, unboostedMaterial otherwise.
        /// </summary>
        public Material boostedMaterial;
        public Material unboostedMaterial;

        //adventure
        public RectTransform adventureRewardContent;

        // quest
        public RectTransform questPanel;
        public RectTransform questRewardPanel;
        public Image questReward;
        public RectTransform questRewardContent;
        /// <summary>
        /// The item control cloned for the most recent Item or Recipe quest reward. It is parented
        /// under questRewardContent, which is cleared on each refresh.
        /// </summary>
        ItemControl questRewardControl;
        public TMPro.TextMeshProUGUI questRewardQty;
        public TMPro.TextMeshProUGUI questLevel;

        public RectTransform questContent;

        public Image background;
        public Color disabledColor;

        public Sprite interogationMark;

        public ItemControl itemPrefab;

        /// <summary>
        /// Null unless the bound data is an AdventureData. OnUpdateUI treats any other data as a
        /// quest.
        /// </summary>
        public AdventureData adventureData
        {
            get { return data is AdventureData ? data as AdventureData : null; }
        }

        public QuestData questData
        {
            get { return data is QuestData ? data as QuestData : null; }
        }

        protected override void Initialize()
        {
            base.Initialize();
            selectionButton.onClick.AddListener(OnSelection);
        }

        /// <summary>
        /// Undoes Initialize's listener and destroys the cloned adventure reward items.
        /// </summary>
        protected override void Shutdown()
        {
            base.Shutdown();
            selectionButton.onClick.RemoveListener(OnSelection);
            Utils.DestroyChildren(adventureRewardContent, true);
        }

        protected override void OnUpdateUI()
        {
            background.color = Color.white;
            unknownText.color = disabledColor;
            // Keeps the value of the last QuestTime entry found across all active boosts with
            // improvement data. A boost of 0.25 turns a 3600 s duration into 3600 * (1 - 0.25) =
            // 2700 s.
            float boost = 0;
            foreach(CityBoost b in Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null))
            {
                foreach(BoostData bd in b.improvementData.collectives)
                {
                    if(bd.collectiveBoostType == BoostData.CollectiveBoostType.QuestTime)
                    {
                        boost = (float)bd.val;
                    }
                }
            }

            if (adventureData != null)
            {
                questImage.LoadAsync(adventureData.uid);
                questPanel.gameObject.SetActive(false);
                adventureRewardContent.gameObject.SetActive(true);

                // An adventure counts as unlocked only when its uid is in the user's "adventures"
                // modifier list.
                List<object> userAdventures = Game.instance.user.Modifier.value["adventures"] as List<object>;
                name = adventureData.uid + "Card";
                if (userAdventures.Contains(adventureData.uid))
                {
                    unknownText.gameObject.SetActive(false);
                    questContent.gameObject.SetActive(true);
                    questRewardPanel.gameObject.SetActive(true);
                    questImage.gameObject.SetActive(true);
                    selectionButton.interactable = true;
                    questName.text = adventureData.name;
                    questTime.text = Utils.FormatTimeSpan(TimeSpan.FromSeconds(adventureData.duration * (1-boost)));
                    if (boost != 0)
                    {
                        questTime.fontSharedMaterial = boostedMaterial;
                    }
                    else
                    {
                        questTime.fontSharedMaterial = unboostedMaterial;
                    }

                    // Clears the previous reward items first so that repeated refreshes show a
                    // single reward.
                    Utils.DestroyChildren(adventureRewardContent, true);
                    AdventureRewardData ard = Game.instance.user.FindAdventureRewardData(adventureData.uid);
                    ItemData itemData = Game.instance.data.FindItem(ard.uid);
                    ItemControl itemControl = Control.Clone(itemPrefab, true);
                    itemControl.data = itemData;
                    itemControl.SetParent(adventureRewardContent);
                }
                else
                {
                    // Locked adventure: dims the card, shows the unknown text and blocks
                    // selection.
                    background.color = disabledColor;
                    unknownText.gameObject.SetActive(true);
                    questContent.gameObject.SetActive(false);
                    selectionButton.interactable = false;
                }
            }
            else
            {
                adventureRewardContent.gameObject.SetActive(false);

                Customer hero = Game.instance.user.FindCustomerByUid(questData.hero);

                if (hero != null)
                {
                    // The hero's Story compared with the quest index picks the state. Story below
                    // index means locked, equal means the current quest, and above means already
                    // done.
                    if (hero.Story >= questData.index)
                    {
                        questImage.LoadAsync(hero.headTextureName);
                        unknownText.gameObject.SetActive(false);
                        questContent.gameObject.SetActive(true);
                        questPanel.gameObject.SetActive(true);
                        questRewardPanel.gameObject.SetActive(true);
                        questImage.gameObject.SetActive(true);

                        questName.text = Game.instance.text.GetQuestsText(questData);

                        questLevel.text = questData.level.ToString();
                        // Shown red when the hero's level is below the quest's required level.
                        questLevel.color = hero.Level.value >= questData.level ? Color.white : Color.red;

                        QuestRewardData questRewardData = Game.instance.data.FindQuestRewardData(questData.uid);

                        // Cleared up front so reward types without a quantity leave no stale text.
                        questRewardQty.text = string.Empty;

                        // The plain icon is used only for Gold and Gems. Item and Recipe rewards
                        // show a cloned item control instead.
                        questReward.gameObject.SetActive(questRewardData.type == QuestRewardData.Type.Gold || questRewardData.type == QuestRewardData.Type.Gems);

                        Utils.DestroyChildren(questRewardContent, true);

                        switch (questRewardData.type)
                        {
                            case QuestRewardData.Type.Gold:
                                questReward.sprite = Game.instance.assets.GetTexture("icon_coin");
                                questRewardQty.text = questRewardData.qty.ToString();
                                break;
                            case QuestRewardData.Type.Gems:
                                questReward.sprite = Game.instance.assets.GetTexture("icon_gem");
                                // Gems get a "+" prefix; Gold shows the bare number.
                                questRewardQty.text = string.Format("+{0}", questRewardData.qty.ToString());
                                break;
                            case QuestRewardData.Type.Item:
                                ItemData itemData = Game.instance.data.FindItem(questRewardData.uid);

                                questRewardControl = Clone(itemPrefab, true);
                                questRewardControl.data = itemData;
                                questRewardControl.SetParent(questRewardContent);

                                questRewardQty.text = questRewardData.qty.ToString();

                                break;
                            case QuestRewardData.Type.Recipe:
                                itemData = Game.instance.data.FindItem(questRewardData.uid);

                                questRewardControl = Clone(itemPrefab, true);
                                questRewardControl.data = itemData;
                                questRewardControl.SetParent(questRewardContent);
                                // Recipe rewards show localized text in place of a quantity.
                                questRewardQty.text = Game.instance.text.GetText("roulette_recipe");
                                break;
                        }

                        // Only the current quest, where index equals Story, can be selected and
                        // shows its boosted duration.
                        if (questData.index == hero.Story)
                        {
                            selectionButton.interactable = true;
                            TimeSpan ts = TimeSpan.FromSeconds(questData.duration * (1-boost));
                            questTime.text = Utils.FormatTimeSpan(ts);
                            if(boost!= 0)
                            {
                                questTime.fontSharedMaterial = boostedMaterial;
                            } else
                            {
                                questTime.fontSharedMaterial = unboostedMaterial;
                            }
                        }
                        else
                        {
                            // A done quest shows "done" text and hides its reward and image.
                            selectionButton.interactable = false;
                            questTime.text = Game.instance.text.GetText("done");
                            background.color = disabledColor;
                            questRewardPanel.gameObject.SetActive(false);
                            questImage.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        // Quest not yet reached: same locked look as an unknown hero, and the
                        // quest panel is hidden as well.
                        background.color = disabledColor;
                        unknownText.gameObject.SetActive(true);
                        questContent.gameObject.SetActive(false);
                        questPanel.gameObject.SetActive(false);
                        selectionButton.interactable = false;
                    }
                }
                else
                {
                    background.color = disabledColor;
                    unknownText.gameObject.SetActive(true);
                    questContent.gameObject.SetActive(false);
                    selectionButton.interactable = false;
                }
            }
        }

        /// <summary>
        /// Sets the card as selected and plays a sound. Five adventure uids play a sound under a
        /// different key; any other adventure plays the key equal to its uid, and quests play the
        /// menu-open sound.
        /// </summary>
        void OnSelection()
        {
            selected = true;
  
            if(adventureData != null)
            {
                switch (adventureData.uid){
                    case "forbiddenmeadow":
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "orcishvalley");
                        break;
                    case "gloomymanor":
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "desertofdoom");
                        break;
                    case "unholyland":
                         Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "catacombs");
                        break;
                    case "heretictemple":
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "pyramid");
                        break;
                    case "hellishabyss":
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, "dragonsnest");
                        break;
                    default:
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, adventureData.uid);
                        break;
                }
            } else
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
            }

        }
    }
}
