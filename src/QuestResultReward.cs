/*
 * Sets up adventure reward picks after XP has finished, then moves to QuestResultSlideBottom2.
 * Alive questers' toggles are reset and wired to OnRewardToggled. With no picks, the top text and
 * loot-all area are cleared. With as many picks as survivors, every toggle is switched on and
 * locked. Otherwise candidates are ranked and toggled in order until the picks run out.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
  public class QuestResultReward : QuestResultState
  {
    private QuestResultControl UI { get { return Machine.Context; } }

    protected override void TransitionIn(State previous)
    {
      base.TransitionIn(previous);

      if (Machine.quest.Type == "adventure")
      {
        foreach (var questerResultControl in UI.questersList)
        {
          if (questerResultControl.isAdventure && questerResultControl.status.alive)
          {
            questerResultControl.rewardToggle.isToggled = false;
            // Subscribed on each entry into this state.
            questerResultControl.rewardToggle.onToggled += questerResultControl.OnRewardToggled;
          }
        }

        var aliveCount = Machine.quest.Status.Count(x => x.alive);
        if (UI.lootRemaining == 0)
        {
          UI.topText.text = string.Empty;
          UI.lootAllRect.gameObject.SetActive(false);
        }
        else 
        {
          // Every survivor can take a reward, so loot-all has nothing left to sell.
          if (UI.lootRemaining == aliveCount)
          {
            UI.lootAllRect.gameObject.SetActive(false);
            foreach (var questerResultControl in UI.questersList)
            {
              questerResultControl.rewardToggle.isToggled = true;
              questerResultControl.OnRewardToggled();
              questerResultControl.lockRewardToggle = true;
            }
          }
          else 
          {
            List<QuesterResultControl> toAutoSelectList = new List<QuesterResultControl>();
            foreach (var questerResultControl in UI.questersList)
            {
              QuesterResultControl.QuesterResultInfo questerResultInfo = (questerResultControl.data as QuesterResultControl.QuesterResultInfo);
              // Only survivors with at least one loot entry qualify, which keeps First() in the
              // comparator off empty lists.
              if(questerResultInfo.status.alive && questerResultInfo.status.loot.Count > 0)
              {
                toAutoSelectList.Add(questerResultControl);
              }
            }
              
            // Ranks questers by their first loot entry. Items come before other types. Among
            // items, chests ('ch') rank by higher level, then larger amount; next come 'si' items
            // by larger amount; then quality 3 or above by higher quality, then amount; then the
            // rest by quality. Non-items compare by amount when either is gold, and otherwise tie.
            // Example: a level 5 chest beats a level 3 chest, and gold 500 beats gold 200.
            // List.Sort is not stable, so ties have no fixed order.
            toAutoSelectList.Sort(
              delegate(QuesterResultControl a, QuesterResultControl b) 
              {
                //Auto Select chest items first
                QuestReward aLoot = a.status.loot.First();
                QuestReward bLoot = b.status.loot.First();
                if(aLoot.type == "item" && bLoot.type != "item")
                {
                  return -1;
                }
                if(aLoot.type != "item" && bLoot.type == "item")
                {
                  return 1;
                }
                if(aLoot.type == "item" && bLoot.type == "item")
                {
                  ItemData aItem = Game.instance.data.FindItem(aLoot.rewardUid);
                  ItemData bItem = Game.instance.data.FindItem(bLoot.rewardUid);

                  //Select Chests
                  if(aItem.type == "ch" && bItem.type != "ch")
                  {
                    return -1;
                  }
                  if(aItem.type != "ch" && bItem.type == "ch")
                  {
                    return 1;
                  }
                  if(aItem.type == "ch" && bItem.type == "ch")
                  {
                    //Sort by level
                    if(aItem.level == bItem.level)
                    {
                      return bLoot.amount.CompareTo(aLoot.amount);//If same level return more items
                    }
                    return bItem.level.CompareTo(aItem.level);//return higher level chest
                  }

                  //Select Plans
                  //Sort Plans by quality
                  if(aItem.type == "si" && bItem.type != "si")
                  {
                    return -1;
                  }
                  if(aItem.type != "si" && bItem.type == "si")
                  {
                    return 1;
                  }
                  if(aItem.type == "si" && bItem.type == "si")
                  {
                    return bLoot.amount.CompareTo(aLoot.amount);//return higher amount
                  }

                  if(aLoot.rewardQuality >= 3 && bLoot.rewardQuality < 3)
                  {
                    return -1;
                  }
                  if(aLoot.rewardQuality < 3 && bLoot.rewardQuality >= 3)
                  {
                    return 1;
                  }
                  if(aLoot.rewardQuality >= 3 && bLoot.rewardQuality >= 3)
                  {
                    //Select higher quality items
                    if(aLoot.rewardQuality == bLoot.rewardQuality)
                    {
                      return bLoot.amount.CompareTo(aLoot.amount);
                    }
                    return bLoot.rewardQuality.CompareTo(aLoot.rewardQuality);
                  }
                    
                  //Look by quality 
                  return bLoot.rewardQuality.CompareTo(aLoot.rewardQuality);
                }
                  
                //Select > Gold > Other items
                if(aLoot.type == "gold" || bLoot.type == "gold")
                {
                  return bLoot.amount.CompareTo(aLoot.amount);//return higher amount
                }

                return 0;
              }
            );

            foreach (var questerResultControl in toAutoSelectList)
            {
              // Stops once lootRemaining reads 0, leaving lower-ranked questers unpicked.
              if(UI.lootRemaining == 0)//if we ran out of loot
              {
                break;
              }
              questerResultControl.rewardToggle.isToggled = true;
              questerResultControl.OnRewardToggled();
            }
          }

          // Refreshes the top text and reward panel for whatever picks remain.
          UI.UpdateTopText();
        }
      }
    }

    protected override Result Update()
    {
      return Result.TransitionTo<QuestResultSlideBottom2>();
    }
  }
}
