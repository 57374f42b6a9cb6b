/*
 * Back button for the city view. It returns to the layout shown before it: the tavern, or
 * otherwise the workshop. Start records that layout once and uses it to choose both the collection
 * watched for the notification dot and the state OnBack moves to. OnDestroy relies on the same
 * stored choice to unsubscribe from the matching collection.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class CityHudControl : Control
    {
        public ButtonController back;
        public UnityEngine.UI.Image backNotification;

        ViewLayout _previousView;   // Store Tavern or Workshop to know where to go back at

        protected override void Start()
        {
            base.Start();

            back.onClick.AddListener(OnBack);
            back.text = Game.instance.text.GetText("back");

            _previousView = Game.instance.views.previousLayout;

            if (_previousView is LayoutTavern)
            {
                // The dot starts visible if any quest is in the "done" state; in the other branch,
                // if any slot is Done.
                backNotification.gameObject.SetActive(Game.instance.user.Quests.Where(x => x.State == "done").Count() > 0);
                Game.instance.user.Quests.onChildChange += OnSlotsChanges;
            }
            else
            {
                backNotification.gameObject.SetActive(Game.instance.user.Slots.Where(x => x.Done).Count() > 0);
                Game.instance.user.Slots.onChildChange += OnSlotsChanges;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            back.onClick.RemoveListener(OnBack);

            if (_previousView is LayoutTavern)
            {
                Game.instance.user.Quests.onChildChange -= OnSlotsChanges;
            }
            else
            {
                Game.instance.user.Slots.onChildChange -= OnSlotsChanges;
            }
        }

        void OnSlotsChanges(object sender, CallbackArg e)
        {
            // Any change in the watched collection shows the dot, and nothing here hides it again.
            backNotification.gameObject.SetActive(true);
        }

        void OnBack()
        {
            // Presses are ignored while the views are not idle.
            if (Game.instance.views.IsIdle())
            {
                if (_previousView is LayoutTavern)
                {
                    Game.instance.gameMachine.TransitionTo<StateTavern>();
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern);
                }
                else
                {
                    Game.instance.gameMachine.TransitionTo<StateWorkshop>();
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoShop);
                }
            }
        }
    }
}
