/*
 * Sets the shop level, logs it, and updates each unlocked visitor found by index from its entry,
 * skipping any index with no visitor; it returns Stop directly.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UpgradeShopEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("level")]
		public long level;

		[Bellanor.NetworkEventAttributeAlias("unlockedVisitors")]
		public List<object> unlockedVisitors;
		
		public UpgradeShopEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.ShopLevel.value = level;
			// The log adds one to the level, so level 4 logs Shop:LevelUp:5.
			Analytics.LogEvent(string.Format("{0}:{1}", "Shop:LevelUp", level + 1));

			foreach (Dictionary<string, object> newVisitor in this.unlockedVisitors) {
				Visitor v = Game.instance.user.FindVisitorByIndex((long)(newVisitor["index"]));
				if (v != null) {
					v.UpdateFrom(newVisitor);
				}
			}
			
			return NetworkEventExecuteResult.Stop;
		}
	}
}
