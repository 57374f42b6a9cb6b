/*
 * Builds quest slot controls under content from the user's quest list, in order. The first pass
 * stops after the first locked quest, so one locked slot follows the unlocked ones. When the list
 * reports a child change, it appends controls until there is one per unlocked quest plus one more.
 */
using UnityEngine;
using System.Linq;

namespace Bellanor
{
    public class QuestSlotsControl : Control
    {

        public QuestSlotControl questSlotPrefab;
        public RectTransform content;

        protected override void Start()
        {
            base.Start();

            for(int i = 0; i < Game.instance.user.Quests.Count;++i)
            {
                Quest quest = Game.instance.user.Quests[i];
                QuestSlotControl control = Clone(questSlotPrefab);
                control.data = quest;
                control.SetParent(content);
                control.gameObject.name = "QuestSlotControl" + i;

                if(quest.Locked == true)
                {
                    // The locked slot has already been added, so it is the last slot created.
                    break;
                }
            }

            // Subscribed after the initial build and removed in OnDestroy.
            Game.instance.user.Quests.onChildChange += OnQuestsUpdate;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Game.instance.user.Quests.onChildChange -= OnQuestsUpdate;
        }

        private void OnQuestsUpdate(object sender, CallbackArg e)
        {
            int numUnlocked = Game.instance.user.Quests.Count((x) => { return x.Locked == false; });

            // Controls are only ever added here, never removed. With 3 children and 3 unlocked
            // quests, the loop adds Quests[3], capped by the list length.
            if(numUnlocked >= content.childCount)
            {
                for (int i = content.childCount; i < (numUnlocked + 1) && i < Game.instance.user.Quests.Count; ++i)
                {
                    Quest quest = Game.instance.user.Quests[i];
                    QuestSlotControl control = Clone(questSlotPrefab);
                    control.gameObject.name = "QuestSlotControl" + i;
                    control.data = quest;
                    control.SetParent(content);
                }
            }
        }
    }
}
