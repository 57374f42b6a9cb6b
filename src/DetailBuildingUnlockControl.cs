/*
 * Holds scene references for one unlock entry: level text with two materials, description, loaded
 * image with caption, and a checkmark.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class DetailBuildingUnlockControl : Control
	{
		public TextMeshProUGUI level;
		public Material textNormal;
		public Material textNextLevel;
		public TextMeshProUGUI description;
		public ImageLoader image;
		public TextMeshProUGUI imageDescription;
		public Image checkmark;

	}
}
