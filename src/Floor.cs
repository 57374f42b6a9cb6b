/*
 * Models a shop floor as two grids: coarse graphic tiles read from a text layout, each split into
 * a square block of finer tiles. The finer tiles carry the floor type, wall flags and placed
 * modules, and a NavMesh at the same fine resolution is used for agent spawning and pathfinding.
 * The layout constructor builds the tiles, derives walls from neighbouring grass or exterior
 * cells, then copies tile data into the nav mesh; the other constructor fills the nav mesh from
 * scene transforms instead. Setup must follow before mouse picking, debug drawing or module
 * moving. AddModule and RemoveModule keep tile slots, blocked nav nodes and the id registry in
 * step, while StartMoveModule, UpdatePlacementHelper and StopMoveModule drive the placement
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class Floor
    {
        public const float GraphicTileHalfWidth = 4.0f;
        public const float GraphicTileHalfHeight = 2.3f;
        /// <summary>
        /// Logic tiles are a third of a graphic tile per axis: 4.0 / 3 ≈ 1.333 wide and 2.3 / 3 ≈
        /// 0.767 high (half extents).
        /// </summary>
        public const float TileHalfWidth = GraphicTileHalfWidth / 3.0f;
        public const float TileHalfHeight = GraphicTileHalfHeight / 3.0f;
        /// <summary>
        /// Iso axes in local space: one step in iso x moves left and up by (-1.333, 0.767), one
        /// step in iso y moves right and up by (1.333, 0.767). Tile (i, j) sits at xUnitVector * i
        /// + yUnitVector * j, and the Barycentric-based picking methods invert that mapping.
        /// </summary>
        public static readonly Vector3 xUnitVector = new Vector3(-TileHalfWidth, TileHalfHeight);
        public static readonly Vector3 yUnitVector = new Vector3(TileHalfWidth, TileHalfHeight);
        public static readonly Vector3 xGraphicUnitVector = xUnitVector * 3.0f;
        public static readonly Vector3 yGraphicUnitVector = yUnitVector * 3.0f;

        public bool showDebugMavMesh { get; internal set; }

        /// <summary>
        /// Alpha of the placement overlay; reset to 0 when a move starts or stops and raised toward
        /// 1 by UpdatePlacementHelper.
        /// </summary>
        private float _fadeAlpha;

        /// <summary>
        /// Overlay fade rate per second; at 3 the overlay reaches full alpha after about a third of
        /// a second.
        /// </summary>
        public static readonly float FADE_SPEED = 3f;

        /// <summary>
        /// Added to the moving module's IsoSorting offset while it is dragged so it draws above the
        /// rest, and subtracted again in StopMoveModule; the two calls must stay paired or the
        /// offset drifts.
        /// </summary>
        private const float MOVING_MODULE_SORT_OFFSET = 1000.0f;

        public System.Action onMoveModuleStart;
        public System.Action onMoveModuleEnd;

        private UnityEngine.Object _floorTileResource;
        private UnityEngine.Object _workShopTileResource;
        private GameObject _navDebugRoot;
        private GameObject _moveHelperRoot;
        private GameObject _moduleFootprintRoot;
        private GameModule _movingModule;
        private Transform _debugRoot;

        /// <summary>
        /// Coarse grid, one entry per layout cell, whereas _tiles below is the finer grid that
        /// placement, walls and navigation work on.
        /// </summary>
        private FloorTile[,] _floorGraphicsTiles;
        private FloorTile[,] _tiles;
        /// <summary>
        /// Overlay tiles for module moving, created lazily per fine cell on the first move that
        /// needs them and then reused by toggling their active state.
        /// </summary>
        private PlacementTile[,] _helperTiles;
        private NavMesh _navMesh;
        
        /// <summary>
        /// Same shape as the nav grid, but each cell holds a coordinate from a random permutation
        /// of all cells, so scanning it in order visits nav nodes in shuffled order.
        /// </summary>
        private Vector2i[,] _randomIndices;
        
        private Dictionary<eFloorId, FloorType> _tileCodeToTileIType;
        private Dictionary<string, eFloorId> _tileNameToTileId;
        private Dictionary<eValidateTileId, string> _tileValidIdToResName;
        /// <summary>
        /// Modules registered by their module Id; modules with a null Id are placed on tiles but
        /// never entered here.
        /// </summary>
        private Dictionary<string, GameModule> _modules;

        /// <summary>
        /// Alpha is 0 here because UpdatePlacementHelper always replaces it with the current fade
        /// alpha; ShowModuleFootPrint forces it to 1.
        /// </summary>
        private Color _validPlacementColor = new Color(0.78f, 1.0f, 0.30f, 0f);
        private Color _invalidPlacementColor = new Color(1.0f, 0f, 0f, 0f);

        public Camera _camera;
        private Vector3 _worldRootPos;

        public int gfxSizeX { get;  set; }
        public int gfxSizeY { get;  set; }
        public int sizeX { get;  set; }
        public int sizeY { get;  set; }
        public float fadeAlpha {     get { return _fadeAlpha;  }private set { _fadeAlpha = value; } }
        public Vector3 WorldRootPos { get { return _worldRootPos; } }
        public FloorTile[,] floorGfxTiles { get { return _floorGraphicsTiles; } }

        /// <summary>
        /// True between StartMoveModule and StopMoveModule; both use it to ignore repeated calls.
        /// </summary>
        private bool _floorHelperActive;

        /// <summary>
        /// Nav position of the counter's anchor (module iso position plus anchor offset), handed
        /// out for eShopCounter requests.
        /// </summary>
        private Vector2i _counterAnchor;
        private GameModule _counter;
        /// <summary>
        /// Shop nodes near the counter, shuffled; null until a counter module is added.
        /// </summary>
        private List<NavMeshNode> _counterNodes;

        /// <summary>
        /// Layout cells are one-letter codes; a null cell counts as grass, and any code missing
        /// from _tileNameToTileId throws KeyNotFoundException in CreateBaseFloor. The call order at
        /// the end matters: CreateBaseFloor allocates _tiles and _navMesh, CreateWalls needs the
        /// filled tiles, and the nav mesh copy needs the wall flags.
        /// </summary>
        public Floor(string[,] layout)
        {
            _floorTileResource = Game.instance.assets.LoadGameObject("StoreFloor");
            _workShopTileResource = Game.instance.assets.LoadGameObject("WorkshopTile");

            // Grass: not walkable and, with canPlaceModule left at its default, rejected by
            // ValidateModuleOnTile and skipped by the second wall pass.
            FloorType emptyFloorType = new FloorType();
            emptyFloorType.walkable = false;

            FloorType shopFloorType = new FloorType
            {
                debugPrefab = "X",
                floorId = eFloorId.eShop,
                walkable = true,
                canPlaceModule = true,
                graphicTile = _floorTileResource
            };

            FloorType invalidFloorType = new FloorType
            {
                debugPrefab = "D",
                floorId = eFloorId.eEntry,
                walkable = false,
            };

            FloorType extFloorType = new FloorType
            {
                debugPrefab = "D",
                floorId = eFloorId.eExterior,
                walkable = false,
                canPlaceModule = true
            };

            FloorType workShopFloorType = new FloorType
            {
                debugPrefab = "X",
                floorId = eFloorId.eWorkshop,
                walkable = true,
                canPlaceModule = true,
                graphicTile = _workShopTileResource
            };

            FloorType tavernFloorType = new FloorType
            {
                debugPrefab = "X",
                floorId = eFloorId.eTavern,
                walkable = true,
                canPlaceModule = true,
                graphicTile = _workShopTileResource
            };

            // Counter-area floor: walkable but without canPlaceModule, so modules cannot go here
            // and CreateWalls adds no walls along x around it.
            FloorType npcShopFloorType = new FloorType()
            {
                debugPrefab = "X",
                floorId = eFloorId.eBarMan,
                walkable = true,
                graphicTile = _floorTileResource
            };

            _tileCodeToTileIType = new Dictionary<eFloorId, FloorType>()
            {
                { eFloorId.eGrass, emptyFloorType},
                { eFloorId.eShop, shopFloorType},
                { eFloorId.eExterior, extFloorType},
                { eFloorId.eEntry, invalidFloorType},
                { eFloorId.eWorkshop, workShopFloorType},
                { eFloorId.eTavern, tavernFloorType},
                { eFloorId.eBarMan, npcShopFloorType},
            };

            _tileNameToTileId = new Dictionary<string, eFloorId>
            {
                { "F", eFloorId.eShop},
                { "B", eFloorId.eWorkshop},
                { "E", eFloorId.eExterior},
                { "D", eFloorId.eEntry},
                { "X", eFloorId.eTavern},
                { "A", eFloorId.eBarMan},
                { string.Empty, eFloorId.eGrass}
            };

            // Maps a validation result to the overlay resource; out-of-bounds maps to an empty
            // string, which StartMoveModule treats as "draw no helper tile".
            _tileValidIdToResName = new Dictionary<eValidateTileId, string>
            {
                { eValidateTileId.eInvalid, "placement_tile"},
                { eValidateTileId.eValid, "placement_tile"},
                { eValidateTileId.eOutOfBounds, string.Empty},
            };

            CreateBaseFloor(layout);
            CreateWalls(ref _tiles);
            CreateNavMeshFromSpreadsheet(_tiles);
            _modules = new Dictionary<string, GameModule>();
        }

        /// <summary>
        /// Fills only sizes, random indices and the nav mesh from scene data; _tiles, the graphic
        /// tiles, the lookup tables and _modules are left unset, and _modules is only created later
        /// by Setup.
        /// </summary>
        public Floor(System.Collections.Generic.List<Transform> navmeshRoots)
        {
            CreateNavMeshFromUnityData(navmeshRoots);
        }

        public GameModule GetCounter()
        {
            return _counter;
        }

        /// <summary>
        /// Writes one coarse tile plus the block of fine tiles it covers, indexed from i * 3 and j
        /// * 3; for example coarse cell (2, 1) covers fine cells x 6..8 and y 3..5.
        /// </summary>
        private void CreateSubTiles(eFloorId floorId, int i, int j, string[,] layout)
        {
            FloorTile graphicsTile = new FloorTile(_tileCodeToTileIType[floorId], i, j);
            _floorGraphicsTiles[i, j] = graphicsTile;

            for (int x = 0; x < LayoutData.SubTilesInGraphicsTiles; x++)
            {
                for (int y = 0; y < LayoutData.SubTilesInGraphicsTiles; y++)
                {
                    _tiles[i * 3 + x, j * 3 + y] = new FloorTile(_tileCodeToTileIType[floorId], i * 3 + x, j * 3 + y);
                }
            }
        }

        /// <summary>
        /// Fills both grids with grass first, so any fine cell not covered by the layout loop stays
        /// non-walkable grass. The layout must be at least ShopSizeInGraphicsTile in both
        /// dimensions.
        /// </summary>
        private void CreateBaseFloor(string[,] layout)
        {
            gfxSizeX = LayoutData.ShopSizeInGraphicsTile;
            gfxSizeY = LayoutData.ShopSizeInGraphicsTile;
            _floorGraphicsTiles = new FloorTile[gfxSizeX, gfxSizeY];

            for (int i = 0; i < gfxSizeX; i++)
            {
                for (int j = 0; j < gfxSizeY; j++)
                {
                    _floorGraphicsTiles[i, j] = new FloorTile(_tileCodeToTileIType[eFloorId.eGrass], i, j);
                }
            }

            sizeX = gfxSizeX * LayoutData.SubTilesInGraphicsTiles;
            sizeY = gfxSizeY * LayoutData.SubTilesInGraphicsTiles;

            _tiles = new FloorTile[sizeX, sizeY];
            _helperTiles = new PlacementTile[sizeX, sizeY];

            for (int i = 0; i < sizeX; i++)
            {
                for (int j = 0; j < sizeY; j++)
                {
                    _tiles[i, j] = new FloorTile(_tileCodeToTileIType[eFloorId.eGrass], i, j);
                }
            }

            _navMesh = new NavMesh(sizeX);
            _randomIndices = new Vector2i[sizeX, sizeY];
            
            // Needs _randomIndices to be allocated with its final size before this call, since the
            // permutation is built from its dimensions.
            GenerateRandomIndices();
            
            for (int i = 0; i < LayoutData.ShopSizeInGraphicsTile; i++)
            {
                for (int j = 0; j < LayoutData.ShopSizeInGraphicsTile; j++)
                {
                    string tileName = layout[i, j] != null ? layout[i, j] : string.Empty;
                    CreateSubTiles(_tileNameToTileId[tileName], i, j, layout);
                }
            }
        }

        /// <summary>
        /// Derives wall flags from which neighbours are grass or exterior, in two passes. The loops
        /// skip the outer ring of cells, so a wall is never marked on the last row or column, which
        /// keeps the +1 neighbours used by CreateNavMeshFromSpreadsheet in range.
        /// </summary>
        private void CreateWalls(ref FloorTile[,] tiles)
        {
            for (int i = 1; i < tiles.GetLength(0) - 1; i++)
            {
                for (int j = 1; j < tiles.GetLength(1) - 1; j++)
                {
                    eFloorId id = tiles[i, j].floorType.floorId;
                    // Floor ids that compare below eShop never get walls.
                    if (id < eFloorId.eShop)
                    {
                        continue;
                    }
                    // First pass looks along y: open ground at j + 1 makes a front wall facing y,
                    // otherwise open ground at j - 1 makes a back wall.
                    eFloorId pos = tiles[i, j + 1].floorType.floorId;
                    eFloorId neg = tiles[i, j - 1].floorType.floorId;
                    if (pos == eFloorId.eGrass || pos == eFloorId.eExterior)
                    {
                        tiles[i, j].wallType = eWallType.eWall;
                        tiles[i, j].wallOrienttaion = eWallOrientation.eY;
                    }
                    else if (neg == eFloorId.eGrass || neg == eFloorId.eExterior)
                    {
                        tiles[i, j].wallType = eWallType.eBackWall;
                    }
                }
            }

            for (int j = 1; j < tiles.GetLength(1) - 1; j++)
            {
                for (int i = 1; i < tiles.GetLength(0) - 1; i++)
                {
                    eFloorId id = tiles[i, j].floorType.floorId;
                    if (id < eFloorId.eShop)
                    {
                        continue;
                    }
                    // Also skips tiles with canPlaceModule off, which among the floor types here
                    // covers the barman floor and the entry floor.
                    if (!tiles[i, j].floorType.canPlaceModule)
                    {
                        continue; // HACK: skip counter because we don't want to add any walls around the counter
                    }
                    eFloorId pos = tiles[i + 1, j].floorType.floorId;
                    eFloorId neg = tiles[i - 1, j].floorType.floorId;
                    // Second pass looks along x and only upgrades: a back wall is not written over
                    // a front wall, and a front wall that already faces y becomes a corner. For
                    // example, a cell with grass at both j + 1 and i + 1 ends up as eWall with
                    // eCorner.
                    if (neg == eFloorId.eGrass || neg == eFloorId.eExterior)
                    {
                        if (tiles[i, j].wallType != eWallType.eWall)
                        {
                            tiles[i, j].wallType = eWallType.eBackWall;
                        }
                    }
                    else if (pos == eFloorId.eGrass || pos == eFloorId.eExterior)
                    {
                        tiles[i, j].wallType = eWallType.eWall;
                        if (tiles[i, j].wallOrienttaion == eWallOrientation.eY)
                        {
                            tiles[i, j].wallOrienttaion = eWallOrientation.eCorner;
                        }
                        else
                        {
                            tiles[i, j].wallOrienttaion = eWallOrientation.eX;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The nav grid here is 8 cells wider per side than the layout grid. Every child of each
        /// root must carry IsoPlacement and NavMeshInfo, and its iso position must fall inside the
        /// grid; each listed node becomes walkable.
        /// </summary>
        private void CreateNavMeshFromUnityData(List<Transform> navMeshroots)
        {
            sizeX = LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles + 8;
            sizeY = LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles + 8;
            _navMesh = new NavMesh(sizeX);

            _randomIndices = new Vector2i[sizeX, sizeY];

            GenerateRandomIndices();

            foreach (Transform root in navMeshroots)
            {
                foreach (Transform node in root)
                {
                    Vector2i pos = node.GetComponent<IsoPlacement>().isoPos;
                    NavMeshInfo info = node.GetComponent<NavMeshInfo>();
                    _navMesh[pos.x, pos.y].floorId = info.id;
                    _navMesh[pos.x, pos.y].walkable = true;
                    _navMesh[pos.x, pos.y].spawnable = info.spawnable;
                }
            }
        }

        /// <summary>
        /// Copies tile data into nav nodes. Iterating from the highest index down means each i + 1
        /// or j + 1 neighbour has already been processed, so the flags set on it here are written
        /// last.
        /// </summary>
        private void CreateNavMeshFromSpreadsheet(FloorTile[,] tiles)
        {
            string[,] tileString = new string[tiles.GetLength(0), tiles.GetLength(0)];

            for (int i = tiles.GetLength(0)-1; i >= 0; i--)
            {
                for (int j = tiles.GetLength(1)-1; j >= 0; j--)
                {
                    FloorTile tile = tiles[i, j];
                    NavMeshNode node = _navMesh[i, j];
                    node.UpdateFromTile(tile, false);

                    // Non-walkable tiles keep whatever UpdateFromTile set and skip the wall and
                    // spawn handling below.
                    if (tile.floorType.walkable == false)
                    {
                        tileString[i,j] = "G";
                        continue;
                    }

                    node.walkable = true;
                    // Wall cells and the cells just past them on the wall's side stay walkable but
                    // cannot be spawn points; corners mark the three cells at +x, +y and +x+y.
                    if (tile.wallType == eWallType.eBackWall || tile.wallType == eWallType.eWall)
                    {
                        node.spawnable = false;
                        if (tile.wallOrienttaion == eWallOrientation.eX)
                        {
                            NavMeshNode next = _navMesh[i + 1, j];
                            next.walkable = true;
                            next.spawnable = false;
                            tileString[i + 1, j] = "X";
                        }
                        else if (tile.wallOrienttaion == eWallOrientation.eY)
                        {
                            NavMeshNode next = _navMesh[i, j + 1];
                            next.walkable = true;
                            next.spawnable = false;
                            tileString[i, j + 1] = "Y";
                        }
                        else if (tile.wallOrienttaion == eWallOrientation.eCorner)
                        {
                            NavMeshNode next = _navMesh[i, j + 1];
                            next.walkable = true;
                            next.spawnable = false;
                            tileString[i, j + 1] = "C";
                            next = _navMesh[i + 1, j];
                            next.walkable = true;
                            next.spawnable = false;
                            tileString[i + 1, j] = "C";
                            next = _navMesh[i + 1, j + 1];
                            next.walkable = true;
                            next.spawnable = false;
                            tileString[i + 1, j + 1] = "C";
                        }
                        tileString[i, j] = "W";                        
                    }
                    else
                    {
                        tileString[i, j] = "S";
                    }
                    // Only cells with i a multiple of 3 and j even may stay spawnable: for example
                    // (3, 4) keeps its flag while (4, 4) and (3, 5) lose it, spacing spawn points
                    // apart.
                    if (i % 3 != 0 || j % 2 != 0)
                    {
                        node.spawnable = false;
                    }
                }
            }
        }

        /// <summary>
        /// Each child of the root is a path whose consecutive children are axis-aligned waypoints;
        /// every node on each segment, both ends included, becomes walkable. For example, waypoints
        /// (6, 5) then (2, 5) mark x = 2..6 at y = 5. A path with fewer than two children marks
        /// nothing.
        /// </summary>
        public void AddNavMesh(Transform navMeshRoot)
        {
            foreach (Transform node in navMeshRoot)
            {
                for (int i = 0; i < node.childCount - 1; i++)
                {
                    IsoPlacement current = node.GetChild(i).GetComponent<IsoPlacement>();
                    IsoPlacement next = node.GetChild(i + 1).GetComponent<IsoPlacement>();
                    // a and b start as the current y and x; the branch below swaps ends so the
                    // loop always runs from the smaller coordinate up to the larger.
                    bool xStep = (next.isoPos.x - current.isoPos.x) != 0;
                    int a = current.isoPos.y;
                    int b = current.isoPos.x;
                    // When two waypoints are equal, xStep is false and the y branch marks that
                    // single node.
                    if (xStep)
                    {
                        Debug.Assert(current.isoPos.y == next.isoPos.y);
                        int start = next.isoPos.x;
                        if (next.isoPos.x < current.isoPos.x)
                        {
                            start = b;
                            b = next.isoPos.x;
                        }
                        for (; b <= start; b++)
                        {
                            NavMeshNode node2 = _navMesh[b, a];
                            node2.walkable = true;
                        }
                    }
                    else
                    {
                        Debug.Assert(current.isoPos.x == next.isoPos.x);
                        int start = next.isoPos.y;
                        if (next.isoPos.y < current.isoPos.y)
                        {
                            start = a;
                            a = next.isoPos.y;
                        }
                        for (; a <= start; a++)
                        {
                            NavMeshNode node3 = _navMesh[b, a];
                            node3.walkable = true;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Redraws debug output only when it is already visible: the floor when the debug root has
        /// children, the nav mesh when its root has children. Old floor debug objects are collected
        /// into a list before destruction rather than destroyed while enumerating the transform.
        /// </summary>
        private void UpdateDebug()
        {
            if (_debugRoot && _debugRoot.childCount > 0)
            {
                List<GameObject> children = new List<GameObject>();
                foreach (Transform child in _debugRoot)
                {
                    children.Add(child.gameObject);
                }
                children.ForEach(delegate(GameObject child)
                {
                    Game.instance.DestroyObject(child);
                });
                DrawDebugFloor(_debugRoot);
            }
            if (_navDebugRoot != null && _navDebugRoot.transform.childCount > 0)
            {
                DrawNavMesh(true);
            }
        }

        private void OnMoveModuleStart()
        {
            if (onMoveModuleStart != null)
            {
                Utils.Fire(onMoveModuleStart);
            }
        }

        private void OnMoveModuleEnd()
        {
            if (onMoveModuleEnd != null)
            {
                Utils.Fire(onMoveModuleEnd);
            }
        }

        /// <summary>
        /// Builds a list of every grid coordinate, then draws entries at random without
        /// replacement, so each coordinate appears exactly once across _randomIndices.
        /// </summary>
        private void GenerateRandomIndices()
        {
            List<Vector2i> v = new List<Vector2i>();
            for (int i = 0; i < _randomIndices.GetLength(0); ++i)
            {
                for (int j = 0; j < _randomIndices.GetLength(1); ++j)
                {
                    v.Add(new Vector2i(i, j));
                }
            }

            for (int i = 0; i < _randomIndices.GetLength(0); ++i)
            {
                for (int j = 0; j < _randomIndices.GetLength(1); ++j)
                {
                    int index = UnityEngine.Random.Range(0, v.Count);
                    _randomIndices[i, j] = v[index];
                    v.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// No bounds check here; indexing is left to NavMesh.
        /// </summary>
        public NavMeshNode GetNavNode(int x, int y)
        {
            return _navMesh[x, y];
        }
        /// <summary>
        /// Must run before mouse picking, DrawNavMesh or StartMoveModule, which rely on the camera,
        /// root position and helper roots set here. It also replaces the module registry with a new
        /// empty one.
        /// </summary>
        public void Setup(UnityEngine.Camera camera, Vector3 worldRootPos)
        {
            _camera = camera;
            _worldRootPos = worldRootPos;
            _modules = new Dictionary<string, GameModule>();

            if (_moveHelperRoot == null)
            {
                _moveHelperRoot = new GameObject("MoveHelperRoot");
            }
            if (_navDebugRoot == null)
            {
                _navDebugRoot = new GameObject("NavMeshDebugRoot");
            }
            // Places the nav debug root 5 units beyond the camera along z.
            _navDebugRoot.transform.position = new Vector3(_worldRootPos.x, _worldRootPos.y, _camera.transform.position.z + 5f);
        }

        /// <summary>
        /// Converts the mouse to world space, then to iso coordinates relative to the floor root. w
        /// is the weight on xUnitVector and v the weight on yUnitVector; for example, local
        /// position (1.333, 3.833) = 2 * xUnitVector + 3 * yUnitVector gives (2, 3).
        /// System.Math.Round rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public void GetRoundIsoPosFromMouse(out int isoX, out int isoY)
        {
            Vector3 worldPos = _camera.ScreenToWorldPoint(Input.mousePosition);
            
            float u, v, w;
            CMath.Barycentric(worldPos - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector, out u, out v, out w);
            isoX = (int) System.Math.Round(w);
            isoY = (int) System.Math.Round(v);
        }

        /// <summary>
        /// Same conversion for the viewport centre, but the int cast truncates toward zero: 2.9
        /// becomes 2 and -0.4 becomes 0.
        /// </summary>
        public void GetIsoPosFromScreenCenter(out int isoX, out int isoY)
        {
            Vector3 worldPos = _camera.ViewportToWorldPoint(new Vector2(0.5f, 0.5f));

            float u, v, w;
            CMath.Barycentric(worldPos - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector, out u, out v, out w);
            isoX = (int) w;
            isoY = (int) v;
        }

        /// <summary>
        /// Truncating counterpart of GetRoundIsoPosFromMouse, returning the cell whose origin
        /// corner lies at or before the pointer for positive coordinates.
        /// </summary>
        public void GetIsoPosFromMouse(out int isoX, out int isoY)
        {
            Vector3 worldPos = _camera.ScreenToWorldPoint(Input.mousePosition);

            float u, v, w;
            CMath.Barycentric(worldPos - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector, out u, out v, out w);
            isoX = (int) w;
            isoY = (int) v;
        }
        
        /// <summary>
        /// Keeps fractional iso coordinates rounded to one decimal, for example 2.347 becomes 2.3.
        /// </summary>
        public static void GetIsoPosFromLocalPos(Vector3 localPos, out float isoX, out float isoY)
        {
            float u, v, w;
            CMath.Barycentric(localPos, Vector3.zero, yUnitVector, xUnitVector, out u, out v, out w);
            isoX = w;
            isoY = v;
            isoX = Mathf.Round( isoX * 10 ) / 10;
            isoY = Mathf.Round( isoY * 10 ) / 10;
        }

        public static void GetRoundIsoPosFromLocalPos(Vector3 localPos, out int isoX, out int isoY)
        {
            float u, v, w;
            CMath.Barycentric(localPos, Vector3.zero, yUnitVector, xUnitVector, out u, out v, out w);
            isoX = (int) System.Math.Round(w);
            isoY = (int) System.Math.Round(v);
        }

        /// <summary>
        /// Finds a node of the given floor id and claims it by setting its baseAI. For eShop with
        /// counter nodes present, the shuffled counter list is walked in a circle from a random
        /// start; if no free shop node is found there, the search falls through to the whole grid.
        /// eShopCounter always returns the counter anchor, even when it is occupied.
        /// </summary>
        public NavMeshNode GetFreeNavNode(eFloorId id, BaseAI ai)
        {
            int sizeX = _randomIndices.GetLength(0);
            int sizeY = _randomIndices.GetLength(1);

            if (id == eFloorId.eShop && _counterNodes != null)
            {
                int startIndex = UnityEngine.Random.Range(0, _counterNodes.Count);
                for (int i = 0; i < _counterNodes.Count; i++)
                {
                    NavMeshNode n = _counterNodes[(i + startIndex) % _counterNodes.Count];
                    if (n.IsFree() && n.floorId == id)
                    {
                        n.baseAI = ai;
                        return n;
                    }
                }
            }
            else if (id == eFloorId.eShopCounter)
            {
                NavMeshNode n = _navMesh[_counterAnchor.x, _counterAnchor.y];
                n.baseAI = ai;
                return n;
            }

            // Random start offsets into the permutation add more variation between calls; the
            // wrap-around still visits every cell once.
            int rx = UnityEngine.Random.Range(0, sizeX);
            int ry = UnityEngine.Random.Range(0, sizeY);
            NavMeshNode fallback = null, fallback2 = null;
            for (int i = 0; i < sizeX; i++)
            {
                for (int j = 0; j < sizeY; j++)
                {
                    int x = (i + rx) % sizeX;
                    int y = (j + ry) % sizeY;
                    
                    Vector2i index = _randomIndices[x, y];
                    NavMeshNode n = _navMesh[index.x, index.y];
                    // Preference order: a free spawnable node is returned at once; otherwise the
                    // last free non-spawnable node seen; otherwise the last occupied node seen,
                    // whose baseAI is overwritten. Null comes back only when no node has the
                    // requested floor id.
                    if (n.floorId == id)
                    {
                        if (n.IsFree() == true)
                        {
                            if (n.spawnable == false)
                            {
                                fallback = n;
                                continue;
                            }
                            n.baseAI = ai;
                            return n;
                        }
                        else
                        {
                            fallback2 = n;
                        }
                    }
                }
            }
            if (fallback != null)
            {
                fallback.baseAI = ai;
                return fallback;
            }
            if (fallback2 != null)
            {
                fallback2.baseAI = ai;
            }
            return fallback2;
        }

        /// <summary>
        /// Null or empty ids, and ids not registered, give null.
        /// </summary>
        public GameModule FindGameModule(string id)
        {
            if (!string.IsNullOrEmpty(id) && _modules.ContainsKey(id))
                return _modules[id];
            return null;
        }

        /// <summary>
        /// On success the path's final node is reserved for the agent by setting its baseAI; no
        /// path gives null and reserves nothing.
        /// </summary>
        public LinkedList<NavMeshNode> FindPath(Vector2i start, Vector2i end, BaseAI baseAi)
        {
            LinkedList<NavMeshNode> path = _navMesh.Search(start, end);
            if (path == null)
            {
                return null;
            }
            path.Last.Value.baseAI = baseAi;
            return path;
        }

        /// <summary>
        /// Checks run in order: a tile without canPlaceModule, a non-exterior module on a floor id
        /// below eShop, or an exterior module off exterior floor all count as out of bounds. A
        /// wall-only module needs a front wall (back walls fail). Each tile has one slot per module
        /// type, so modules of different types can share a tile, and a tile already holding this
        /// module stays valid so a module can move over its own footprint.
        /// </summary>
        private eValidateTileId ValidateModuleOnTile(GameModule module, FloorTile tile)
        {
            if (tile.floorType.canPlaceModule == false)
            {
                return eValidateTileId.eOutOfBounds;
            }

            if (module.module.type != eModuleType.eExterior && tile.floorType.floorId < eFloorId.eShop)
            {
                return eValidateTileId.eOutOfBounds;
            }

            if (module.module.type == eModuleType.eExterior && tile.floorType.floorId != eFloorId.eExterior)
            {
                return eValidateTileId.eOutOfBounds;
            }

            if (module.wallOnly == true && tile.wallType != eWallType.eWall)
            {
                return eValidateTileId.eInvalid;
            }
            if (tile.CurrentModule[(int) module.module.type] == null)
            {
                return eValidateTileId.eValid;
            }
            else if (tile.CurrentModule[(int) module.module.type] != module)
            {
                return eValidateTileId.eInvalid;
            }

            return eValidateTileId.eValid;
        }

        /// <summary>
        /// Calls RemoveModule first, so adding an already placed module moves it without leaving
        /// stale tile slots, nodes or registry entries. Positions are not checked here; callers use
        /// ValidateModulePos first, or out-of-grid footprints throw.
        /// </summary>
        public void AddModule(GameModule module)
        {
            Vector2i pos = module.IsoPosition;
            RemoveModule(module);
            for (int i = 0; i < module.sizeX; ++i)
            {
                for (int j = 0; j < module.sizeY; ++j)
                {
                    _tiles[pos.x + i, pos.y + j].CurrentModule[(int)module.module.type] = module;
                    module.tiles.Add(_tiles[pos.x + i, pos.y + j]);
                }
            }
            if (module.module.Id != null)
            {
                _modules[module.module.Id] = module;
            }
            module.floor = this;
            // Blocking starts at index 1, so the footprint's first row and column stay walkable.
            // For example, a 3x2 module at (10, 4) blocks only (11, 5) and (12, 5). The assert
            // catches overlapping blockers in debug builds.
            if (module.module.type != eModuleType.eFloor)
            {
                for (int i = 1; i < module.sizeX; ++i)
                {
                    for (int j = 1; j < module.sizeY; ++j)
                    {
                        NavMeshNode node = _navMesh[pos.x + i, pos.y + j];
                        Debug.Assert(node.blocked == false);
                        node.blocked = true;
                        module.navNodes.Add(node);
                    }
                }
            }
            // A furniture anchor other than (0, 0) opens a walkable approach: an anchor on a
            // footprint edge opens just itself, otherwise a line from the unblocked first row or
            // column to the anchor. For example, a 4x2 module with anchor (2, 1) opens (x + 2, y)
            // and (x + 2, y + 1), unblocking the latter.
            if (module.module.type == eModuleType.eFurniture && (module.anchor.x > 0 || module.anchor.y > 0))
            {
                if (module.anchor.x == 0 || module.anchor.y == 0
                    || module.anchor.x == module.sizeX || module.anchor.y == module.sizeY)
                {
                    NavMeshNode node = _navMesh[pos.x + module.anchor.x, pos.y + module.anchor.y];
                    BlockNodeForAnchor(node, module);
                }
                else if (module.sizeX > module.sizeY)
                {
                    for (int i = 0; i <= module.anchor.y; i++)
                    {
                        NavMeshNode node = _navMesh[pos.x + module.anchor.x, pos.y + i];
                        BlockNodeForAnchor(node, module);
                    }
                }
                else
                {
                    for (int i = 0; i <= module.anchor.x; i++)
                    {
                        NavMeshNode node = _navMesh[pos.x + i, pos.y + module.anchor.y];
                        BlockNodeForAnchor(node, module);
                    }
                }

            }

            // A counter module sets the anchor and nearby node list used by GetFreeNavNode; adding
            // another counter replaces both.
            if (module.module.Data.family == "counter")
            {
                _counterAnchor = module.IsoPosition + module.anchor;
                _counter = module;
                UpdateCounterNodes(_counterAnchor);
            }
            UpdateDebug();
        }

        /// <summary>
        /// The node may already be in navNodes from the blocking loop; RemoveModule clears both
        /// flags on every entry, so duplicates are harmless. An agent standing on the new anchor is
        /// asked to leave.
        /// </summary>
        private void BlockNodeForAnchor(NavMeshNode node, GameModule module)
        {
            node.blocked = false; // never block the anchor, or else agents will never approach the object. Instead AI should use isBlockedByFurniture
            node.anchor = true;
            module.navNodes.Add(node);
            if (node.baseAI != null)
            {
                node.baseAI.MoveElsewhere();
            }
        }

        /// <summary>
        /// Collects spawnable shop nodes whose squared distance to the counter anchor is below 64,
        /// i.e. closer than 8 cells: an offset of (5, 6) gives 61 and is kept, (6, 6) gives 72 and
        /// is not. The list is shuffled so callers spread agents out.
        /// </summary>
        private void UpdateCounterNodes(Vector2i pos)
        {
            _counterNodes = new List<NavMeshNode>();
            int sizeX = _randomIndices.GetLength(0);
            int sizeY = _randomIndices.GetLength(1);
            for (int i = 0; i < sizeX; ++i)
            {
                for (int j = 0; j < sizeY; ++j)
                {
                    NavMeshNode node = _navMesh[i, j];
                    if (node.spawnable == true && node.floorId == eFloorId.eShop)
                    {
                        int dist = (node.isoPosition - pos).SquareLenght();
                        if (dist < 8*8)
                        {
                            _counterNodes.Add(node);
                        }
                    }
                }
            }
            Utils.Shuffle(_counterNodes);
        }

        /// <summary>
        /// Works on modules that were never added, since the tile and node lists are then empty.
        /// Unblocking does not check whether another module also blocks a node.
        /// </summary>
        public void RemoveModule(GameModule module)
        {
            foreach (FloorTile tile in module.tiles)
            {
                tile.CurrentModule[(int)module.module.type] = null;
            }
            module.tiles.Clear();
            
            foreach (NavMeshNode node in module.navNodes)
            {
                node.blocked = false;
                node.anchor = false;
            }
            module.navNodes.Clear();

            if (module.module.Id != null
                && _modules.ContainsKey(module.module.Id)
                )
            {
                _modules.Remove(module.module.Id);
            }
        }

        /// <summary>
        /// Ignored while a move is already active. The helper root is parented to the module's
        /// grandparent transform so overlay tiles share the module's space, which requires the
        /// module to have a grandparent and an IsoSorting above it.
        /// </summary>
        public void StartMoveModule(GameModule module)
        {
            if (_floorHelperActive == true)
            {
                return;
            }
            _floorHelperActive = true;

            this.fadeAlpha = 0.0f;

            if(_moduleFootprintRoot != null)
            {
                Utils.DestroyChildren(_moduleFootprintRoot.transform, true);
                _moduleFootprintRoot.SetActive(false);
            }

            _moveHelperRoot.transform.parent = module.transform.parent.parent;
            _moveHelperRoot.transform.localPosition = Vector3.zero;
            _movingModule = module;
            
            // Out-of-bounds cells get no helper; helpers left inactive by the last StopMoveModule
            // stay hidden, while all others are created once and reactivated on later moves.
            for (int i = 0; i < _tiles.GetLength(0); i++)
            {
                for (int j = 0; j < _tiles.GetLength(1); j++)
                {
                    FloorTile tile = _tiles[i, j];
                    
                    eValidateTileId id = ValidateModuleOnTile(module, tile);
                    if (_tileValidIdToResName[id] != string.Empty)
                    {
                        if (_helperTiles[i, j] == null)
                        {
                            _helperTiles[i, j] = Game.instance.assets.CloneGameObject<PlacementTile>(_tileValidIdToResName[id]);
                        }
                        else
                        {
                            _helperTiles[i, j].gameObject.SetActive(true);
                        }
                        PlacementTile helper = _helperTiles[i, j];
                        helper.gameObject.transform.parent = _moveHelperRoot.transform;
                        helper.gameObject.transform.localPosition = Floor.xUnitVector * i + Floor.yUnitVector * j;
                        helper.gameObject.name = string.Format("floor ({0},{1})", i, j);
                        helper.validPlacement = id != eValidateTileId.eInvalid;
                    }
                }
            }

            IsoSorting moduleSorting = _movingModule.GetComponentInParent<IsoSorting>();
            moduleSorting.SortingOffset += MOVING_MODULE_SORT_OFFSET;

            OnMoveModuleStart();
        }

        /// <summary>
        /// Ignored when no move is active. Hides every helper tile rather than destroying it,
        /// restores the moving module's sort offset and then raises the end event.
        /// </summary>
        public void StopMoveModule()
        {
            if (_floorHelperActive == false)
            {
                return;
            }
            this.fadeAlpha = 0.0f;
            
            _floorHelperActive = false;
            for (int i = 0; i < _helperTiles.GetLength(0); i++)
            {
                for (int j = 0; j < _helperTiles.GetLength(1); j++)
                {
                    if (_helperTiles[i, j] != null)
                    {
                        _helperTiles[i, j].gameObject.SetActive(false);
                    }
                }
            }

            if (_movingModule != null)
            {
                IsoSorting moduleSorting = _movingModule.GetComponentInParent<IsoSorting>();
                moduleSorting.SortingOffset -= MOVING_MODULE_SORT_OFFSET;

                _movingModule = null;
            }

            OnMoveModuleEnd();
        }

        /// <summary>
        /// Call each frame during a move; it only fades the overlay in and recolours existing
        /// helpers from their validPlacement flag. At 60 fps alpha rises by 0.05 per frame and is
        /// clamped at 1.
        /// </summary>
        public void UpdatePlacementHelper(GameModule module)
        {
            if (_floorHelperActive == false)
                return;

            _fadeAlpha += Time.deltaTime * FADE_SPEED;
            CMath.LimitRange(0f, ref _fadeAlpha, 1f);
            
            Color validColor = new Color(_validPlacementColor.r, _validPlacementColor.g, _validPlacementColor.b, _fadeAlpha);
            Color invalidColor = new Color(_invalidPlacementColor.r, _invalidPlacementColor.g, _invalidPlacementColor.b, _fadeAlpha);


            for (int i = 0; i < _helperTiles.GetLength(0); ++i)
            {
                for (int j = 0; j < _helperTiles.GetLength(1); ++j)
                {
                    if (_helperTiles[i, j] != null)
                    {
                        PlacementTile helper = _helperTiles[i, j];
                        helper.spriteRenderer.color = helper.validPlacement?validColor:invalidColor;
                    }
                }
            }
        }

        /// <summary>
        /// Modules are copied to a list before removal because RemoveModule deletes from _modules,
        /// and changing a dictionary while enumerating it throws. The assert checks that every
        /// registered module was removed.
        /// </summary>
        public void Clean()
        {
            List<GameModule> modules = new List<GameModule>();
            foreach (KeyValuePair<string, GameModule> kv in _modules)
            {
                modules.Add(kv.Value);
            }
            modules.ForEach(delegate(GameModule module)
            {
                RemoveModule(module);
            });
            Debug.Assert(_modules.Count == 0);
            if (_navDebugRoot != null)
            {
                List<GameObject> children = new List<GameObject>();
                foreach (Transform child in _navDebugRoot.transform)
                {
                    children.Add(child.gameObject);
                }
                children.ForEach(delegate(GameObject child)
                {
                    Game.instance.DestroyObject(child);
                });
            }
            if (_moveHelperRoot != null)
            {
                Game.instance.DestroyObject(_moveHelperRoot);
            }
            if (_navDebugRoot != null)
            {
                Game.instance.DestroyObject(_navDebugRoot);
            }
        }

        /// <summary>
        /// Needs the debug root created by Setup. Hiding only deactivates the root; showing draws
        /// the nav mesh again over the fine tiles.
        /// </summary>
        public void DrawNavMesh(bool show)
        {
            showDebugMavMesh = show;
            
            _navDebugRoot.SetActive(show);
            
            if (!show) return;
            
            _navMesh.Draw(_navDebugRoot.transform, _tiles);
        }

        /// <summary>
        /// Draw floorplan based on the 2d text-based floorplan
        /// </summary>
        public void DrawDebugFloor(Transform debugRoot)
        {
            // Stored so UpdateDebug can redraw the floor after modules change.
            _debugRoot = debugRoot;
            Vector3 xVector = new Vector3(0.55f, 0f);
            Vector3 yVector = new Vector3(0f, -0.55f);
            for (int i = 0; i < _tiles.GetLength(0); i++)
            {
                for (int j = 0; j < _tiles.GetLength(1); j++)
                {
                    FloorTile tile = _tiles[i, j];
                    if (tile.floorType.debugPrefab == null)
                    {
                        continue;
                    }
                    string prefab = string.Empty;
                    prefab = tile.floorType.debugPrefab;
                    GameObject clone = Game.instance.assets.CloneGameObject(prefab);
                    clone.transform.parent = debugRoot;
                    // Positions are mirrored in screen space: with 30 columns, i = 0 lands at x =
                    // 0.55 * 29 = 15.95 and i = 29 at 0; y likewise grows downward from the last
                    // row.
                    clone.transform.localPosition = xVector*(_tiles.GetLength(0) - i - 1) + yVector*(_tiles.GetLength(1) - j - 1);
                    clone.name = string.Format("debugTile ({0},{1}), {2}", i, j, _tiles[i, j].floorType.floorId.ToString());
                }
            }
        }


        /// <summary>
        /// Scans the footprint from its far corner. Any cell off the grid or rejected as out of
        /// bounds returns out of bounds at once, even after an invalid cell was seen; invalid is
        /// reported only after all cells pass that check.
        /// </summary>
        public eValidateTileId ValidateModulePos(GameModule module, Vector2i newIsoPos, Vector2i size)
        {
            bool invalid = false;
            for (int i = size.x - 1; i >= 0; i--)
            {
                for (int j = size.y - 1; j >= 0; j--)
                {
                    // is moving to boundaries of floor ?
                    int x = (newIsoPos.x + i);
                    int y = (newIsoPos.y + j);
                    if (x < 0 || x >= _tiles.GetLength(0))
                    {
                        return eValidateTileId.eOutOfBounds;
                    }
                    if (y < 0 || y >= _tiles.GetLength(1))
                    {
                        return eValidateTileId.eOutOfBounds;
                    }

                    eValidateTileId id = ValidateModuleOnTile(module, _tiles[x, y]);
                    if (id == eValidateTileId.eOutOfBounds)
                    {
                        return eValidateTileId.eOutOfBounds;
                    }
                    if (id == eValidateTileId.eInvalid)
                    {
                        invalid = true;
                    }
                }
            }
            if (invalid == true)
            {
                return eValidateTileId.eInvalid;
            }
            // Side effect on success: a 1x1 wall-only module is flipped so its flipped state
            // matches whether the target tile is an x-facing wall.
            if (module.wallOnly == true && module.sizeX == 1 && module.sizeY == 1)
            {
                FloorTile tile = _tiles[newIsoPos.x, newIsoPos.y];
                bool onXWall = tile.wallOrienttaion == eWallOrientation.eX;
                if (onXWall != module.flipped)
                {
                    module.Flip();
                }
            }
            return eValidateTileId.eValid;
        }

        /// <summary>
        /// Skips footprint cells off the grid. At the first cell that validates, it reads the wall
        /// orientation of the tile at the module's IsoPosition and returns it if it is eX or eY;
        /// corners return nothing there, so scanning continues and may end with eNoWall.
        /// </summary>
        public eWallOrientation GetWallOrientation(GameModule module)
        {        
            for (int i = module.sizeX - 1; i >= 0; i--)
            {
                for (int j = module.sizeY - 1; j >= 0; j--)
                {
                    // is moving to boundaries of floor ?
                    int x = (module.IsoPosition.x + i);
                    int y = (module.IsoPosition.y + j);
                    if (x < 0 || x >= _tiles.GetLength(0))
                    {
                        continue;
                    }
                    if (y < 0 || y >= _tiles.GetLength(1))
                    {
                        continue;
                    }

                    eValidateTileId id = ValidateModuleOnTile(module, _tiles[x, y]);
                    if (id == eValidateTileId.eValid)
                    {
                        FloorTile tile = _tiles[module.IsoPosition.x, module.IsoPosition.y];
                        if (tile.wallOrienttaion == eWallOrientation.eX || tile.wallOrienttaion == eWallOrientation.eY)
                        {
                            return tile.wallOrienttaion;
                        }
                    }
                }
            }
            return eWallOrientation.eNoWall;
        }

        /// <summary>
        /// Same check using the module's own size.
        /// </summary>
        public eValidateTileId ValidateModulePos(Vector2i newIsoPos, GameModule module)
        {
            return ValidateModulePos(module, newIsoPos, new Vector2i(module.sizeX, module.sizeY));
        }

        /// <summary>
        /// No bounds check; an off-grid position throws IndexOutOfRangeException.
        /// </summary>
        public FloorTile GetFloorTile(Vector2i pos)
        {
            return _tiles[pos.x, pos.y];
        }

        /// <summary>
        /// Rebuilds an opaque footprint preview: each cell is green at full alpha when valid and
        /// red when invalid or out of bounds. Every cell must lie inside the grid because _tiles is
        /// indexed directly. The root is inactive while children are built and activated once at
        /// the end.
        /// </summary>
        public void ShowModuleFootPrint(GameModule module, Vector2i newIsoPos, Vector2i size)
        {
            if (_moduleFootprintRoot == null)
            {
                _moduleFootprintRoot = new GameObject();
                _moduleFootprintRoot.name = "FootPrintRoot";
                _moduleFootprintRoot.AddComponent<ModuleFootprintAnimRoot>();
            }
            else
            {
                Utils.DestroyChildren(_moduleFootprintRoot.transform, true);
            }

            _moduleFootprintRoot.transform.parent = module.transform.parent.parent;
            _moduleFootprintRoot.transform.localPosition = Vector3.zero;
            _moduleFootprintRoot.SetActive(false);
            for (int i = 0; i < size.x; i++)
            {
                for (int j = 0; j < size.y; j++)
                {
                    int x = i + newIsoPos.x;
                    int y = j + newIsoPos.y;
                    FloorTile tile = _tiles[x, y];

                    eValidateTileId id = ValidateModuleOnTile(module, tile);
                    GameObject helper = Game.instance.assets.CloneGameObject("placement_tile_opaque");
                    helper.transform.parent = _moduleFootprintRoot.transform;
                    helper.transform.localPosition = Floor.xUnitVector * x + Floor.yUnitVector * y;
                    helper.name = string.Format("floor ({0},{1})", x, y);
                    helper.renderer.material.color = new Color(_validPlacementColor.r, _validPlacementColor.g, _validPlacementColor.b, 1.0f);
                    if (id != eValidateTileId.eValid)
                    {
                        helper.renderer.material.color = new Color(1, 0, 0, 1);
                    }
                }
            }
            _moduleFootprintRoot.SetActive(true);
        }
    }
}
