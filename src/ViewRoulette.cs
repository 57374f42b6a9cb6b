/*
 * Creates a roulette control under UIContent on each show and wires it to the world camera, the
 * canvas field and the roulette object control. It destroys the control on hide, so each show
 * starts with a new control.
 */
using Bellanor;
using UnityEngine;

namespace Bellanor
{
    public class ViewRoulette : View 
    {
        public RectTransform UIContent;
        public RouletteControl roulettePrefab;
        private RouletteControl rouletteControl;
        public Camera worldCamera;
        public Canvas uiCamera;
        public RouletteObjControl rouletteObjControl;
        
        protected override void OnViewShow()
        {
            base.OnViewShow();
            rouletteControl = Control.Clone(roulettePrefab, false);
            rouletteControl.SetParent(UIContent);
            rouletteControl.rouletteObjControl = this.rouletteObjControl;
            rouletteControl.worldCamera = this.worldCamera;
            rouletteControl.canvas = this.uiCamera;
        }

        protected override void OnViewHide()
        {
            base.OnViewHide();
            Control.Destroy(rouletteControl);
        }
    }
}
