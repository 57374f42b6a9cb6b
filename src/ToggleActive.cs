/*
 * Switches this GameObject between active and inactive based on its own activeSelf flag.
 */
using UnityEngine;

namespace Bellanor
{
	public class ToggleActive : MonoBehaviour
	{
		public void Toggle ()
		{
			this.gameObject.SetActive (!this.gameObject.activeSelf);
		}
	}
}
