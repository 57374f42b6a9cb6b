/*
 * Handles a receipt check result. The purchase is consumed when verification completed or when the
 * message says the transaction already exists; any other failure shows the message in an OK popup.
 */
using UnityEngine;
using Opencoding.Console;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class VerifyReceiptEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("completed")]
		public bool completed;

		[Bellanor.NetworkEventAttributeAlias("id")]
		public string id;

		[Bellanor.NetworkEventAttributeAlias("transaction_id")]
		public string transaction_id;

		[Bellanor.NetworkEventAttributeAlias("message")]
		public string message;

		public VerifyReceiptEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			Logger.Log(LogCategory.Payment, "completed = {0}, id = {1}, transaction_id = {2}, message = {3}",completed,id,transaction_id,message);
			if(!completed)
			{
				// This is an exact string match, so any other wording falls through to the popup
				// without consuming.
				if(message == "tx already exists")
				{
					Game.instance.paymentsManager.Consume(id, transaction_id);
				}
				else
				{
					PopupUtils.OkPopupShow("Shop Heroes",message);
				}
			}
			else
			{
				Game.instance.paymentsManager.Consume(id, transaction_id);
			}
			return base.Execute();
		}
	}
}
