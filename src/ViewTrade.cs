using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewTrade : View
    {
        public TradeControl tradePrefab;
        public TradeControl tradeControl;
        public TradeHudControl tradeHudPrefab;
        TradeHudControl tradeHudControl;
        public RectTransform tradePanel;

        public Trade trade { get; set; }

        protected override void OnViewInit()
        {
            // The trade control is created before the HUD and both go under tradePanel, so the HUD
            // is added after it and sits above it in the panel's draw order.
            tradeControl = Control.Clone(tradePrefab);
            tradeControl.SetParent(tradePanel);

            tradeHudControl = Control.Clone(tradeHudPrefab);
            tradeHudControl.SetParent(tradePanel);
        }

        protected override void OnViewShutdown()
        {
            // Both controls are made in OnViewInit, so shutdown destroys both; show and hide leave
            // them alive.
            Control.Destroy(tradeControl);
            Control.Destroy(tradeHudControl);
        }

        protected override void OnViewShow()
        {

        }

        protected override void OnViewHide()
        {

        }


    }
}
