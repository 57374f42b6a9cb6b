namespace Bellanor
{
	/// <summary>
	/// A (mayor id, vote count) pair, used by City to count votes.
	/// </summary>
	public class MayorVoteCount<T0, T1>
	{
		public T0 mayorId;
		public T1 count;

		public MayorVoteCount(T0 mayorId, T1 count)
		{
			this.mayorId = mayorId;
			this.count = count;
		}
	}
}
