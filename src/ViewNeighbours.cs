/*
 * Clones the neighbour control and shows it as a full-screen window on init, then removes that
 * window on shutdown; show and hide do nothing.
 */
namespace Bellanor
{
    public class ViewNeighbours : View
    {
        public NeighbourControl neighbourPrefab;
        private NeighbourControl neighbourControl;

        protected override void OnViewInit()
        {
            neighbourControl = Control.Clone(neighbourPrefab, false);
            WindowManager.instance.SetFullScreenWindow( neighbourControl, false, false );
        }

        protected override void OnViewShutdown()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
        }

        protected override void OnViewHide()
        {
        }
    }
}
