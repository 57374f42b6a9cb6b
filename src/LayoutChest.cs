/*
 * Holds references to the views that make up the chest screen.
 */
namespace Bellanor
{
    /// <summary>
    /// Groups the chest, top panel, tutorial and navigation views for this screen.
    /// </summary>
    public class LayoutChest : ViewLayout
    {
        public ViewChest ViewChest;
        public ViewTopPanel ViewTopPanel;
        public ViewTutorial Tutorials;
        public ViewNavigation Navigation;
    }
}
