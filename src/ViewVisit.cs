using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewVisit : View
    {
        public Button exitButton;
        public CraftingSlotsControl craftingSlotsControlPrefabs;

        CraftingSlotsControl craftingSlotsControl;

        public ViewVisit()
        {

        }

        protected override void OnViewInit()
        {
            // The listener is added at init and every listener is removed at shutdown.
            exitButton.onClick.AddListener(OnExitButton);

            craftingSlotsControl = Control.Clone(craftingSlotsControlPrefabs);
            Control.SetParent(craftingSlotsControl.rectTransform, GetComponent<RectTransform>());
        }

        protected override void OnViewShutdown()
        {
            exitButton.onClick.RemoveAllListeners();
        }

        protected override void OnViewShow()
        {

        }

        protected override void OnViewHide()
        {

        }

        void OnExitButton()
        {
            // Exit is ignored while views are changing, so a double press cannot start two
            // transitions.
            if (Game.instance.views.IsIdle())
            {
                ViewLayout previousLayout = Game.instance.views.previousLayout;
                
                // Go back to the layout the visit came from; any other or missing layout falls
                // back to the workshop.
                if (previousLayout is LayoutWorkshop)
                {
                    Game.instance.gameMachine.TransitionTo<StateWorkshop>();
                }
                else if (previousLayout is LayoutCity)
                {
                    Game.instance.gameMachine.TransitionTo<StateCity>();
                }
                else if (previousLayout is LayoutTavern)
                {
                    Game.instance.gameMachine.TransitionTo<StateTavern>();
                }
                else
                {
                    Game.instance.gameMachine.TransitionTo<StateWorkshop>();
                }
            }
        }
    }
}
