/*
 * Square grid cell with top-left and bottom texts, a loaded image and its content rectangle.
 */
using SimpleJSON;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class DetailGenericGridSquareControl : DetailGenericGridControl
	{
		public TextMeshProUGUI topLeftText;	
		public TextMeshProUGUI bottomText;
		public ImageLoader image;
		public RectTransform content;
	}
}
