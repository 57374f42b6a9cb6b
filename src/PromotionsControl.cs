/*
 * Full-screen promotions list that fills itself in Start from the user's promotions and closes
 * from its exit button. A promotion is listed only when it is valid and an asset named
 * "PromotionTemplate" plus its name loads, which is the same name PromotionControl clones. After
 * the items are added, the list is rebuilt and the scroller's end-drag handling runs once with no
 * event data.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JsonFx.Json;
using JsonFx.Serialization;
using JsonFx.Serialization.Resolvers;

namespace Bellanor
{
	public class PromotionsControl : Control
	{
		public ButtonController exitButton;
        public TextMeshProUGUI topText;
		public ListView listView;
		public ListViewScroller listViewScroller;
        public LoginNotificationControl loginNotificationControl;

		//--------------------------------------------------------------------
		protected override void Start()
		{
			base.Start();

			topText.text = Game.instance.text.GetText("login_notification_title");

            exitButton.onClick.AddListener(OnExit);

            InitPromotions();
		}

        //--------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();

            exitButton.onClick.RemoveListener(OnExit);
        }

		//--------------------------------------------------------------------
		void InitPromotions()
		{
            foreach (Promotion promotion in Game.instance.user.Promotions)
            {
                GameObject promotionTemplate = Game.instance.assets.LoadGameObject("PromotionTemplate" + promotion.name);
                // Both tests must pass; a valid promotion with no matching template asset is
                // skipped silently.
                if (promotion.isValid && promotionTemplate != null)
                {
                    listView.AddItem(promotion);
                }
            }

            listView.UpdateList();
            listViewScroller.OnEndDrag(null);
		}
		
        //--------------------------------------------------------------------
        void OnExit()
		{
			// Removes the current full-screen window rather than a popup, matching how this screen
			// is shown.
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}
	}
}
