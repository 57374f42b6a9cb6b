/*
 * Holds serialized prefab references for the game's popup controls and the promotions screen in
 * one component; it defines no behaviour of its own.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	public class PopupsControls : MonoBehaviour 
	{
        /// <summary>
        /// Public fields on a MonoBehaviour are serialized by Unity, so each one is assigned in the
        /// inspector rather than in code.
        /// </summary>
        public AlertPopupControl       AlertPopupPrefab;
		public ErrorPopupControl       ErrorPopupControl;
		public ItemPopupControl        ItemPopupControl;
		public RecipeUnlockPopupControl RecipeUnlockPopupControl;
		public ExceptionnalCraftPopupControl ExceptionnalCraftPopupControl;
		public DailyGemsPopupControl   DailyGemsPopupControl;
		public PlayerLevelUpPopupControl PlayerLevelUpPopupControl;
		public ChestPopupControl 	   ChestPopupControl;
        public PushNotificationPopupControl PushNotificationPopupControl;
        public FragmentPopupControl    FragmentPopupControl;
        public PromotionsControl       promotionsPrefab;
		public ModuleUpgradePopupControl	moduleUpgradePopupPrefab;
	}
}
