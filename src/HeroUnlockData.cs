/*
 * Describes one hero unlock and its untyped data payload. Typed accessors expose the payload, and
 * each returns null when the payload is of another type.
 */
namespace Bellanor
{
	public class HeroUnlockData
	{
		public enum Type { City, Achievement }

		public HeroUnlockData() { }

		public HeroUnlockData(Type type, long maxLevel, object data)
		{
			this.type = type;
			this.maxLevel = maxLevel;
			this.data = data;
		}

		public AchievementData achievementData
		{
			get { return data as AchievementData; }
		}

		public ImprovementData improvementData
		{
			get { return data as ImprovementData; }
		}

		public Type type;
		public long maxLevel;
		public object data;
	}
}
