/*
 * Shows the tavern control full screen for a hero and opens a quest view when a quest or adventure
 * card is picked. The control is created and subscribed on init, the hero is passed on each show,
 * and shutdown unsubscribes and removes the window.
 */
namespace Bellanor
{
    public class ViewTavernPatron : View
    {
        public TavernControl tavernPrefab;
        public Customer hero { get; set; }

        private TavernControl tavernControl;

        protected override void OnViewInit()
        {
            tavernControl = Control.Clone(tavernPrefab, false);
            tavernControl.onTavernCardSelected += OnTavernCardSelected;

            WindowManager.instance.SetFullScreenWindow( tavernControl, false, false );
        }

        protected override void OnViewShutdown()
        {
            tavernControl.onTavernCardSelected -= OnTavernCardSelected;
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
            tavernControl.hero = hero;
        }

        protected override void OnViewHide()
        {
            
        }

        private void OnTavernCardSelected( object cardData )
        {
            // Null and any other card type are ignored.
            if (cardData == null || !(cardData is QuestData || cardData is AdventureData))
            {
                return;
            }

            // The new ViewQuest gets exactly one of questData or adventureData, and with quest
            // unset it opens in setup mode.
            ViewQuest viewQuest = Game.instance.views.ViewCreate<ViewQuest>();
            if (cardData is QuestData)
            {
                viewQuest.questData = cardData as QuestData;
            }
            else
            {
                viewQuest.adventureData = cardData as AdventureData;
            }
            viewQuest.ViewShow();
        }
    }
}
