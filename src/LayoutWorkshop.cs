/*
 * Holds the workshop's views; ViewModules reaches ViewShop through this layout to place modules.
 */
namespace Bellanor
{
    public class LayoutWorkshop : ViewLayout
    {
        public ViewWorkshop Workshop;
        public ViewShop ViewShop;
        public ViewTopPanel Inventory;
        public ViewNavigation Navigation;
        public ViewTutorial Tutorials;
    }
}
