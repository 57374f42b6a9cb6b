/*
 * Drives the end-of-quest results screen. Start builds a QuestResultMachine, whose states fill and
 * animate the screen, and registers UpdateFsm with the game scheduler so the machine advances each
 * tick. The states and this control share questersList, lootRemaining, skipAllAnims and
 * goldTweener, which Start and the Init state set before later states read them. Player actions
 * arrive as button listeners: picking loot, loot all, heal all, repair and skipping animations.
 * Each one changes that shared state or pushes the machine into another state. OnExit reports the
 * chosen loot to the server, and OnDestroy removes Start's hooks and hands off to the quest view
 * and any chest popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace Bellanor
{
  public class QuestResultControl : Control
  {
    public Image clickCatcher;
    public Button clickCatcherButton;
    public TextMeshProUGUI titleText;
    public Material successMat;
    public Material failMat;
    public RectTransform successAnimContent;
    public TextMeshProUGUI topText;
    public RectTransform rewardPanel;
    public Image gemsImage;
    public ButtonController healAll;
    public ConfirmGemsPurchaseControl healConfirm;
    public TextMeshProUGUI healAllTitle;
    public TextMeshProUGUI healDiscountText;
    public RectTransform lootAllRect;
    public ButtonController lootAll;
    public ConfirmGemsPurchaseControl lootAllConfirm;
    public TextMeshProUGUI lootAllTitle;
    public ButtonController exitButton;
    public ButtonController repairButton;
    public RectTransform questersContent;
    public QuesterResultControl questerResultPrefab;

    public Animation anim;
    public AnimationClip slideBottom;
    public AnimationClip slideBottom2;
    public AnimationClip slideTop;

    /// <summary>
    /// Created in Start only for story quests, so it stays null for adventures; QuestResultGold
    /// checks for null before reading it.
    /// </summary>
    public TextTweener goldTweener { get; set; }

    public Quest quest { get; set;}
    public InventoryItemProxy chest { get; set; }

    public List<QuesterResultControl> questersList { get; set; }

    public bool skipAllAnims { get; set;}

    /// <summary>
    /// Number of rewards the player may still pick. Init seeds it with LootableCount for adventures
    /// and 0 for stories. OnSelectLoot moves it by one per pick, and OnExit will not leave an
    /// adventure while it is above zero.
    /// </summary>
    public long lootRemaining { get; set; }

    private QuestResultMachine _machine;
    /// <summary>
    /// _selectedLoot and _selectedLootQueue hold the same hero uids; the queue keeps pick order so
    /// that, once no picks are left, the oldest pick is the one replaced.
    /// </summary>
    private List<string> _selectedLoot = new List<string>();
    private Queue<string> _selectedLootQueue = new Queue<string>();
    /// <summary>
    /// Set on the first pick; until then UpdateTopText leaves the reward toggles untouched.
    /// </summary>
    private bool _hasSelectedOne;
    /// <summary>
    /// Sent to the server as lootAll in OnExit; it is set only after a loot-all purchase is
    /// confirmed.
    /// </summary>
    private bool _lootAll { get; set; }

    protected override void Start()
    {
      base.Start();
      // The constructor requests QuestResultInit, which builds questersList and sets
      // lootRemaining.
      _machine = new QuestResultMachine("QuestResult", this);
      Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
      if (quest.Type == "story")
      {
        // Story-only tweener that writes into topText, starting at 0 and formatted by formatGold.
        goldTweener = new TextTweener(topText, 0L, null, formatGold);
      }
      repairButton.text = Game.instance.text.GetText("repair");
      repairButton.onClick.AddListener(OnRepair);
      exitButton.onClick.AddListener(OnExit);
      exitButton.text = Game.instance.text.GetText("confirm");
      // Exit stays disabled until QuestResultSlideBottom2 finishes its slide.
      exitButton.interactable = false;
      clickCatcherButton.onClick.AddListener(OnClickCatcher);

      if (Game.instance.user.FreeChest)
      {
        // Navigation is hidden while the user's FreeChest flag is set; OnExit and OnDestroy show
        // it again.
        Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().gameObject.SetActive(false);
      }

      lootAllTitle.text = Game.instance.text.GetText("loot_all");
      healAllTitle.text = Game.instance.text.GetText("heal_all");
      // The discount constant is a fraction, so a value of 0.25 is shown as 25.
      healDiscountText.text = string.Format(Game.instance.text.GetText("quest_discount"), Game.instance.data.constants.questHealAllDiscount * 100);

      lootAll.text = Utils.FormatNumber(quest.lootAllGemCost);
      lootAll.onClick.AddListener(OnLootAll);

      healAll.onClick.AddListener(OnHealAll);
    }

    protected override void OnDestroy()
    {
      // Removes the scheduler hook and the listeners below. It then closes the quest view with
      // particles, resets the quest and restores navigation, and if chest is set, opens a chest
      // popup for it.
      base.OnDestroy();
      Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
      repairButton.onClick.RemoveListener(OnRepair);
      exitButton.onClick.RemoveListener(OnExit);
      clickCatcherButton.onClick.RemoveListener(OnClickCatcher);
      healAll.onClick.RemoveListener(OnHealAll);

      var questView = Game.instance.views.GetView<ViewQuest>();
      if (questView != null)
      {
        foreach(QuesterResultControl questResultControl in questersList)
        {
          questResultControl.SpawnParticles();
        }
        questView.ViewClose();
      }
      if (quest != null)
      {
        quest.Reset();
      }

      if (Game.instance.user.FreeChest)
      {
        Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().gameObject.SetActive(true);
      }

      if (chest != null)
      {
        ChestPopupControl chestPopupControl = Clone<ChestPopupControl>(WindowManager.instance.PopupsControls.ChestPopupControl);
        chestPopupControl.Init(chest);
        WindowManager.instance.SetPopupWindow(chestPopupControl);
      }
    }

    /// <summary>
    /// Toggles one hero's reward pick. Deselecting removes the uid, rebuilds the queue from the
    /// remaining list in order, and frees a slot. Selecting takes a free slot, or, when none is
    /// left, drops the oldest queued uid and adds the new one. Example with lootRemaining 2: pick A
    /// (1 left), pick B (0 left), then pick C gives [B, C]; deselecting B then leaves [C] with 1
    /// left.
    /// </summary>
    public void OnSelectLoot(string heroUid)
    {
      if(!_hasSelectedOne)
      {
        _hasSelectedOne = true;
      }
      if (_selectedLoot.Contains(heroUid))
      {
        _selectedLoot.Remove(heroUid);
        _selectedLootQueue.Clear();
        foreach(string uid in _selectedLoot)
        {
          _selectedLootQueue.Enqueue(uid);
        }
        lootRemaining++;
      }
      else
      {
        if (lootRemaining > 0)
        {
          _selectedLoot.Add(heroUid);
          _selectedLootQueue.Enqueue(heroUid);
          lootRemaining--;
        }
        else
        {
          // No slot left: the oldest pick is replaced, so the number of picks stays fixed.
          _selectedLootQueue.Dequeue();
          _selectedLootQueue.Enqueue(heroUid);
          _selectedLoot = _selectedLootQueue.ToList();
        }
      }
      UpdateTopText();
    }

    /// <summary>
    /// Shows the reward panel and remaining count while picks remain. After the first pick, it sets
    /// each quester's toggle to match _selectedLoot, so a replaced pick visibly unticks.
    /// </summary>
    public void UpdateTopText()
    {
      if (lootRemaining > 0)
      {
        rewardPanel.gameObject.SetActive(true);
        topText.text = string.Format(Game.instance.text.GetText("quest_choose_rewards"), lootRemaining);
      }
      else
      {
        rewardPanel.gameObject.SetActive(false);
      }
      if (_hasSelectedOne)
      {
        foreach (QuesterResultControl questerResultControl in questersList)
        {
          questerResultControl.rewardToggle.isToggled = _selectedLoot.Contains((string)questerResultControl.hero.Uid);
          questerResultControl.UpdateRewardUI();
        }
      }
    }

    /// <summary>
    /// Story quests only: when every quester survived, tweens the gold text to the first quester's
    /// first loot amount over one second with linear easing.
    /// </summary>
    public void TweenGold(float duration)
    {
      if (quest.Type == "story")
      {
        bool finished = quest.Status.Count(x => x.alive) == quest.Status.Count;
        if (finished){
          goldTweener.TweenTo((long)quest.Status[0].loot[0].amount, 1f, TweenerEasing.Linear);
        }
      }
    }

    /// <summary>
    /// Scheduler callback; advances the machine only once its started flag is set.
    /// </summary>
    private void UpdateFsm()
    {
      if (_machine.started)
      {
        _machine.Update();
      }
    }

    /// <summary>
    /// Jumps the machine to QuestResultRepair, which opens the repair view and then falls back to
    /// QuestResultIdle. The button hides so repair is offered once per screen.
    /// </summary>
    private void OnRepair()
    {
      _machine.TransitionTo<QuestResultRepair>();
      repairButton.gameObject.SetActive(false);
    }

    private void OnExit()
    {
      /* The player may exit the quest result screen if:
       *      1) there are no more rewards to pick
       *      2) if all heroes in the party are dead
       */
      if (quest.Type == "adventure" && lootRemaining > 0)
      {
        // Story quests set lootRemaining to 0 in Init, so only adventures are ever held here.
        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_select_rewards"), InfoPanel.MessageType.Error);
      }
      else
      {
        // Closes the quest view the same way OnDestroy does, spawning each quester's particles
        // first.
        var questView = Game.instance.views.GetView<ViewQuest>();
        if (questView != null)
        {
          foreach(QuesterResultControl questResultControl in questersList)
          {
            questResultControl.SpawnParticles();
          }
          questView.ViewClose();
        }
            
        if (Game.instance.user.FreeChest)
        {
          Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().gameObject.SetActive(true);
        }

        // Sends the quest index, the loot-all flag and the chosen hero uids from _selectedLoot.
        Game.instance.ServerSend("command", "AcknowledgeQuest", "quest", quest.Index, "lootAll", _lootAll, "loot", _selectedLoot);
      }
    }

    /// <summary>
    /// Formatter for the gold tweener. Zero or negative values show "0"; otherwise the value is
    /// converted to float, passed through Utils.RealRound, and abbreviated with 1 as the second
    /// argument.
    /// </summary>
    private string formatGold(double value)
    {
      if (value <= 0)
      {
        return "0";
      }
      return Utils.abreviateNumber(Utils.RealRound(Convert.ToSingle(value)), 1);
    }

    /// <summary>
    /// Skips the intro. Setting each slide clip's time to its length jumps it to its end, so the
    /// slide states stop waiting. skipAllAnims removes QuestResultHeroReturn's half-second gaps,
    /// and each quester gets the flag as well. Later clicks only hide the catcher.
    /// </summary>
    private void OnClickCatcher()
    {
      if(this.skipAllAnims == false)
      {
        _machine.anim[_machine.Context.slideTop.name].time = _machine.anim[_machine.Context.slideTop.name].length;
        _machine.anim[_machine.Context.slideBottom.name].time = _machine.anim[_machine.Context.slideBottom.name].length;
        skipAllAnims = true;
        foreach(var questerResultControl in questersList)
        {
          questerResultControl.skipAllAnims = true;
        }
      }
      clickCatcher.gameObject.SetActive(false);
    }

    /// <summary>
    /// The gem check runs before the dialog opens. On Confirm, gems are deducted locally,
    /// lootRemaining becomes the alive count, and the selection is cleared. Each quester's toggle
    /// is then switched on through OnRewardToggled and locked.
    /// </summary>
    private void OnLootAll()
    {
      if (Game.instance.user.Gems >= quest.lootAllGemCost)
      {
        lootAllConfirm.gameObject.SetActive(true);
        lootAllConfirm.Init(
          delegate(ConfirmGemsPurchaseControl.DialogResult result) 
          {
            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
            {
              lootAllRect.gameObject.SetActive(false);
              lootRemaining = quest.Status.Count(x => x.alive);
              _selectedLoot.Clear();
              Game.instance.user.Gems.Set(Game.instance.user.Gems - quest.lootAllGemCost);

              foreach (QuesterResultControl questerResultControl in questersList)
              {
                questerResultControl.rewardToggle.isToggled = true;
                questerResultControl.OnRewardToggled();
                _lootAll = true;
                questerResultControl.lockRewardToggle = _lootAll;
                questerResultControl.rewardToggle.interactable = false;
              }
            }
          }
        );
      }
      else
      {
        PopupUtils.MissingGemsShow(false);
      }
    }

    /// <summary>
    /// Sums the discounted heal cost of every quester that has a hero, then checks gems. On Confirm
    /// it logs the spend, disables the button, and sends ResetAllHeroesCooldown with that sum as
    /// gemsPrediction; gems are not deducted here.
    /// </summary>
    private void OnHealAll()
    {
      var gemsCost = 0L;
      foreach (var questerResultControl in questersList)
      {
        if (questerResultControl.hero != null)
        {
          gemsCost = gemsCost + questerResultControl.hero.healDiscountedGemCost;
        }
      }

      if (Game.instance.user.Gems >= gemsCost)
      {
        healConfirm.gameObject.SetActive(true);
        healConfirm.Init(
          delegate(ConfirmGemsPurchaseControl.DialogResult result) 
          {
            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
            {
              Analytics.LogEvent(string.Format("Gems:Purchase:HealAll:{0}", gemsCost));
              healAll.interactable = false;
              Game.instance.ServerSend("command", "ResetAllHeroesCooldown", "quest", quest.Index,
                "gemsPrediction", gemsCost);
            }
          }
        );
      }
      else
      {
        PopupUtils.MissingGemsShow(false);
      }
    }

    /// <summary>
    /// Unity's per-frame Update: recomputes the heal-all price every frame so the label follows the
    /// heroes' current heal costs.
    /// </summary>
    private void Update()
    {
      long totalHealCost = 0;
      long totalRepairCost = 0;
      foreach (var questerResultControl in questersList)
      {
        if (questerResultControl.hero != null)
        {
          totalHealCost = totalHealCost + questerResultControl.hero.healDiscountedGemCost;
          if (questerResultControl.hero.HasBrokenItems)
          {
            totalRepairCost = totalRepairCost + questerResultControl.hero.BrokenItemsDiscountedRepairCost;
          }
        }
      }
      healAll.text = Utils.FormatNumber(totalHealCost);
    }
  }
}
