/*
 * Shows the chest-opening screen. On show it clones the chest prefab into the panel and gives it
 * the chest being opened, the spawn point and the camera; on hide it destroys that clone.
 */
using Bellanor;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewChest : View
    {
        public InventoryItemProxy iip { get; set; }

        public Transform spawnPoint;
        public ChestCamera chestCamera;
        public RectTransform chestPanel;
        public ChestControl chestPrefab;


        private ChestControl _chestControl;

        protected override void OnViewInit()
        {
        }

        protected override void OnViewShow()
        {
            base.OnViewShow();

            _chestControl = Control.Clone(chestPrefab, false);
            _chestControl.SetParent(chestPanel);
            // The pending chest is taken before the global is cleared, so one showing uses up each
            // chest.
            _chestControl.inventoryChest = Game.instance.currentChestOpening;
            Game.instance.currentChestOpening = null;
            _chestControl.spawnPoint = spawnPoint;
            _chestControl.chestCamera = chestCamera;
        }


        protected override void OnViewHide()
        {
            Control.Destroy(_chestControl);
        }

        protected override void OnViewShutdown()
        {
        }

    }
}
