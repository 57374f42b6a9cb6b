/*
 * Holds references to the views that make up the roulette screen.
 */
namespace Bellanor
{
    public class LayoutRoulette : ViewLayout
    {
        public ViewRoulette ViewRoulette;
        public ViewTopPanel ViewTopPanel;
        public ViewTutorial Tutorials;
        public ViewNavigation Navigation;
    }
}
