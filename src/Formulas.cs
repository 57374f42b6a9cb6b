using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Scene component that Game finds at start and exposes as Game.formulas; it holds nothing the
	/// code reads.
	/// </summary>
	public class Formulas : MonoBehaviour
	{
	}
}
