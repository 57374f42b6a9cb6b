namespace Bellanor
{
	/// <summary>
	/// Components told by the editor before their data is saved (SpriteLoader).
	/// </summary>
	public interface IEditorDataCallback
	{
		void OnEditorWillSave();
	}
}
