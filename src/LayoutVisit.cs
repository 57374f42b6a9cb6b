/*
 * Holds references to the views that make up the shop visit screen.
 */
namespace Bellanor
{
    public class LayoutVisit : ViewLayout
    {
        public ViewShopVisit ViewShopVisit;
        public ViewVisit ViewVisit;
        public ViewTutorial Tutorials;
        public ViewNavigation Navigation;
    }
}
