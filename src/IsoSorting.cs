/*
 * Gives each sortable object an isometric footprint and turns the depth rank computed by
 * SortingManager into a z position. On Start it picks a footprint source, which is a GameModule
 * box, a BaseAI point or an IsoPlacement box; if none exists it marks itself unsortable. Module
 * and placement footprints count as static and trigger a full static re-sort when their bounds are
 * updated, while AI points are re-sorted by the manager every frame. Each frame Update applies, in
 * this priority, a forced renderer order, the z depth from isoDepth, or a y-based sortingOrder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class IsoSorting: MonoBehaviour
	{
        /// <summary>
        /// Each isoDepth step spans 25 SortingOffset units and each unit moves z by 0.02, so one
        /// depth step is 0.5 in z.
        /// </summary>
        public const int SORTING_LAYERS = 25;
        public const float Z_LAYER_OFFSET = 0.02f;

	    private BaseAI _ai;
	    private GameModule _gameModule;
	    private IsoPlacement _isoPlacement;

        private Renderer _renderer;

        public float SortingOffset = 0;
        public int ForceSortingOrder = 0;
        public bool CanSort { get; set; }


        public Vector2 min;
        public Vector2 max;
        public bool isSinglePoint;
        /// <summary>
        /// Depth-first search flag, reset by SortingManager.FindNodesBehind before each traversal.
        /// </summary>
        public bool visited;

        /// <summary>
        /// SortingManager fills this with the nodes that must be drawn before this one.
        /// _staticNodesBehind caches the static-to-static part between calls to
        /// UpdateStaticSorting.
        /// </summary>
        public List<IsoSorting> _nodesBehind = new List<IsoSorting>();
        public List<IsoSorting> _staticNodesBehind = new List<IsoSorting>();
        

        public int sortingOrder;
        public int isoDepth;
        


        
        public void OnEnable()
	    {
            // Registering in the ActiveIsoSorting cache is how SortingManager finds this object at
            // runtime.
            Bootstrap.RegisterObject(Bootstrap.ObjectCacheType.ActiveIsoSorting, this);
	    }

	    public void OnDisable()
	    {
            Bootstrap.UnRegisterObject(Bootstrap.ObjectCacheType.ActiveIsoSorting, this);
        }

	    public bool IsAi()
	    {
	        return _ai != null;
	    }

        public void UpdateBounds()
        {
            bool update = false;

            if (_gameModule != null)
            {
                min = new Vector2(_gameModule.IsoPosition.x, _gameModule.IsoPosition.y);
                max = min + new Vector2(_gameModule.sizeX, _gameModule.sizeY);
                update = true;
            }
            else if (_ai != null)
            {
                // An AI is a zero-size footprint at its current iso position. This branch does not
                // trigger a static re-sort, because AI nodes are rebuilt every frame.
                Floor.GetIsoPosFromLocalPos(transform.localPosition, out min.x, out min.y);
                max = min;
                isSinglePoint = true;
            }
            else if (_isoPlacement != null && !_isoPlacement.lockPosition)
            {
                min = new Vector2(_isoPlacement.isoPos.x, _isoPlacement.isoPos.y);
                max = min + new Vector2(_isoPlacement.sizeX, _isoPlacement.sizeY);
                update = true;
            }
            else
            {
                // Locked placements and objects with no footprint source stop being sorted; only
                // Start sets CanSort to true.
                CanSort = false;
            }

            // The cached static edge graph depends on every static footprint, so any change
            // rebuilds all of it.
            if (update)
            {
                var sortingManager = Bootstrap.instance.GetSingleObject(Bootstrap.ObjectCacheType.SortingManager) as SortingManager;
                sortingManager.UpdateStaticSorting();
            }
        }



	    private void Start ()
	    {
            CanSort = true;
	        _renderer = GetComponent<Renderer>();

	        // Priority: a GameModule wins over a BaseAI, which wins over an IsoPlacement.
	        if (gameObject.GetComponent<GameModule>() != null)
	        {
	            _gameModule = gameObject.GetComponent<GameModule>();
	        }
	        else if (GetComponent<BaseAI>() != null)
	        {
	            _ai = GetComponent<BaseAI>();
                isSinglePoint = true;
	        }
	        else if (GetComponent<IsoPlacement>() != null)
	        {
	            _isoPlacement = GetComponent<IsoPlacement>();
	        }
	        else
	        {
	            CanSort = false;
	        }


            UpdateBounds();
	    }


        private void Update()
        {
            if (_renderer == null)
            {
                _renderer = GetComponent<Renderer>();
            }

            if (ForceSortingOrder != 0)
            {
                if (_renderer)
                {
                    _renderer.sortingOrder = ForceSortingOrder;
                }
            }
            else if (CanSort)
            {
                // A higher isoDepth gives a more negative z. For example, isoDepth 3 with offset 0
                // gives (75 + 0) * -0.02 = -1.5.
                float depth = (isoDepth * SORTING_LAYERS + SortingOffset) * -Z_LAYER_OFFSET;
                // Writing only on change avoids touching the transform every frame.
                if (transform.localPosition.z != depth)
                {
                    transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, depth);
                }
            }
            else
            {
                // Fallback order from world y: offset 0 at y 2.5 gives (0 + 2.5) * -10 = -25, so
                // higher objects get lower values. The value is only stored in the field.
                sortingOrder = (int) ((SortingOffset*-0.7666667f + transform.position.y)*-10.0f);
            }
        }


    }
}
