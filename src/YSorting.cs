/*
 * On start, sets z to a tenth of the local y and gives the sprite a fixed sorting order, so higher
 * objects sit further back; e.g. y = 20 gives z = 2.
 */
using UnityEngine;

namespace Bellanor
{
	public class YSorting : MonoBehaviour 
	{
		const int Y_SORTING_ORDER = -5000;
		
		void Start() 
		{
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, transform.localPosition.y * 0.1f);
			SpriteRenderer srenderer = GetComponent<SpriteRenderer>();
			srenderer.sortingOrder = Y_SORTING_ORDER;
		}
	}
}
