/*
 * Snaps an object to the nearest isometric floor cell. Snap rounds the local position to cell
 * coordinates, moves the object onto that cell and records the cell in isoPos. IsoSorting reads
 * isoPos, together with sizeX and sizeY, as the object's footprint unless lockPosition is set.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class IsoPlacement: MonoBehaviour
	{
        public bool lockPosition = false;
        public int sizeX = 1;
        public int sizeY = 1;

        public Vector2i isoPos;


        public void Snap()
        {
            int x, y;
            Floor.GetRoundIsoPosFromLocalPos(transform.localPosition, out x, out y); 
            transform.localPosition = (float)x * Floor.xUnitVector + (float)y * Floor.yUnitVector;

            isoPos.x = x;
            isoPos.y = y;
        }
    }
}
