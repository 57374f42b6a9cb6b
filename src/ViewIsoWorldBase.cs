/*
 * Base for an isometric world view in Unity. Start loads the wall and grass prefabs, builds the
 * debug, environment and NPC containers and restores the iso camera, so it must run before
 * anything else here. ShowDebug, UpdateNavMesh and Update work on _currentFloor, which subclasses
 * set. CreateWalls takes a tile grid and scans it first in rows, then in columns, placing walls
 * and grass borders under _envRoot. UpdateNavMesh turns nav mesh children into start and end
 * paths, and GetIsoWorldPath hands those out at random.
 */
using Bellanor;
using System.Collections.Generic;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bellanor
{
    public abstract class ViewIsoWorldBase : View
    {
        /// <summary>
        /// Prefab name for straight walls; Start also loads the corner piece by appending "Corner"
        /// to it.
        /// </summary>
        public const string WALL_GAMEOBJECT = "StoreWall";

        public Camera _camera;
		protected Floor _currentFloor;
		protected GameObject _debugRoot;
		protected GameObject _worldRoot;
		protected GameObject _npcsRoot;
		protected GameObject _envRoot;
		/// <summary>
		/// IsoCamera component taken in Start from the same object as _camera.
		/// </summary>
		protected IsoCamera _isoCamera;
		protected bool _showDebug;
        protected bool _showNavMesh;
        protected Object _wallResource;
		protected Object _wallCornerResource;
		protected Object _grassBorderResource;
		protected Object _grassUpCornerResource;
		protected Object _grassLeftCornerResource;
        public float minFocus = 2.2f;
        public float maxFocus = 1.2f;
		public GameObject moduleMoveBase;

        /// <summary>
        /// Start and end tiles of each nav mesh route, replaced by UpdateNavMesh and sampled by
        /// GetIsoWorldPath.
        /// </summary>
        List<IsoWorldPath> _paths = new List<IsoWorldPath>();
		/// <summary>
		/// Counts only frames in which _currentFloor is set; Update uses it to throttle nav mesh
		/// drawing.
		/// </summary>
		private long _frameId = 0;

		/// <summary>
		/// Passed with the iso camera to persistent data in Start, so each subclass supplies its
		/// own name.
		/// </summary>
		protected abstract string WorldName { get; }

		protected virtual void Start()
		{
			_wallResource = Game.instance.assets.LoadGameObject(WALL_GAMEOBJECT);
			_wallCornerResource = Game.instance.assets.LoadGameObject (WALL_GAMEOBJECT + "Corner");
			_grassBorderResource = Game.instance.assets.LoadGameObject("grass_sidewalk");
			_grassUpCornerResource = Game.instance.assets.LoadGameObject("grass_upcorner");
			_grassLeftCornerResource = Game.instance.assets.LoadGameObject("grass_leftcorner");

			// Debug drawings go under this root so ShowDebug can clear them by destroying its
			// children.
			_debugRoot = new GameObject ();
			_debugRoot.transform.parent = this.transform;
			_debugRoot.transform.localPosition = new Vector3 (21, 51);
			_debugRoot.name = "debugRoot";
			// The view must already hold a child named WorldRoot; the result of FindChild is
			// dereferenced at once, so a missing child throws here.
			_worldRoot = base.transform.FindChild ("WorldRoot").gameObject;

			// setup room containers
			_envRoot = new GameObject ();
			_envRoot.name = "EnvironmentRoot";
			_envRoot.transform.parent = _worldRoot.transform;
			_envRoot.transform.localPosition = Vector3.zero;

			_npcsRoot = new GameObject ();
			_npcsRoot.name = "NPCsRoot";
			_npcsRoot.transform.parent = _worldRoot.transform;
			_npcsRoot.transform.localPosition = new Vector3(0f, 0f, 0f);

			// init camera
			_camera = base.transform.FindChild ("IsoCamera").gameObject.camera;
			_isoCamera = _camera.GetComponent<IsoCamera>();

			Game.instance.persistentData.LoadCamera(WorldName, _isoCamera);
		}						

        /// <summary>
        /// Only flips the flag; the change shows on the next Update whose frame counter is a
        /// multiple of 20.
        /// </summary>
        public void ActionShowNavMesh() {
            _showNavMesh = !_showNavMesh;
        }

		protected void ShowDebug()
		{

			// Children are copied to a list first so the destroy calls do not change the transform
			// while it is being enumerated.
			var list = new List<GameObject>();
			foreach(Transform child in _debugRoot.transform)
				list.Add(child.gameObject);
			list.ForEach((GameObject child) => {Game.instance.DestroyObject(child);});

			// Requires _currentFloor to be set.
			_currentFloor.DrawDebugFloor(_debugRoot.transform);
		}

        /// <summary>
        /// The floor first fills navMeshRoot; each direct child is then read as one route. Every
        /// child needs at least one child with an IsoPlacement, because its first and last children
        /// are read. With a single child, start and end are the same tile. The old list is
        /// replaced, not extended.
        /// </summary>
        protected void UpdateNavMesh(Transform navMeshRoot) {
          _currentFloor.AddNavMesh(navMeshRoot);
          _paths = new List<IsoWorldPath>();

          foreach (Transform t in navMeshRoot) {
              IsoWorldPath path = new IsoWorldPath();
              path.startPos = t.GetChild(0).GetComponent<IsoPlacement>().isoPos;
              path.endPos = t.GetChild(t.childCount - 1).GetComponent<IsoPlacement>().isoPos;
              _paths.Add(path);
          }
        }

        protected IsoWorldPath GetIsoWorldPath() {
          if (_paths.Count > 0) {
            // The int overload's upper bound is exclusive, so i runs from 0 to Count-1; with three
            // paths it is 0, 1 or 2.
            int i = UnityEngine.Random.Range(0, _paths.Count);
            return _paths[i];
          } else {
            // Callers must handle null while no routes exist.
            return null;
          }
        }

		/// <summary>
		/// Places a wall at (x, y) when the scan steps from a tile with id at or above eGrass into
		/// one below it, unless the previous tile was eEntry. Returns true only when a wall is
		/// created. For example, a previous tile of eGrass followed by a lower id gives a wall; two
		/// lower ids in a row give none.
		/// </summary>
		protected bool SpawnWallIfNeeded(int x, int y, eFloorId lastTileType, FloorTile[,] floor, bool flipX)
		{
			Object wallResource = null;
			FloorTile tile = floor[x, y];
			if (lastTileType >= eFloorId.eGrass && tile.floorType.floorId < eFloorId.eGrass)
			{
				wallResource = _wallResource;
			}
			if (wallResource != null && lastTileType != eFloorId.eEntry)
			{
				GameObject wallGO = UnityEngine.Object.Instantiate(wallResource) as GameObject;
				wallGO.transform.parent = _envRoot.transform;
				wallGO.transform.localPosition = Floor.xGraphicUnitVector * x + Floor.yGraphicUnitVector * y;
				IsoPlacement iso = wallGO.GetComponent<IsoPlacement>();
				// Snap runs before the flip, so it sees the unswapped sizeX and sizeY.
				iso.Snap();

				// The column-wise pass passes true: the wall is mirrored on x and its footprint
				// axes are swapped.
				if (flipX)
				{
					wallGO.transform.localScale = new Vector3(-1f, 1f, 1f);
					int tmp = iso.sizeX;
					iso.sizeX = iso.sizeY;
					iso.sizeY = tmp;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds a border at (i, j) when the current tile is below eGrass and not eEntry, and the
		/// next tile along the scan is eGrass or above. Corners are added only where a diagonal
		/// neighbour one step further in j is also below eGrass.
		/// </summary>
		protected void SpawnGrassIfNeeded(int i, int j, FloorTile floorTile, FloorTile nextTile, FloorTile[,] floor, bool flip)
		{
			if (nextTile.floorType.floorId >= eFloorId.eGrass)
			{
				if (floorTile.floorType.floorId < eFloorId.eGrass)
				{
					if (floorTile.floorType.floorId != eFloorId.eEntry)
					{
						// add grass border
						GameObject grassBorderGO = UnityEngine.Object.Instantiate(_grassBorderResource) as GameObject;
						grassBorderGO.transform.parent = _envRoot.transform;
						grassBorderGO.transform.localPosition = Floor.xGraphicUnitVector * i + Floor.yGraphicUnitVector * j;
						grassBorderGO.transform.localScale = Vector3.one;

						if (flip)
						{
							// mirror by x axis the prefab
							grassBorderGO.transform.localScale = new Vector3(-1f, 1f, 1f);
							// In the flipped case, tiles at i-1 and i+1 are checked only when i
							// does not lie on the first or last row of the floor array.
							if (i > 0 && floor[i - 1, j + 1].floorType.floorId < eFloorId.eGrass)
							{	// add upper grass border corner
								GameObject grassUpCornerGO = UnityEngine.Object.Instantiate(_grassUpCornerResource) as GameObject;
								grassUpCornerGO.transform.parent = _envRoot.transform;
								grassUpCornerGO.transform.localPosition = Floor.xGraphicUnitVector * (i - 1) + Floor.yGraphicUnitVector * j;
								grassUpCornerGO.transform.localScale = Vector3.one;
							}
							// This guard keeps i+1 inside the first dimension; j+1 is in range
							// because the row pass calls this only for j before the last column.
							if (i < floor.GetLength(0) - 1 && floor[i + 1, j + 1].floorType.floorId < eFloorId.eGrass)
							{	// add right grass border corner, flipped around x
								GameObject grassLeftCornerGO = UnityEngine.Object.Instantiate(_grassLeftCornerResource) as GameObject;
								grassLeftCornerGO.transform.parent = _envRoot.transform;
								grassLeftCornerGO.transform.localPosition = Floor.xGraphicUnitVector * (i + 1) + Floor.yGraphicUnitVector * j;
								grassLeftCornerGO.transform.localScale = new Vector3(-1f, 1f, 1f);
							}
						}
						else
						{
							// i+1 is in range because the column pass stops before the last i.
							if (j < floor.GetLength(1) - 1 && floor[i + 1, j + 1].floorType.floorId < eFloorId.eGrass)
							{	// add right grass border corner
								GameObject grassLeftCornerGO = UnityEngine.Object.Instantiate(_grassLeftCornerResource) as GameObject;
								grassLeftCornerGO.transform.parent = _envRoot.transform;
								grassLeftCornerGO.transform.localPosition = Floor.xGraphicUnitVector * i + Floor.yGraphicUnitVector * (j + 1);
								grassLeftCornerGO.transform.localScale = Vector3.one;
							}
						}
					}
				}																														
			}
		}			

        protected void CreateWalls(FloorTile[,] floor)
		{
			// Each line starts as grass so that an indoor tile at its start counts as following
			// grass and gets a wall.
			eFloorId lastTileType = eFloorId.eGrass;
			// Collects, through Max, the positions of walls spawned in the row pass only; the
			// column pass ignores its result.
			Vector2i wallCornerPos = new Vector2i();
			for (int i = 0; i < floor.GetLength(0); i++)
			{
				lastTileType = eFloorId.eGrass;
				for (int j = 0; j < floor.GetLength(1); j++)
				{
					FloorTile floorTile = floor[i, j];
					// Row pass: walls are unflipped, grass is flipped, and each tile is compared
					// with the one at j+1.
					if (SpawnWallIfNeeded(i, j, lastTileType, floor, false))
						wallCornerPos.Max(new Vector2i(i, j));
					lastTileType = floorTile.floorType.floorId;

					if (j < floor.GetLength(1) - 1)
					{
						FloorTile nextTile = floor[i, j + 1];
						SpawnGrassIfNeeded(i, j, floorTile, nextTile, floor, true);
					}
				}
			}

			// Column pass over the same grid: walls are flipped, grass is unflipped, and each tile
			// is compared with the one at i+1.
			for (int j = 0; j < floor.GetLength(1); j++)
			{
				lastTileType = eFloorId.eGrass;
				for (int i = 0; i < floor.GetLength(0); i++)
				{
					FloorTile floorTile = floor[i, j];
					SpawnWallIfNeeded(i, j, lastTileType, floor, true);
					lastTileType = floorTile.floorType.floorId;

					if (i < floor.GetLength(0) - 1)
					{
						FloorTile nextTile = floor[i + 1, j];
						SpawnGrassIfNeeded(i, j, floorTile, nextTile, floor, false);
					}
				}
			}

			// add final wall corner
			GameObject wallCornerGO = UnityEngine.Object.Instantiate(_wallCornerResource) as GameObject;
			wallCornerGO.transform.parent = _envRoot.transform;
			// The corner sits one tile before wallCornerPos along y; for example, (5, 3) puts it
			// at x 5, y 2.
			wallCornerGO.transform.localPosition = Floor.xGraphicUnitVector * wallCornerPos.x + Floor.yGraphicUnitVector * (wallCornerPos.y - 1);
			IsoPlacement wallCornerIso = wallCornerGO.GetComponent<IsoPlacement>();
			wallCornerIso.Snap();
		}												

		protected virtual void Update()
		{
			if (_currentFloor != null)
			{
				_frameId++;
				// The nav mesh is redrawn when the counter reaches 20, 40, 60 and so on, once
				// every 20 frames that have a floor.
				if (_frameId % 20 == 0)
				{
					_currentFloor.DrawNavMesh (_showNavMesh);
				}
			}
		}									

        /// <summary>
        /// Only a route's endpoints are kept; its other nodes stay in the scene hierarchy.
        /// </summary>
        protected class IsoWorldPath {
            public Vector2i startPos;
            public Vector2i endPos;
        }
	}
}
