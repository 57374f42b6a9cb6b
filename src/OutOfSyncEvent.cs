/*
 * Shows an out-of-sync popup whose OK callback disconnects from the server, then returns the base
 * result without waiting for the popup.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class OutOfSyncEvent : NetworkEvent
	{
		public OutOfSyncEvent ()
		{
		}
		
		public override NetworkEventExecuteResult Execute ()
		{
			PopupUtils.OkPopupShow(Game.instance.text.GetText("out_of_sync_title"),Game.instance.text.GetText("out_of_sync_body"), delegate {
				Game.instance.ServerDisconnect(true);
			}, true, true);


			return base.Execute ();
		}
	}
}
