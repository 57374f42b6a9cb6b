using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// A FieldList of any element type, as NetworkObject sees it when filling it from a JSON array.
	/// </summary>
	public interface IFieldList
	{
		void UpdateFrom(List<object> src);
	}
}
