using System.Linq;



namespace Bellanor
{
    /// <summary>
    /// Base class for logic that decides when a tutorial starts and ends; it owns the Tutorial
    /// instance it spawns.
    /// </summary>
    public abstract class TutorialChecker
    {
        protected Tutorial _tutorial;

        public abstract bool StartTutorial(bool first);

        public abstract bool TutorialFinished();

        public string name;

        public void Destroy()
        {
            if (_tutorial != null)
            {
                Game.instance.DestroyObject(_tutorial.gameObject);
                _tutorial = null;

                // clear tutorial objective
                if (WindowManager.instance != null)
                {
                    // The objectives panel is cleared so it does not keep a reference to the
                    // destroyed tutorial.
                    ViewNavigation navigationView = Game.instance.views.GetLayoutView<ViewNavigation>();
                    if (navigationView != null)
                    {
                        navigationView.GetObjectivesPanel().SetTutorial(null);
                    }
                }
            }
        }

        /// <summary>
        /// get it from xml, for logic use, currently server side
        /// </summary>
        public TutorialData data
        {
            get;
            set;
        }

        /// <summary>
        /// for client use only, doesn't do anything on the serverside
        /// </summary>
        public void PlayHelp()
        {
            // Throws when no tutorial is running; SequencePlaying checks for null, but this method
            // does not.
            _tutorial.PlayHelpSequence();
        }

        public bool SequencePlaying()
        {
            if (_tutorial != null)
            {
                return _tutorial.IsPlaying();
            }
            return false;
        }
    }
}
