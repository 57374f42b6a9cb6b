namespace Bellanor
{
	/// <summary>
	/// The goal a tutorial objective waits for.
	/// </summary>
	public enum eTutorialEventType
	{
		UnlockItemGoal,
		LevelUpWorkerGoal,
		LevelUpPlayerGoal,
	}
}
