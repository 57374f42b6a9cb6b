/*
 * First state of the results sequence: it fills the screen from the quest, then moves to
 * QuestResultSlideBottom. It decides win or loss, the title text and material, and how many
 * rewards may be picked. It also creates one QuesterResultControl per quest status entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
  public class QuestResultInit : QuestResultState
  {
    private AdventureData _advData;
    private QuestData _qstData;
    private Customer _leader;

    private QuestResultControl UI
    {
      get { return Machine.Context; }
    }

    private Quest quest
    {
      get { return Machine.quest; }
    }
    /// <summary>
    /// Each lookup below runs once and is cached in its field.
    /// </summary>
    private AdventureData advData
    {
      get 
      { 
        if(_advData == null)
        {
          _advData = Game.instance.data.FindAdventure(quest.Uid);
        }
        return _advData; 
      }
    }
    private QuestData qstData
    {
      get 
      {
        if(_qstData == null)
        {
          _qstData = Game.instance.data.FindQuest(quest.Uid);
        }
        return _qstData; 
      }
    }
    private Customer leader
    {
      get 
      {
        if(_leader == null)
        {
          // The leader is the first party member.
          _leader = Game.instance.user.FindCustomerByUid(quest.Party[0]);
        }
        return _leader;
      }
    }

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);
      UpdateUI();
    }

    protected override Result Update()
    {
      return Result.TransitionTo<QuestResultSlideBottom>();
    }

    private void UpdateUI()
    {
      bool win = false;
      var aliveCount = Machine.quest.Status.Count(x => x.alive);
        
      // Adventures count as won with at least one survivor and get LootableCount picks. Story
      // quests count as won only when everyone survives, and they get neither picks nor loot-all.
      if (Machine.quest.Type == "adventure")
      {
        UI.rewardPanel.gameObject.SetActive(false);
        win = aliveCount > 0;

        UI.lootRemaining = quest.LootableCount;

        if (quest.IsBoss)
        {
          UI.titleText.text = win ? Game.instance.text.GetText("quest_success_boss") : Game.instance.text.GetText("quest_failure_boss");
        }
        else
        {
          UI.titleText.text = win ? Game.instance.text.GetText("quest_success") : Game.instance.text.GetText("quest_failure");
        }
  
        if (win == false)
        {
          UI.rewardPanel.gameObject.SetActive(false);
        }
      }
      else if (Machine.quest.Type == "story")
      {
        UI.lootAllRect.gameObject.SetActive(false);
        UI.lootRemaining = 0;
        win = aliveCount == Machine.quest.Status.Count;
        UI.titleText.text = win ? Game.instance.text.GetText("quest_success") : Game.instance.text.GetText("quest_failure");
      }

      UI.successAnimContent.gameObject.SetActive(win);
      UI.titleText.fontSharedMaterial = win ? UI.successMat : UI.failMat;
        
      // Replaced on each run so the list starts empty; later states and the control read it
      // through the machine.
      UI.questersList = new List<QuesterResultControl>();

      // Status and Party are read at the same index, so status entry i belongs to Party[i].
      for (int i = 0; i < quest.Status.Count; ++i)
      {
        var questerResultControl = Control.Clone<QuesterResultControl>(UI.questerResultPrefab);
        Customer customer = Game.instance.user.FindCustomerByUid(quest.Party[i]);
        
        // For acknowledged quests, a zero oldLevel or oldXp is filled with the current value, so
        // the XP display has a baseline.
        if(quest.State == "ack")
        {
          if(customer.oldLevel == 0)customer.oldLevel = customer.Level;
          if(customer.oldXp == 0)customer.oldXp = customer.Xp;
        }

        // The third argument is true only for the first quester of a story quest, the fourth only
        // for a won story quest, and the fifth for adventures; UI.OnSelectLoot is passed as the
        // pick callback.
        questerResultControl.data = new QuesterResultControl.QuesterResultInfo( 
          quest.Status[i], 
          customer,
          i == 0 && quest.Type == "story",
          win == true && quest.Type == "story",
          quest.Type == "adventure",
          UI.OnSelectLoot
        );
        UI.questersList.Add(questerResultControl);
        questerResultControl.SetParent(UI.questersContent);
      }
    }
  }
}
