/*
 * Accumulates parsed streak rules into the modifiers for a spin. The starting values are neutral:
 * a multiplier of 1, quantities of 1 and no added gems.
 */
namespace Bellanor
{
	public class RouletteStreaks 
	{

		public long spinQuantity;
		public long itemMinQuality;
		public long itemMaxQuality;
		public long gemsAdd;
		public float goldMultiplier = 1f;
		public long itemMinQuantity = 1;
		public long itemMaxQuantity = 1;
		public long siMinQuantity = 1;
		public long siMaxQuantity = 1;
		public long keyQuantity = 1;

		/// <summary>
		/// Each kind overwrites its own fields, so when two rules of the same kind are added, the
		/// last one wins. GemsAdd is the exception and sums: adding 2 and then 3 gives gemsAdd 5.
		/// </summary>
		public void AddStreak(RouletteStreakData sData)
		{
			switch (sData.streakType)
			{
				case RouletteStreakData.StreakType.SpinQuantity: spinQuantity = sData.max; break;
				case RouletteStreakData.StreakType.GoldMultiplier:  goldMultiplier = sData.mult ; break;
				case RouletteStreakData.StreakType.ItemQuantity: itemMinQuantity = sData.min;  itemMaxQuantity = sData.max; break;
				case RouletteStreakData.StreakType.ItemQuality:  itemMinQuality = sData.min; itemMaxQuality = sData.max; break;
				case RouletteStreakData.StreakType.SiQuantity: siMinQuantity = sData.min; siMaxQuantity = sData.max; break;
				case RouletteStreakData.StreakType.GemsAdd: gemsAdd += sData.add; break;
				case RouletteStreakData.StreakType.KeyQuantity: keyQuantity = sData.max; break;
			}
		}
	}
}
