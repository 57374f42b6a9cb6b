/*
 * Marks quests done. Each data key is a quest index converted to long, and each one plays the
 * completion sound, so keys "2" and "5" play it twice.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpdateQuestsEvent : NetworkEvent
	{
		public UpdateQuestsEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			foreach (var key in data.Keys)
			{
				Quest q = Game.instance.user.FindQuestByIndex(System.Convert.ToInt64(key));
				q.State.value = "done";

				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CompleteQuest);
			}
			return base.Execute();
		}
	}
}
