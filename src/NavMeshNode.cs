using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// One cell of the navigation grid. An agent (baseAI) reserves the node it is heading to;
    /// blocked marks a node under a module, anchor the spot from which a module is used.
    /// </summary>
    public class NavMeshNode
    {
        public Vector2i isoPosition;
        public eFloorId floorId;
        public bool walkable;
        public bool spawnable;
        public bool blocked;
        public bool anchor;
        public BaseAI baseAI;

        public NavMeshNode(int x, int y)
        {
            isoPosition = new Vector2i(x, y);
        }

        /// <summary>
        /// Local position of the node's centre under the floor's world root.
        /// </summary>
        public Vector3 position
        {
            get { return isoPosition.x * Floor.xUnitVector + isoPosition.y * Floor.yUnitVector; }
        }

        /// <summary>
        /// Free when an agent may stand there and nobody has reserved it.
        /// </summary>
        public bool IsFree()
        {
            return walkable && !blocked && baseAI == null;
        }

        /// <summary>
        /// Resets the node from the floor tile under it: its floor id, and walkable and spawnable
        /// as the floor type allows.
        /// </summary>
        public void UpdateFromTile(FloorTile tile, bool blocked)
        {
            floorId = tile.floorType.floorId;
            walkable = tile.floorType.walkable;
            spawnable = tile.floorType.walkable;
            this.blocked = blocked;
        }
    }
}
