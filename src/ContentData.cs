namespace Bellanor
{
	/// <summary>
	/// Names shared with the content: text key prefixes and data type values.
	/// </summary>
	public static class ContentData
	{
		public static class T
		{
			/// <summary>Text key prefix of quality names: item_quality_1, item_quality_2, ...</summary>
			public const string item_quality_ = "item_quality_";
			/// <summary>Quest type of a hero's story quest (the other type is "adventure").</summary>
			public const string story = "story";
		}
	}
}
