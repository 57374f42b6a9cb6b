using System;

namespace Bellanor
{
    /// <summary>
    /// One cell of the floor grid: its floor type, the wall it carries, and the module standing on
    /// it, one slot per module type (indexed by (int)eModuleType).
    /// </summary>
    public class FloorTile
    {
        public FloorType floorType;
        public Vector2i isoPosition;
        public eWallType wallType;
        public eWallOrientation wallOrienttaion;
        public GameModule[] CurrentModule = new GameModule[Enum.GetValues(typeof(eModuleType)).Length];

        public FloorTile(FloorType floorType, int x, int y)
        {
            this.floorType = floorType;
            isoPosition = new Vector2i(x, y);
        }
    }
}
