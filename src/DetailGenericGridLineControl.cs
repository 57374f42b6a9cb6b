/*
 * Line-shaped grid cell with left and right texts and a loaded image.
 */
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class DetailGenericGridLineControl : DetailGenericGridControl
	{
		public TextMeshProUGUI leftText;	
		public TextMeshProUGUI rightText;
		public ImageLoader image;
	}
}
