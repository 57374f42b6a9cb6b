/*
 * Drives one hero slot of a party panel, with sibling slots sharing a QuestInfo held in data: slot
 * 0 is the leader and higher questerIndex values are companions. Two modes are served, chosen by
 * whether QuestInfo carries adventure data or quest data. Adventure slots let the player pick and
 * remove heroes, while quest slots resolve heroes from companion fields and offer to equip a
 * required item. Start wires buttons and QuestInfo events, and boss and quester events call
 * UpdateUI, whose OnUpdateUI override rebuilds the slot through UpdateAdventure or UpdateQuest
 * followed by UpdateCommon. The hero's card body is loaded asynchronously and kept until its asset
 * name changes or the slot is unloaded.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using System;
using System.Linq;

namespace Bellanor {
public class QuesterControl : ObjectControl
{
    /// <summary>
    /// Position of this slot in the party; 0 is the leader, and the value also selects the
    /// "companion" + index field of quest data and the unlock level of a locked slot.
    /// </summary>
    public int questerIndex { get; set; }

    public RectTransform lockedSection;
    public TextMeshProUGUI leaderLevelUnlockText;
    public ButtonController heroSelectionButton;
    public ButtonController heroCardButton;
    public TextMeshProUGUI addHeroText;

    public RectTransform heroSection;
    public ButtonController heroRemoveButton;
    public RectTransform heroPrefabHolder;

    public RectTransform questContent;
    public Button questButton;
    public TextMeshProUGUI questItemName;
    public Material[] qualities;
    public RectTransform questItemContent;
    public ItemControl itemPrefab;

    /// <summary>
    /// Created from itemPrefab on the first required-item display and reused on later refreshes.
    /// </summary>
    private ItemControl itemControl;

    public Slider heroCurrentLevel;
    public Slider heroNextLevel;
    public TextMeshProUGUI heroMaxLevelText;
    public Image levelProgressFill;
    public TextMeshProUGUI heroLevelText;

    public RectTransform heroStatusContent;
    public TextMeshProUGUI heroStatusText;

    public Image itemBroken;

    public Material boostedScoreMaterial;
    public Material unboostedScoreMaterial;
    public Material setBonusScoreMaterial;

    public TextMeshProUGUI questSuccess;

    public Material materialRankA;
    public Material materialRankB;
    public Material materialRankC;
    public Material materialRankD;

    /// <summary>
    /// Async load handle of the current card body; null when nothing is loaded or after UnloadBody,
    /// which is how UpdateQuest tells whether a body still needs loading.
    /// </summary>
    private LoadingReference _bodyReference;
    /// <summary>
    /// Set only when a body is loaded with saturation, so UpdateQuest can find and remove the
    /// saturation component later.
    /// </summary>
    private MeshRenderer _bodyMeshRenderer;
    /// <summary>
    /// True while the loaded body shows the hero as unavailable for questing.
    /// </summary>
    private bool _saturateBody;

    // Quest

    private QuestInfo questInfo
    {
        get
        {
            // The as cast yields null if data is not a QuestInfo; the accessors below then throw
            // on use.
            return data as QuestInfo;
        }
    }

    private Quest quest
    {
        get
        {
            return questInfo.quest;
        }
    }

    private AdventureData adventureData
    {
        get
        {
            return questInfo.adventureData;
        }
    }

    private QuestData questData
    {
        get
        {
            return questInfo.questData;
        }
    }

    private bool isLeader
    {
        get
        {
            return questerIndex == 0;
        }
    }

    /// <summary>
    /// Adventure slots unlock up to the leader's maximumQuestCompanions, so with a value of 2
    /// indices 0 to 2 are open and 3 is locked; with no questers yet, every non-leader slot is
    /// locked. Quest slots are open only when the matching companion field exists and holds a
    /// non-empty uid.
    /// </summary>
    public bool isLocked
    {
        get
        {
            if (isLeader)
            {
                return false;
            }

            if (adventureData != null)
            {
                if (questInfo.questers.Count > 0)
                {
                    return questerIndex > questInfo.questers[0].maximumQuestCompanions;
                }
                else
                {
                    return true;
                }
            }
            else if (questData != null)
            {
                if (questerIndex == 0)
                {
                    return false;
                }

                // Reads a field such as companion2 by reflection, so the field naming on QuestData
                // must match questerIndex.
                var fieldInfo = questData.GetType().GetField("companion" + questerIndex);
                return fieldInfo != null ? string.IsNullOrEmpty(fieldInfo.GetValue(questData) as string) : true;
            }

            return true;
        }
    }

    // Common

    public Customer hero
    {
        get
        {
            // Resolves the hero lazily from quest data uids and registers it with QuestInfo once;
            // adventure slots get their hero only through the setter.
            if (_hero == null && questData != null)
            {
                if (questerIndex == 0)
                {
                    _hero = Game.instance.user.FindCustomerByUid(questData.hero);
                }
                else
                {
                    var fieldInfo = questData.GetType().GetField("companion" + questerIndex);
                    _hero = Game.instance.user.FindCustomerByUid(fieldInfo != null ? fieldInfo.GetValue(questData) as string : string.Empty);
                }

                if (_hero != null)
                {
                    questInfo.AddQuester(_hero);
                }
            }
            return _hero;
        }
        set
        {
            // Comparing through the getter may first resolve and register the quest hero before
            // the change is applied.
            if (hero != value)
            {
                var heroA = _hero;
                _hero = value;
                if (heroA != null)
                {
                    questInfo.RemoveQuester(heroA);
                }
                else
                {
                    questInfo.AddQuester(_hero);
                }
            }
        }
    }

    private Customer _hero;

    /// <summary>
    /// False as soon as any party member status reports not alive; with no quest, the party counts
    /// as alive.
    /// </summary>
    private bool isPartyAlive
    {
        get
        {
            if (quest != null)
            {
                foreach (var status in quest.Status)
                {
                    if (!status.alive)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    // Protected

    protected override void Start()
    {
        base.Start();

        // Set before UpdateUI so UpdateAdventure may hide surplus locked slots on this first
        // refresh.
        hasBeenInitialized = true;
        lockedSection.gameObject.SetActive(false);
        leaderLevelUnlockText.text = string.Empty;

        questInfo.onBossChanged += OnBossChange;
        questInfo.onQuestersChange += OnQuestersChange;
        questInfo.onQuestLeaderChange += OnQuestLeaderChange;

        heroSelectionButton.onClick.AddListener(OnSelectHero);
        heroCardButton.onClick.AddListener(OnDetail);
        heroRemoveButton.onClick.AddListener(OnRemoveHero);
        // The quest item button only acts in quest mode, since OnQuestItem reads questData.
        if(questData != null)
            questButton.onClick.AddListener(OnQuestItem);

        UpdateUI();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        UnloadBody();
        questInfo.onBossChanged -= OnBossChange;
        questInfo.onQuestersChange -= OnQuestersChange;
        questInfo.onQuestLeaderChange -= OnQuestLeaderChange;

        heroSelectionButton.onClick.RemoveListener(OnSelectHero);
        heroRemoveButton.onClick.RemoveListener(OnRemoveHero);
        if (questData != null)
            questButton.onClick.RemoveListener(OnQuestItem);
    }

    protected override void OnUpdateUI()
    {
        gameObject.SetActive(true);

        // Cleared each refresh so the rank letter shows only when an XP update sets it again.
        questSuccess.text = string.Empty;

        // Adventure data takes precedence when both are present.
        if (adventureData != null)
        {
            UpdateAdventure();
        }
        else if (questData != null)
        {
            UpdateQuest();
        }

        UpdateCommon();

        // While a forced hero selection is pending, the pick button stays enabled only on the slot
        // whose adventure reward matches the forced reward. This applies only to adventure slots
        // and assumes their reward data is present.
        if(Game.instance.user.ForceSelectHero != null && adventureData != null)
        {
            
            // The result's uid is read directly, so a missing reward record would throw here.
            var adventureReward = Game.instance.user.FindAdventureRewardData(adventureData.uid);
            var enableButton = adventureReward.uid == Game.instance.user.ForceSelectQuestReward;
            heroSelectionButton.interactable = enableButton;

        }
    }
    
    // Callback

    void OnBossChange()
    {
        UpdateUI();
    }

    void OnQuestersChange()
    {
        UpdateUI();
    }

    void OnAdventureFloorChange(object sender, CallbackArg e)
    {
        UpdateUI();
    }

    // User interface

    private void OnSelectHero()
    {
        var viewHeroes = Game.instance.views.ViewCreate<ViewHeroes>();
        viewHeroes.onHeroSelected += OnHeroSelected;
        // Heroes already in any slot are excluded so one hero cannot fill two slots.
        viewHeroes.excludedHeroes = questInfo.questers.Select(x => x.Uid.value).ToList();
        viewHeroes.contextObject = adventureData;
        viewHeroes.ViewShow();
    }

    private void OnHeroSelected(HeroCardControl.CardInfo cardInfo)
    {
        var customer = cardInfo.data as Customer;
        Game.instance.soundManager.PlaySound(eSoundId.eSFX_TavernHeroSelect);
        var viewHeroes = Game.instance.views.GetView<ViewHeroes>();
        // Unsubscribe before closing so a later ViewHeroes reuse does not call this slot again.
        viewHeroes.onHeroSelected -= OnHeroSelected;
        viewHeroes.ViewClose();
        // Assigning through the setter keeps QuestInfo's quester list in step with the slot.
        hero = customer;
    }

    /// <summary>
    /// Quest slots never remove their hero: a locked hero gives an error, an available hero
    /// (QuestAt at or above 0 and cooldown passed) just refreshes, and otherwise the detail view
    /// opens. Adventure slots or empty slots clear the hero instead.
    /// </summary>
    private void OnRemoveHero()
    {
        if (questData != null && hero != null)
        {
            if (!hero.isLocked)
            {
                if (hero.QuestAt >= 0 && hero.LocalNextQuestAt <= DateTime.Now)
                {
                    UpdateUI();
                }
                else
                {
                    OnDetail();
                }
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("hero_not_unlocked", true), InfoPanel.MessageType.Error);
            }
        }
        else
        {
            if (isLeader)
            {
                // Clearing the leader first raises onQuestLeaderChange, and every slot subscribed
                // to this QuestInfo clears its hero through OnQuestLeaderChange.
                Utils.Fire(questInfo.onQuestLeaderChange);
            }
            hero = null;
        }
    }

    private void OnDetail()
    {
        if (hero != null && !hero.isLocked)
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
            var viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
            viewDetail.hero = hero;
            viewDetail.ViewShow();
        }
    }

    private void OnQuestLeaderChange()
    {
        hero = null;
    }

    private void OnQuestItem()
    {
        // Acts only when the hero lacks the required item and is unlocked; the item of the exact
        // type and quality is taken from inventory, and an item already worn in the same slot is
        // unequipped first.
        KeyValuePair<string, long> requiredItem = hero.GetRequiredItem(questData);
        var type = requiredItem.Key;
        var quality = requiredItem.Value;
        if (questData != null && !hero.HasRequiredItem(type, quality) && !hero.isLocked)
        {
            var iip = Game.instance.user.FindInventoryItemProxy(type, quality, 1);
            // if you have the item in your inventory then you can equip
            if (iip != null && iip.Quantity > 0)
            {
                // Maps the item's type to the equipment slot code that must be emptied before the
                // new item goes on.
                string itemTypeToUnequip = GetUnequipType(iip.InventoryItem.itemData.type);
                if (hero.HasEquipedType(itemTypeToUnequip))
                {
                    if (hero.HasBrokenEquipmentByType(itemTypeToUnequip))
                    {
                        // A broken item in that slot is only replaced after the player confirms;
                        // both server commands run inside the confirm callback.
                        PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("broken_items_top", true),
                                Game.instance.text.GetText("broken_item_confirmation_middle", true),
                                Game.instance.text.GetText("confirm", true), string.Empty, () =>
                                {
                                    Game.instance.ServerSend("command", "UnequipHero", "hero", hero.Uid, "equip", itemTypeToUnequip);
                                    Game.instance.ServerSend("command", "EquipHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
                                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
                                }, null, false, true, false);
                    }
                    else
                    {
                        Game.instance.ServerSend("command", "UnequipHero", "hero", hero.Uid, "equip", itemTypeToUnequip);
                        Game.instance.ServerSend("command", "EquipHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
                    }
                }
                else
                {
                    Game.instance.ServerSend("command", "EquipHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
                }
            }
            // if you don't have the item in your inventory, then show a message
            else
            {
                // Builds the quality-qualified item name for the out-of-stock warning.
                ItemData itemData = Game.instance.data.FindItem(requiredItem.Key);
                string itemName = InventoryItem.GetItemName(itemData, requiredItem.Value);
                Game.instance.infoPanel.GetComponent<InfoPanel>().PushMessage(string.Format(Game.instance.text.GetText("warning_not_in_stock", true), itemName), InfoPanel.MessageType.Error);
            }
        }
    }

    /// <summary>
    /// Unlocked slots show either the hero card or the pick button; locked slots show nothing of
    /// the hero.
    /// </summary>
    private void UpdateAdventure()
    {
        if (!isLocked)
        {
            lockedSection.gameObject.SetActive(false);
            if (hero != null)
            {
                heroSelectionButton.gameObject.SetActive(false);
                heroSection.gameObject.SetActive(true);

                LoadBody(hero.data.miniAsset + "Card", false);
                heroLevelText.text = hero.Level.ToString();

                UpdateAdventureXP();
            }
            else
            {
                UnloadBody();
                Utils.DestroyChildren(heroPrefabHolder, true);
                heroSelectionButton.gameObject.SetActive(true);
                // The empty slot's label differs for the leader and companions.
                addHeroText.text = isLeader ? Game.instance.text.GetText("add_leader", true) : Game.instance.text.GetText("add_hero", true);
                heroSection.gameObject.SetActive(false);
            }
        }
        else
        {
            // Only the first locked slot, at maximumQuestCompanions + 1, shows the locked section
            // with its unlock level; further locked slots are hidden once Start has run.
            if (questInfo.questers.Count > 0 && questerIndex == questInfo.questers[0].maximumQuestCompanions + 1)
            {
                lockedSection.gameObject.SetActive(true);

                int levelUnlock = 0;
                // Offsets the slot index by the leader's companion power; for questerIndex 3 and
                // companions 1 the result is 2, which picks companion2Level. Results outside 1 to
                // 5 leave levelUnlock at 0.
                long companion = questerIndex - questInfo.questers[0].leaderPowers.companions;
                if (companion >= 1 && companion <= 5)
                {
                    switch (companion - 1)
                    {
                        case 0:
                            levelUnlock = Game.instance.data.Constants.companion1Level;
                            break;
                        case 1:
                            levelUnlock = Game.instance.data.Constants.companion2Level;
                            break;
                        case 2:
                            levelUnlock = Game.instance.data.Constants.companion3Level;
                            break;
                        case 3:
                            levelUnlock = Game.instance.data.Constants.companion4Level;
                            break;
                        case 4:
                            levelUnlock = Game.instance.data.Constants.companion5Level;
                            // A fifth companion level above the hero level cap can never be
                            // reached, so the slot is hidden.
                            if (levelUnlock > Game.instance.data.Constants.maximumHeroLevel)
                            {
                                gameObject.SetActive(false);
                            }
                            break;
                    }
                }

                // With no unlock level found, the text keeps its previous value, which Start sets
                // empty.
                if (levelUnlock > 0)
                {
                    leaderLevelUnlockText.text = levelUnlock.ToString();
                }
            }
            else if (hasBeenInitialized)
            {
                gameObject.SetActive(false);
            }

            heroSection.gameObject.SetActive(false);
            heroSelectionButton.gameObject.SetActive(false);
            Utils.DestroyChildren(heroPrefabHolder, true);
        }

    }

    private void UpdateAdventureXP()
    {
        heroMaxLevelText.gameObject.SetActive(false);

        if (hero != null)
        {
            // SingleOrDefault throws if two entries share the hero uid, and a missing entry yields
            // the type's default.
            var compiledPowerValues = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);
            var heroPowerInfo = hero.GetHeroPowerInfo(compiledPowerValues);

            var adventureStatus = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);
            // Difficulty score: the adventure score raised to questDifficultyPower, times 100,
            // times the status difficulty multiplier (1 when no status exists), then rounded.
            double score = Quest.GetAdventureScore(adventureData);
            score = Math.Pow(score, Game.instance.data.Constants.questDifficultyPower);
            score *= 100;
            score *= adventureStatus != null ? adventureStatus.GetDifficultyMultiplier(questInfo.isBoss) : 1.0f;
            score = Utils.roundToNiceNumber(score);

            double power = heroPowerInfo.power;
            // Each extra party member adds party_survival to the multiplier; with party_survival
            // 0.1 and three questers, power is scaled by 1.2.
            power *= 1 + compiledPowerValues.party_survival * (questInfo.questers.Count - 1);
            // The rate grows with the square of power over score; with power 900, score 1000 and
            // questEvenSurvivalRate 1.0 it is 0.81, which ranks B.
            double successRate = Math.Pow(power / score, 2) * Game.instance.data.Constants.questEvenSurvivalRate;

            if (successRate >= 0.9)
            {
                questSuccess.text = "A";
                questSuccess.fontSharedMaterial = materialRankA;
            }
            else if (successRate >= 0.75)
            {
                questSuccess.text = "B";
                questSuccess.fontSharedMaterial = materialRankB;
            }
            else if (successRate >= 0.5)
            {
                questSuccess.text = "C";
                questSuccess.fontSharedMaterial = materialRankC;
            }
            else
            {
                questSuccess.text = "D";
                questSuccess.fontSharedMaterial = materialRankD;
            }

            // At the level cap the bar shows full and gray, labelled capped when an unlock exists
            // and max otherwise.
            if (hero.Level >= hero.maxLevel)
            {
                if (hero.unlock != null)
                {
                    heroMaxLevelText.text = Game.instance.text.GetText("capped_level");
                }
                else
                {
                    heroMaxLevelText.text = Game.instance.text.GetText("max_level");
                }

                heroMaxLevelText.gameObject.SetActive(true);
                levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_gray");
                heroCurrentLevel.minValue = 0;
                heroCurrentLevel.maxValue = 1;
                heroCurrentLevel.value = 1;
            }
            else
            {
                // heroCurrentLevel shows present XP and heroNextLevel shows XP after this
                // adventure's reward, both against nextLevelXp.
                heroCurrentLevel.minValue = 0;
                heroCurrentLevel.maxValue = (float)hero.nextLevelXp;
                heroCurrentLevel.value = (float)hero.Xp;
                levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_green_fill");

                heroNextLevel.minValue = 0;
                heroNextLevel.maxValue = (float)hero.nextLevelXp;

                long adventureXp = Quest.GetAdventureXp(adventureData, questInfo.isBoss);
                heroNextLevel.value = (float)hero.Xp + adventureXp;
            }
        }
    }

    /// <summary>
    /// Quest slots without a hero are hidden rather than offering selection.
    /// </summary>
    private void UpdateQuest()
    {
        if (hero != null)
        {
            heroSelectionButton.gameObject.SetActive(false);
            heroSection.gameObject.SetActive(true);

            // The body loads only once; it is desaturated when the hero is locked, has never
            // quested or is on cooldown.
            if (heroPrefabHolder.transform.childCount == 0 && _bodyReference == null)
            {
                LoadBody(hero.data.miniAsset + "Card", hero.isLocked ||
                        hero.QuestAt < 0 || hero.LocalNextQuestAt > System.DateTime.Now);
            }
            else if (_bodyReference != null && _saturateBody && !hero.isLocked && hero.QuestAt >= 0 &&
                    hero.LocalNextQuestAt <= System.DateTime.Now)
            {
                _saturateBody = false;
                Game.Destroy(_bodyMeshRenderer.GetComponent<SpineSaturateMaterialChanger>());
            }

            heroLevelText.text = hero.Level.ToString();

            itemBroken.gameObject.SetActive(hero.HasBrokenItems);

            UpdateQuestXP();
            UpdateQuestItem();
        }
        else
        {
            UnloadBody();
            Utils.DestroyChildren(heroPrefabHolder, true);
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Same rank calculation as UpdateAdventureXP, but from the quest score with no difficulty
    /// multiplier.
    /// </summary>
    private void UpdateQuestXP()
    {
        var compiledPowerValues = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);
        var heroPowerInfo = hero.GetHeroPowerInfo(compiledPowerValues);

        double score = Quest.GetQuestScore(questInfo.questData);
        score = Math.Pow(score, Game.instance.data.Constants.questDifficultyPower);
        score *= 100;
        score = Utils.roundToNiceNumber(score);

        double power = heroPowerInfo.power;
        power *= 1 + compiledPowerValues.party_survival * (questInfo.questers.Count - 1);
        double successRate = Math.Pow(power / score, 2) * Game.instance.data.Constants.questEvenSurvivalRate;

        if (successRate >= 0.9)
        {
            questSuccess.text = "A";
            questSuccess.fontSharedMaterial = materialRankA;
        }
        else if (successRate >= 0.75)
        {
            questSuccess.text = "B";
            questSuccess.fontSharedMaterial = materialRankB;
        }
        else if (successRate >= 0.5)
        {
            questSuccess.text = "C";
            questSuccess.fontSharedMaterial = materialRankC;
        }
        else
        {
            questSuccess.text = "D";
            questSuccess.fontSharedMaterial = materialRankD;
        }

        heroMaxLevelText.gameObject.SetActive(false);

        // Unlike adventure mode, the max label here does not check for a level unlock and the
        // meter sprite is not changed.
        if (hero.Level >= hero.maxLevel)
        {
            heroMaxLevelText.gameObject.SetActive(true);
            heroMaxLevelText.text = Game.instance.text.GetText("max_level");
            heroCurrentLevel.minValue = 0;
            heroCurrentLevel.maxValue = 1;
            heroCurrentLevel.value = 1;
        }
        else
        {
            heroCurrentLevel.minValue = 0;
            heroCurrentLevel.maxValue = (float)hero.nextLevelXp;
            heroCurrentLevel.value = (float)hero.Xp;

            heroNextLevel.minValue = 0;
            heroNextLevel.maxValue = (float)hero.nextLevelXp;
            float questXp = Quest.GetQuestXp(questData);
            heroNextLevel.value = (float)hero.Xp + questXp;
        }
    }

    /// <summary>
    /// Shows the required item panel only when a known item type is required and the hero lacks it;
    /// an unknown type leaves the panel as it was.
    /// </summary>
    private void UpdateQuestItem()
    {
        KeyValuePair<string, long> requiredItem = hero.GetRequiredItem(questData);
        string requiredItemType = requiredItem.Key;
        long requiredQuality = requiredItem.Value;
        if (!string.IsNullOrEmpty(requiredItemType))
        {
            if (!hero.HasRequiredItem(requiredItemType, requiredQuality))
            {
                if (Game.instance.data.Items.ContainsKey(requiredItemType))
                {
                    questContent.gameObject.SetActive(true);
                    // check to see if you have the item in your inventory or not
                    InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(requiredItemType, requiredQuality, 1);
                    // Opaque white when the item is in stock, translucent red when it is not.
                    if(iip != null && iip.Quantity > 0)
                    {
						questContent.GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
                    }
                    else
                    {
						questContent.GetComponent<Image>().color = new Color(1f, 0.1f, 0.1f, 0.75f);
                    }

                    if (itemControl == null)
                    {
                        itemControl = Clone<ItemControl>(itemPrefab);
                        itemControl.SetParent(questItemContent);
                    }
                    itemControl.gameObject.SetActive(true);
						
					itemControl.quality = (int)requiredQuality;
						
                    var itemData = Game.instance.data.FindItem(requiredItemType);
                    // Quality above 0 adds a localized quality word before the item name.
                    questItemName.text = Utils.FormatTitle(String.Format("{0} {1}", requiredQuality > 0 ? Game.instance.text.GetText("item_quality_" + requiredQuality) : string.Empty, itemData.name));
                    // qualities is indexed by quality, so it needs an entry for every quality a
                    // quest can require.
                    questItemName.fontSharedMaterial = qualities[requiredQuality];
                    itemControl.data = itemData;
                }
            }
            else
            {
                questContent.gameObject.SetActive(false);
            }
        }
        else
        {
            questContent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Applies to both modes: the remove button only for adventure heroes, and the party-scaled
    /// power score for any hero.
    /// </summary>
    private void UpdateCommon()
    {
        heroRemoveButton.gameObject.SetActive(adventureData != null && hero != null);
        heroStatusContent.gameObject.SetActive(hero != null);

        if(hero != null)
        {
            var compiledPowerValues = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);
            var heroPowerInfo = hero.GetHeroPowerInfo(compiledPowerValues);

			double heroPower = heroPowerInfo.power * (1 + compiledPowerValues.party_survival * (questInfo.questers.Count - 1));
			// Power is scaled by the same party survival factor as the rank, rounded, and shown
			// with comma grouping.
			heroPower = Utils.RealRound(heroPower);

            heroStatusText.text = Utils.FormatNumber((long)heroPower, ',');

            // Boost power takes priority over set bonus power when choosing the score material.
            if (heroPowerInfo.boostPower > 0)
            {
                heroStatusText.fontSharedMaterial = boostedScoreMaterial;
            }
            else if (heroPowerInfo.equipSetPower > 0)
            {
                heroStatusText.fontSharedMaterial = setBonusScoreMaterial;
            }
            else
            {
                heroStatusText.fontSharedMaterial = unboostedScoreMaterial;
            }
        }
    }

    // Loading

    private void LoadBody(string name, bool saturate)
    {
        if (_bodyReference != null)
        {
            if (_bodyReference.name != name)
            {
                UnloadBody();
            }
            else
            {
                return;
            }
        }

        _saturateBody = saturate;
        _bodyReference = new LoadingReference();
        _bodyReference.OnAsyncResult += OnLoadBody;
        _bodyReference.LoadAsync(name, typeof(GameObject));
    }

    private void OnLoadBody(LoadResult result)
    {
        // One-shot handler: it unsubscribes before handling the result.
        _bodyReference.OnAsyncResult -= OnLoadBody;
        if (result == LoadResult.Success)
        {
            GameObject prefab = _bodyReference.Instanciate<GameObject>();
            if (prefab != null)
            {
                prefab.transform.SetParent(heroPrefabHolder.transform, false);
                prefab.transform.localScale = new Vector3(0.8f, 0.8f);

                // The saturation component goes on the first MeshRenderer found in the prefab.
                if (_saturateBody)
                {
                    _bodyMeshRenderer = prefab.GetComponentInChildren<MeshRenderer>();
                    if (_bodyMeshRenderer != null)
                    {
                        _bodyMeshRenderer.gameObject.AddComponent<SpineSaturateMaterialChanger>();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unsubscribing before Unload keeps a pending result from reaching OnLoadBody after the
    /// reference is dropped.
    /// </summary>
    private void UnloadBody()
    {
        if (_bodyReference != null)
        {
            _bodyReference.OnAsyncResult -= OnLoadBody;
            _bodyReference.Unload();
            _bodyReference = null;
        }
    }
    
    /// <summary>
    /// Set in Start; until then UpdateAdventure leaves surplus locked slots active.
    /// </summary>
    private bool hasBeenInitialized = false;


    // Private methods

    string GetUnequipType(string type)
    {
        switch (type[0])
        {
        case 'w':
            return "wp";
        case 'a':
            return "bd";
        case 'h':
            return "ht";
        case 'g':
            return "gv";
        case 'b':
            return "bt";
        case 'u':
            return "us";
        case 's': case 'x':
            return "jw";
        default:
            return null;
        }
    }
}

}
