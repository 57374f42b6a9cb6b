/*
 * Has empty lifecycle hooks; CloseWindow disposes this view through the view manager.
 */
using UnityEngine;

namespace Bellanor
{
    public class ViewRanking : View
    {
        protected override void OnViewInit()
        {
            
        }

        protected override void OnViewShutdown()
        {
           
        }

        protected override void OnViewShow()
        {
           
        }

        protected override void OnViewHide()
        {
            
        }

        public void CloseWindow()
        {
            // Disposes the view rather than calling ViewClose.
            Game.instance.views.ViewDispose(this);
        }
    }
}
