using UnityEngine;

namespace Bellanor
{
    public class ViewWorkers : View
    {
        public WorkerControl workerPrefab;
        public RectTransform workerPanel;

        WorkerControl workerControl;

        public ViewWorkers()
        {

        }

        protected override void OnViewInit()
        {

        }

        protected override void OnViewShutdown()
        {

        }

        protected override void OnViewShow()
        {
            // A new worker control is made on every show and replaced as full-screen window; hide
            // unsubscribes it and removes that window.
            workerControl = Control.Clone(workerPrefab);
            workerControl.onWorkerSelected += OnWorkerSelected;

            WindowManager.instance.SetFullScreenWindow(workerControl);
        }

        protected override void OnViewHide()
        {
            workerControl.onWorkerSelected -= OnWorkerSelected;
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        void OnWorkerSelected(object worker)
        {
            // Values that are not a Worker are ignored.
            if (worker is Worker)
            {
                Worker wa = worker as Worker;

                var viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.worker = wa;
                viewDetail.ViewShow();
            }
        }
 
    }
}
