/*
 * Shows an error message when a trade is no longer available, with text chosen by whether it was
 * the user's own trade.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class TradeAlreadyGoneEvent : NetworkEvent
	{
		/// <summary>
		/// Static, so one value is shared by all instances; it picks the key suffix, e.g. true
		/// gives warning_my_trade_buy and false gives warning_my_trade_fulfill.
		/// </summary>
		public static bool isLastActionPurchase = false;
		
		[Bellanor.NetworkEventAttributeAlias("isMyTrade")]
		public bool isMyTrade;

		public TradeAlreadyGoneEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			if(isMyTrade) {
				string action = isLastActionPurchase ? "buy" : "fulfill";
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_my_trade_" + action, true), InfoPanel.MessageType.Error);
			} else {
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_gone", true), InfoPanel.MessageType.Error);
			}
			
			return base.Execute();
		}
	}
}
