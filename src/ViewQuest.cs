/*
 * Shows either quest setup or a quest result full screen, chosen on show by whether quest is set.
 * With no quest, a QuestControl receives questData, or adventureData if questData is null. With a
 * quest, a QuestResultControl receives the quest and chest, and success or failure music plays.
 * StartAdventure and StartQuest send StartQuest for the first free quest slot, then close this
 * view and any tavern patron view once the server answers. Shutdown unlocks the HUD gold display
 * and removes the full-screen window.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class ViewQuest : View
    {
        private ServerCommand _command = new ServerCommand();
        public QuestControl questPrefab;
        public QuestResultControl questResultPrefab;
        private QuestControl questControl;
        private QuestResultControl questResultControl;

        public Quest quest { get; set; }
        public QuestData questData { get; set; }
        public AdventureData adventureData { get; set; }
        public InventoryItemProxy chest { get; set; }

        /// <summary>
        /// True once this view has shown a result instead of setup.
        /// </summary>
        public bool isQuestReturn
        {
            get { return questResultControl != null; }
        }

        protected override void OnViewInit()
        {
        }

        protected override void OnViewShutdown()
        {
            Game.instance.playerHud.isGoldLocked = false;

            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
            if (quest == null)
            {
                questControl = Control.Clone(questPrefab, false);
                WindowManager.instance.SetFullScreenWindow( questControl, false, false );
                if (questData != null)
                {
                    questControl.questData = questData;
                }
                else if (adventureData != null)
                {
                    questControl.adventureData = adventureData;
                }
            }
            else
            {
                questResultControl = Control.Clone(questResultPrefab, false);
                WindowManager.instance.SetFullScreenWindow(questResultControl, false, false);
                questResultControl.quest = quest;

                // Story quests succeed only when every status is alive; other types need at least
                // one alive. For example, 1 alive out of 3 fails a story quest but passes any
                // other type. An empty status list passes a story quest and fails the others.
                bool success;
                if (quest.Type == ContentData.T.story)
                {
                    success = quest.Status.Count(x => x.alive == true) == quest.Status.Count;
                }
                else
                {
                    success = quest.Status.Count(x => x.alive == true) >= 1;
                }

                if (success)
                {
                    Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_QuestSuccess, eMusicPriority.high);
                }
                else
                {
                    Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_QuestFailure, eMusicPriority.high);
                }
                questResultControl.chest = chest;
            }
        }

        protected override void OnViewHide()
        {
        }

        public void StartAdventure(AdventureData adventure, List<Dictionary<string, object>> adventurers, bool isBoss = false)
        {
            // If no free quest is found, nothing is sent and the view stays open.
            Quest quest = Game.instance.user.FindFreeQuest();
            if (quest != null)
            {
                _command.onServerResponseEvent += OnCloseView;
                _command.Send("command", "StartQuest", "adventure", adventure.uid, "boss", isBoss, "quest", quest.Index, "adventurers", adventurers);
            }
        }

        public void StartQuest(QuestData quest, List<Dictionary<string, object>> adventurers)
        {
            Quest q = Game.instance.user.FindFreeQuest();
            if (q != null)
            {
                _command.onServerResponseEvent += OnCloseView;
                _command.Send("command", "StartQuest", "hero", quest.hero, "quest", q.Index, "adventurers", adventurers);
            }
        }

        void OnCloseView()
        {
            _command.onServerResponseEvent -= OnCloseView;
            // Unity's overloaded null check skips Exit if this view was destroyed before the
            // response arrived.
            if (this != null)
            {
                Exit();
            }
        }

        /// <summary>
        /// Closes this view and then any open tavern patron view.
        /// </summary>
        void Exit()
        {
            ViewClose();
            ViewTavernPatron viewTavern = Game.instance.views.GetView<ViewTavernPatron>();
            if (viewTavern != null)
            {
                viewTavern.ViewClose();
            }
        }

        public QuestControl GetQuestControl()
        {
            return questControl;
        }
    }
}
