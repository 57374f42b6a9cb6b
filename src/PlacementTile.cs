/*
 * Holds a tile's sprite renderer and a flag for whether placement on it is valid, with no logic.
 */
using UnityEngine;

namespace Bellanor
{ 
    public class PlacementTile : MonoBehaviour
    {
        public SpriteRenderer spriteRenderer;
        public bool validPlacement;

        
	    public PlacementTile()
        {
        }
    }
}
