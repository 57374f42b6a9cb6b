namespace Bellanor
{
	/// <summary>
	/// Music and ambiance loops; SoundManager maps each to a Master Audio sound group name.
	/// eInvalidMusicId is what a view with no ambiance gets.
	/// </summary>
	public enum eMusicId
	{
		eInvalidMusicId,
		eMusic_City,
		eMusic_Tavern,
		eMusic_ChestAmbiance,
		eMusic_Navigation,
		eMusic_QuestSuccess,
		eMusic_QuestFailure,
		eMusic_StartQuest,
	}
}
