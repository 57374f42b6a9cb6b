/*
 * Creates the notifications and navigation controls under this view's RectTransform on init. The
 * navigation control is shown only while the game machine is in the workshop, tavern or city
 * state. That check reruns on each onLayoutCreated event from the view manager, and the
 * subscription and both controls are removed on shutdown.
 */
using UnityEngine;

namespace Bellanor
{
    public class ViewNavigation : View
    {
        public NotificationsControl notificationsPrefab;
        public ObjectivesPanel objectivesPanel;

        public NotificationsControl notificationsControl { get; set; }
        public NavigationControl navigationPrefab;
        private NavigationControl navigationControl;

        public NavigationControl GetNavigationControl()
        {
            return navigationControl;
        }


        protected override void OnViewInit()
        {
            notificationsControl = Control.Clone(notificationsPrefab, false);
            notificationsControl.SetParent(GetComponent<RectTransform>());

            navigationControl = Control.Clone(navigationPrefab, false);
            navigationControl.SetParent(GetComponent<RectTransform>());

            Game.instance.views.onLayoutCreated += OnLayoutChanged;
        }

        protected override void OnViewShutdown()
        {
            Game.instance.views.onLayoutCreated -= OnLayoutChanged;

            if (notificationsControl != null)
            {
                Game.instance.DestroyObject(notificationsControl);
                notificationsControl = null;
            }

            Game.instance.DestroyObject(navigationControl);
        }

        public ObjectivesPanel GetObjectivesPanel()
        {
            return objectivesPanel;
        }

        private void OnLayoutChanged( object sender, ViewManager.LayoutEvent e )
        {
            // Any state other than these three hides the navigation control.
            bool show = Game.instance.gameMachine.InIn<StateWorkshop>() || Game.instance.gameMachine.InIn<StateTavern>() || Game.instance.gameMachine.InIn<StateCity>();

            if (navigationControl != null)
            {
                navigationControl.gameObject.SetActive(show);
            }
        }
    }
}
