using System;

namespace Bellanor
{
    /// <summary>
    /// What a kind of floor allows: walking, placing modules, and which tile graphic and debug
    /// letter show it.
    /// </summary>
    public class FloorType
    {
        public eFloorId floorId;
        public bool walkable;
        public bool canPlaceModule;
        public UnityEngine.Object graphicTile;
        public string debugPrefab;
    }
}
