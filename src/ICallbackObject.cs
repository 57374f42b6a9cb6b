namespace Bellanor
{
	/// <summary>
	/// An object whose members report changes through its own CallbackContext.
	/// </summary>
	public interface ICallbackObject
	{
		CallbackContext callbackContext { get; }
	}
}
