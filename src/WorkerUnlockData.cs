/*
 * Describes one way a worker is unlocked: a kind, a level cap and an untyped payload.
 */
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class WorkerUnlockData
	{
		public enum Type
		{
			City,
			Achievement
		}

		public Type type;
		public long maxLevel;
		public object data;

		public WorkerUnlockData()
		{
		}

		public WorkerUnlockData(Type type, long maxLevel, object data)
		{
			this.type = type;
			this.maxLevel = maxLevel;
			this.data = data;
		}

		/// <summary>
		/// Returns data only when it is an AchievementData, and null otherwise, without consulting
		/// type. improvementData works the same way for ImprovementData.
		/// </summary>
		public AchievementData achievementData
		{
			get
			{
				if (data is AchievementData)
				{
					return data as AchievementData;
				}
				return null;
			}
		}

		public ImprovementData improvementData
		{
			get
			{
				if (data is ImprovementData)
				{
					return data as ImprovementData;
				}
				return null;
			}
		}
	}
}
