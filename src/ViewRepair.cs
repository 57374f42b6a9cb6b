/*
 * Shows a repair control full screen, created on init, and hands it the quest on each show. The
 * base lifecycle hook runs first in every override.
 */
namespace Bellanor
{
    public class ViewRepair : View
    {
        public RepairControl repairPrefab;
        private RepairControl repairControl;

        public Quest quest { get; set; }
        public ViewQuest viewQuest { get; set; }

        protected override void OnViewInit()
        {
            base.OnViewInit();

            repairControl = Control.Clone( repairPrefab, false );
            WindowManager.instance.SetFullScreenWindow( repairControl, false, false );
        }

        protected override void OnViewShow()
        {
            base.OnViewShow();

            // quest must be set before ViewShow, because it is passed to the control here.
            repairControl.quest = quest;
        }

        protected override void OnViewShutdown()
        {
            base.OnViewShutdown();

            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
