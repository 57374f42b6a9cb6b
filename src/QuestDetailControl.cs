/*
 * Shows the details of a quest or adventure for a shared QuestInfo: time, XP, recommended power,
 * progress and reward. QuestInfo itself is also defined here. It holds the selected quest or
 * adventure, the party of questers and their compiled powers, and raises events when the questers
 * or the boss flag change. QuestDetailControl redraws on every questInfo assignment and quester
 * change. It lets the player toggle the boss fight once exploration is complete, and calls back
 * into QuestControl to relabel its action button.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class QuestDetailControl : Control
    {
        public TMPro.TextMeshProUGUI questTime;
        public TMPro.TextMeshProUGUI questTimeText;

        public TMPro.TextMeshProUGUI questXp;
        public TMPro.TextMeshProUGUI questXpText;

        public TMPro.TextMeshProUGUI questRecommendedPower;
        public TMPro.TextMeshProUGUI questRecommendedPowerTitle;

        public Material boostedMaterial;
        public Material unboostedMaterial;

        public RectTransform adventureContent;

        public Slider adventureProgress;
        public TMPro.TextMeshProUGUI adventureProgressText;
        public TMPro.TextMeshProUGUI adventureProgressDescription;
        public RectTransform adventureBossPanel;
        public ButtonToggleController adventureBossToggle;
        public TMPro.TextMeshProUGUI adventureClearedText;

        public RectTransform questContent;
        public TMPro.TextMeshProUGUI questReward;
        public TMPro.TextMeshProUGUI questRewardTitle;

        QuestInfo _questInfo;

        /// <summary>
        /// Setting the property redraws at once, so assigning the same QuestInfo again after its
        /// data changed also refreshes the view.
        /// </summary>
        public QuestInfo questInfo
        {
            get
            { 
                return _questInfo;
            }
            set
            {
                _questInfo = value;
                UpdateUI();
            }
        }

        public QuestControl questControl { get; set; }

        protected override void Start()
        {
            base.Start();
            adventureBossToggle.onToggled   += OnBossToggle;
            questInfo.onQuestersChange      += OnQuestInfoUpdate;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            adventureBossToggle.onToggled   -= OnBossToggle;
            questInfo.onQuestersChange      -= OnQuestInfoUpdate;
        }

        void OnBossToggle()
        {
            // A boss fight is refused if the user already has a running quest marked as boss for
            // this adventure, and the toggle is then reset.
            var busy = Game.instance.user.Quests.Count(x => x.Uid == questInfo.adventureData.uid && x.IsBoss) > 0;
            if (busy)
            {
                adventureBossToggle.isToggled = false;
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_already_battling_boss"), InfoPanel.MessageType.Error);
            }
            else   
            {
                // Assigning isBoss fires onBossChanged, which QuestControl uses to show or hide
                // the boss bubble.
                questInfo.isBoss = adventureBossToggle.isToggled;
            
                UpdateUI();
            }
        }

        void OnQuestInfoUpdate()
        {
            UpdateUI();
        }

        void UpdateUI()
        {
            double  difficulty = 1;
            var     adventure = questInfo.adventureData;
            var     quest = questInfo.questData;

            // collective city boost
            var boostTime = 0f;
            // Only active boosts with improvement data count. If several QuestTime collectives
            // exist, the last one found wins, because the values are not added.
            var boosts = from b in Game.instance.user.City.boosts
                         where b.isActive && b.improvementData != null
                         select b;

            foreach (var b in boosts)
            {
                foreach (var heroBoost in b.improvementData.collectives)
                {
                    if (heroBoost.collectiveBoostType == BoostData.CollectiveBoostType.QuestTime)
                        boostTime = heroBoost.val;
                }
            }

            // A non-zero boost switches the time text to the boosted font material.
            if (boostTime != 0)
            {
                questTime.fontSharedMaterial = boostedMaterial;
            }
            else
            {
                questTime.fontSharedMaterial = unboostedMaterial;
            }

            double score = 0;

            adventureContent.gameObject.SetActive(adventure != null);
            questContent.gameObject.SetActive(quest != null);

            if (adventure != null)
            {
                var adventureStatus = Game.instance.user.FindAdventureStatusByUid(adventure.uid);

                // Recommended power is score^questDifficultyPower * 100, multiplied by the status
                // multiplier for boss or normal runs, then rounded to a nice number. For example,
                // score 2, power 2 and multiplier 1.5 give 4 * 100 * 1.5 = 600 before rounding.
                difficulty  = Quest.GetAdventureScore(adventure);
                difficulty  = Math.Pow(difficulty, Game.instance.data.Constants.questDifficultyPower);
                difficulty  *= 100;
                difficulty  *= (adventureStatus != null ? adventureStatus.GetDifficultyMultiplier(questInfo.isBoss) : 1.0f);
                difficulty  = Utils.roundToNiceNumber(difficulty);

                // Time factor from the leader's speedrun power; the value 1 means no speedrun
                // applies.
                double slowest = 1d;
                if (questInfo.questers != null)
                {
                    for (int i = 0; i < questInfo.questers.Count; i++)
                    {
                        var customer = questInfo.questers[i];
                        // compiledPowers is rebuilt from questers on each change and is read here
                        // in the same order as questers.
                        var powers = questInfo.compiledPowers.heroes[i];
                        var info = customer.GetHeroPowerInfo(powers);

                        double power = info.power;
                        // Each hero's power is raised by party_survival for every other party
                        // member, then squared against difficulty and scaled by
                        // questEvenSurvivalRate; adventures average this per hero. For example,
                        // power 300, party_survival 0.1 and 3 heroes give 360; with difficulty 600
                        // that is 0.36 * rate, and a third of it is added.
                        power *= (1 + powers.party_survival * (questInfo.questers.Count - 1));
                        power = Math.Pow(power / difficulty, 2) * Game.instance.data.Constants.questEvenSurvivalRate;
                        score += power / questInfo.questers.Count;

                        // speedrun                            
                        if (i==0                                            // only the leader
                            && customer.PowersInfo != null)
                        {
                            foreach (var pi in customer.PowersInfo)
                            {
                                // If several unlocked speedrun powers match, the last one in
                                // PowersInfo wins.
                                if(pi.power.uid.StartsWith("speedrun")      // only id speedrun
                                   && customer.Level >= pi.levelReq)        // and power is unlocked
                                    slowest = pi.power.modifierValue;
                            }
                        }
                    }
                }

                // Duration is cut by the boost fraction and stretched by 1 + slowest when a
                // speedrun applies. For example, 3600 s, boost 0.2 and slowest 0.5 give 3600 * 0.8
                // * 1.5 = 4320 s.
                var adventureTime = TimeSpan.FromSeconds(adventure.duration * (1 - boostTime) * (slowest == 1 ? 1 : 1 + slowest));
                questTime.text = Utils.FormatTimeSpan(adventureTime);

                var adventureXp = Quest.GetAdventureXp(adventure, questInfo.isBoss);
                questXp.text = Utils.FormatNumber(adventureXp, ',');

                // All three status panels start hidden, and the one matching the adventure status
                // is shown below.
                adventureBossPanel.gameObject.SetActive(false);
                adventureClearedText.gameObject.SetActive(false);
                adventureProgress.gameObject.SetActive(false);

                // The default label is explore; it is replaced below when the adventure is in
                // progress.
                questControl.UpdateActionButton(adventure, false);

                adventureProgressDescription.text = Game.instance.text.GetText("explore_to_find_boss");

                if (adventureStatus != null)
                {
                    if (adventureStatus.isCompleted)
                    {
                        adventureClearedText.gameObject.SetActive(true);
                        adventureClearedText.text = Game.instance.text.GetText("cleared").ToUpper();
                    }
                    else
                    {
                        adventureProgress.gameObject.SetActive(true);
                        adventureProgress.minValue = 0;
                        adventureProgress.maxValue = adventureStatus.threshold;
                        // Clears are capped at the threshold so the bar never overfills, and
                        // reaching the threshold swaps the bar for the boss panel.
                        adventureProgress.value = Math.Min(adventureStatus.clears, adventureStatus.threshold);
                        adventureProgressText.text = string.Format("{0} / {1}", adventureProgress.value, adventureProgress.maxValue);

                        if (adventureProgress.value == adventureProgress.maxValue)
                        {
                            adventureProgress.gameObject.SetActive(false);
                            adventureBossPanel.gameObject.SetActive(true);
                            // The toggle mirrors the current boss choice and can be used only when
                            // the status allows a boss battle.
                            adventureBossToggle.isToggled = questInfo.isBoss;
                            adventureBossToggle.interactable = adventureStatus.canBattleBoss;
                            adventureBossToggle.text = adventureBossToggle.interactable ? Game.instance.text.GetText("quest_preparation_fight") : Game.instance.text.GetText("quest_preparation_fight_locked");
                        }
                        questControl.UpdateActionButton(adventure, adventureBossToggle.isToggled);
                    }
                }
                else
                {
                    // With no status yet, the bar sits empty while the text counts against
                    // adventure.ex1.
                    adventureProgress.gameObject.SetActive(true);
                    adventureProgress.minValue = 0;
                    adventureProgress.maxValue = 1;
                    adventureProgress.value = 0;
                    adventureProgressText.text = string.Format("{0} / {1}", 0, adventure.ex1);
                }
            }
            else if (quest != null)
            {
                // Story quests use only the boost; no speedrun factor applies here.
                var questTime = TimeSpan.FromSeconds(quest.duration * (1 - boostTime));
                this.questTime.text = Utils.FormatTimeSpan(questTime);
                questXp.text = Utils.FormatNumber(Quest.GetQuestXp(quest), ',');

                difficulty  = Quest.GetQuestScore(quest);
                difficulty  = Math.Pow(difficulty, Game.instance.data.Constants.questDifficultyPower);
                difficulty  *= 100;
                difficulty  = Utils.roundToNiceNumber(difficulty);

                if (questInfo.questers != null)
                {
                    for (int i = 0; i < questInfo.questers.Count; i++)
                    {
                        var customer = questInfo.questers[i];
                        var powers = questInfo.compiledPowers.heroes[i];
                        var info = customer.GetHeroPowerInfo(powers);

                        double power = info.power;
                        power *= (1 + powers.party_survival * (questInfo.questers.Count - 1));
                        power = Math.Pow(power / difficulty, 2) * Game.instance.data.Constants.questEvenSurvivalRate;

                        // Story quests keep the lowest hero score, so the weakest member sets the
                        // party's score.
                        if (score == 0 || power < score)
                            score = power;
                    }
                }


                var questReward = Game.instance.data.FindQuestRewardData(quest.uid);
                this.questReward.text = Utils.FormatNumber(questReward.qty, ',');

            }

            questRecommendedPower.text = Utils.FormatNumber(difficulty, ',');
            questRecommendedPowerTitle.text = Game.instance.text.GetText("quest_recommended_power");
            questXpText.text = Game.instance.text.GetText("quest_xp_gained");
            questTimeText.text = Game.instance.text.GetText("quest_time");
            
            // Relabelled on every redraw so the text matches the toggle's current interactable
            // state.
            adventureBossToggle.text = adventureBossToggle.interactable ? Game.instance.text.GetText("quest_preparation_fight") : Game.instance.text.GetText("quest_preparation_fight_locked");
        }
    }

    /// <summary>
    /// Selection state shared by QuestControl and its child controls; data holds a QuestData, an
    /// AdventureData or a Quest.
    /// </summary>
    public class QuestInfo
    {
        public Quest.CompiledPowers compiledPowers;
        public List<Customer> questers = new List<Customer>();
        public object data;

        public QuestInfo(object data)
        {
            this.data = data;
            // Powers are built from a copy of the list, so they reflect the questers only as of
            // the last rebuild.
            compiledPowers = new Quest.CompiledPowers(questers.ToList());
        }

        public System.Action onQuestLeaderChange;

        public System.Action onBossChanged;
        public System.Action onQuestersChange;

        /// <summary>
        /// Public so callers can change the flag without firing onBossChanged, as adventure
        /// navigation does.
        /// </summary>
        public bool _isBoss;
        public bool isBoss
        {
            get
            {
                return _isBoss;
            }
            set
            {
                // onBossChanged fires on every assignment, even when the value is unchanged.
                _isBoss = value;
                Utils.Fire(onBossChanged);
            }
        }

        public void AddQuester(Customer quester)
        {
            // Subscribing to the quester's own change callback means edits to a hero also rebuild
            // powers and trigger a redraw.
            quester.callbackContext.onChanges += OnQuestersChange;
            questers.Add(quester);
            OnQuestersChange(null, null);
        }
        public void RemoveQuester(Customer quester)
        {
            quester.callbackContext.onChanges -= OnQuestersChange;
            questers.Remove(quester);
            OnQuestersChange(null, null);
        }
        
        void OnQuestersChange(object sender, CallbackArgs e)
        {
            compiledPowers = new Quest.CompiledPowers(questers.ToList());
            Utils.Fire(onQuestersChange);
        }

        /// <summary>
        /// Each getter returns null unless data holds that type, which is how the controls tell
        /// quests from adventures.
        /// </summary>
        public Quest quest              { get { return data as Quest; }}
        public QuestData questData      { get { return data as QuestData; }}
        public AdventureData adventureData { get { return data as AdventureData; } }
    }
}
