/*
 * Controls one placeable module on an isometric shop floor: selecting it, dragging it tile by
 * tile, flipping it, and sending install, move, limbo and upgrade commands to the server. Input
 * callbacks only set selectionMode and moveMode, and those property setters do the real work:
 * selecting shows the move arrows and glow, entering Move starts the drag that Update follows, and
 * returning to Still either commits the position or, for an unselected module, runs StopMove to
 * install, move or revert it. A static reference keeps at most one module selected across all
 * instances. Floor move events let every other module fade while one is dragged. floor, isoWorld
 * and module must be assigned before Start runs, because Start and the setters dereference them.
 */
using System.Collections.Generic;
using System;
using Source.Object.Logic.Component;
using UnityEngine;

namespace Bellanor
{
	public class GameModule : InputBehaviour
	{
		/// <summary>
		/// Forced sorting orders: walls and floor-type modules sit below the default 0 so other
		/// items draw over them, the moving values put a dragged module and its arrows above
		/// everything, and -ARROW_SORTING_MOVING is the arrows' resting order.
		/// </summary>
		private const int WALL_SORTING_OFFSET = -10;
		private const int FLOOR_MODULE_SORTING = -10000;
		private const int ARROW_SORTING_MOVING = 9000;
		private const int MODULE_MOVING = 9001;

		public delegate void ModuleMoveEvent(GameModule module);

		/// <summary>
		/// Assigning New or NewLimbo through the state setter selects the module and registers it
		/// with the floor as moving; the setter does nothing extra for Normal or Locked.
		/// </summary>
		public enum State
		{
			New,
			NewLimbo,
			Normal,
			Locked
		}

		public enum SelectionMode
		{
			Unselected,
			Selected
		}

		public enum MoveMode
		{
			Still,
			Move
		}

		private Module _module;

		/// <summary>
		/// Footprint in tiles as currently oriented; Flip and LoadFromModule swap the two values
		/// when the module is flipped.
		/// </summary>
		[Range(1, 9)]
		public int sizeX = 1;
		[Range(1, 9)]
		public int sizeY = 1;
		public bool wallOnly = false;
		/// <summary>
		/// Anchor offset, swapped between x and y together with the footprint whenever the module
		/// flips.
		/// </summary>
		public Vector2i anchor = new Vector2i();
		public Camera isoCamera;
		/// <summary>
		/// Per-instance callbacks, raised by StartMove and by the Still branch of moveMode when the
		/// committed position changes.
		/// </summary>
		public ModuleMoveEvent OnStartMoveModule;
		public ModuleMoveEvent OnStopMoveModule;

		public static Action<GameModule> OnModuleSelected = null;
		public static Action<GameModule> OnModuleDeselected;

		List<FloorTile> _tiles = new List<FloorTile>();
		public List<FloorTile> tiles { get { return _tiles; } }

		/// <summary>
		/// While true, Update neither follows the mouse nor releases on mouse-up; OnInputMouseDown
		/// clears it before a drag starts.
		/// </summary>
		public bool currentlyUsed;
		public bool isClickMove;
		public bool animateSpawn;
		public Transform upgradeFxRoot;
		public Transform upgradePanelRoot;

		Vector3 _localPos;
		IsoSorting _isoSorting;
		/// <summary>
		/// The module's resting sort order, set in Start from the module type and restored after
		/// every drag that had forced MODULE_MOVING.
		/// </summary>
		int _isoSortingForceOrder;
		/// <summary>
		/// Set when a level change arrives while the object is inactive, so that OnEnable can
		/// replay it.
		/// </summary>
		bool _moduleLevelUp;

		public bool flipped { get; set; }

		/// <summary>
		/// Floor tile under the mouse on the previous frame; Update moves the module by the change
		/// in this tile, so it keeps its offset from the grab point instead of snapping to the
		/// cursor.
		/// </summary>
		Vector2i _mouseLastFramePos = new Vector2i ();
		public Vector2i IsoPosition { get; set; }
		public Floor floor { get; set; }
		public ViewShop isoWorld { get; set; }
		public Module module
		{
			get 
			{
				return _module;
			}
			set
			{
				// Modules with levels require monitoring so they can respawn & check for upgrade anims
				if (_module != null) 
				{
					// Detaching from the old module's level first keeps a reassigned component
					// from reacting to level changes of a module it no longer shows.
					module.Level.onChange -= OnLevelChange;
				}

				_module = value;

				if(_module != null) 
				{
					module.Level.onChange += OnLevelChange;
				}
			}
		}
		/// <summary>
		/// Shared by every instance; set when a module is selected and cleared by UnselectCurrent
		/// or ShutDownModules.
		/// </summary>
		static GameModule _currentActivatModule;
		public static bool hasCurrentSelected { get { return _currentActivatModule != null; } }

		ModuleResourceBubble _resourceBubble;
		public ModuleResourceBubble ResourceBubble { get { return _resourceBubble; } }
		/// <summary>
		/// Borrowed from isoWorld in Start; the code indexes entries 0 to 3, so the list needs at
		/// least four arrows.
		/// </summary>
		List<IsoSorting> _moveArrows;
		List<NavMeshNode> _navNodes = new List<NavMeshNode> ();

		public List<NavMeshNode> navNodes { get { return _navNodes; } }

		public ModuleUpgradeControl upgradeControl { get; set; }
		public bool isNewUsingGems { get; set; }

		/// <summary>
		/// Current fade alpha, lowered each frame while _fadingOut and clamped to the range 0.33 to
		/// 1.
		/// </summary>
		float _alpha = 1f;
		bool _fadingOut;

		Color _lastSpriteColor;
		SpriteRenderer _spriteRenderer;
		UIGlow _uiGlow;
		Animator _animator;
		/// <summary>
		/// Trigger parameter names set on the animator whose controller InitAnims copies from the
		/// cloned BaseModuleAnimator object.
		/// </summary>
		string SELECT_MODULE_TRIGGER_NAME = "SelectModule";
		string UPGRADE_MODULE_TRIGGER_NAME = "UpgradeModule";
		string SELECT_MODULE_INVALID_POS = "InvalidPos";
		/// <summary>
		/// True from StartUpgradeAnim until StopUpgradeAnim; while set, deselecting, dragging and
		/// flipping stop or restart the upgrade effects through fxManager.
		/// </summary>
		bool _isUpgrading;
		/// <summary>
		/// True between sending InstallModule and receiving its reply, so StopMove does not treat
		/// the still id-less module as needing another install.
		/// </summary>
		bool _installing;

		State _state = State.Normal;
		SelectionMode _selectionMode = SelectionMode.Unselected;
		MoveMode _moveMode = MoveMode.Still;

		Transform _hiRes;
		Transform _lowRes;
		/// <summary>
		/// Last position committed by the moveMode setter; it starts at (0,0), so the first commit
		/// of a Normal-state module plays no release sound.
		/// </summary>
		Vector2i modulePosition = new Vector2i();

		/// <summary>
		/// One command object, reused by both the normal and the instant upgrade paths.
		/// </summary>
		ServerCommand _upgradeCommand = new ServerCommand();

		#region Properties

		public State state
		{
			get { return _state; }
			set
			{
				_state = value;

				if (_state == State.New)
				{
					// NewLimbo also enters Move, which calls floor.StartMoveModule through
					// StartMove before the explicit call below; both assignments need floor to be
					// set.
					selectionMode = SelectionMode.Selected;
					floor.StartMoveModule(this);
				}
				else if (_state == State.NewLimbo)
				{
					selectionMode = SelectionMode.Selected;
					moveMode = MoveMode.Move;
					floor.StartMoveModule(this);
				}
			}
		}

		public SelectionMode selectionMode
		{
			get { return _selectionMode; }
			set
			{
				// The backing field is set first, so the Unselected path below sees Unselected
				// when moveMode runs and therefore reaches StopMove.
				_selectionMode = value;

				if (_selectionMode == SelectionMode.Selected)
				{
					if (_currentActivatModule != this)
					{
						// UnselectCurrent clears the static reference before deselecting the
						// previous module, so that module's setter cannot come back here.
						UnselectCurrent();
					}

					_currentActivatModule = this;
					
					Utils.Fire(OnModuleSelected, this);

					// Show the move arrows.
					UpdateMoveArrows();
					GetComponentInParent<Animation>().Play("ModuleSelected");

					// InitAnims must run before _uiGlow and _animator are used, because both are
					// added lazily.
					InitAnims();
					_uiGlow.enabled = true;
					_animator.enabled = true;
					_animator.SetTrigger (SELECT_MODULE_TRIGGER_NAME);

					if (_state != State.New)
					{
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_ShopSelections, module.Family, eSoundId.eSFX_GenericItemSelect);
					}

					// Remembers the resting order so the Still branch of moveMode can restore it
					// after the drag has forced MODULE_MOVING.
					_isoSortingForceOrder = _isoSorting.ForceSortingOrder;

				}
				else
				{
					// Returning to Still while already unselected calls StopMove, which installs,
					// moves or reverts the module before the deselect event fires.
					moveMode = MoveMode.Still;
					Utils.Fire(OnModuleDeselected, this);
					HideMoveArrows();
					_uiGlow.enabled = false;
					_animator.enabled = false;

					if (_isUpgrading)
					{
						StartUpgradeAnim();

						Game.instance.fxManager.ModuleStartUpgrade(this);
					}
				}
			}
		}

		/// <summary>
		/// Resets the select trigger so the upgrade trigger wins, and re-mirrors the upgrade
		/// control for the current orientation.
		/// </summary>
		public void StartUpgradeAnim()
		{
			InitAnims();
			_isUpgrading = true;
			_uiGlow.enabled = true;
			_animator.enabled = true;
			_animator.ResetTrigger (SELECT_MODULE_TRIGGER_NAME);
			_animator.SetTrigger (UPGRADE_MODULE_TRIGGER_NAME);
			UpdateUpgradeControl();
		}

		public void StopUpgradeAnim()
		{
			_isUpgrading = false;
			// The glow and animator exist only after InitAnims has run, so a module that was never
			// selected skips this.
			if (_uiGlow != null)
			{
				_uiGlow.enabled = false;
				_animator.enabled = false;
			}
		}

		public MoveMode moveMode
		{
			get { return _moveMode; }
			set
			{
				_moveMode = value;

				// Entering Move starts the drag, lifts the module above other sprites and pauses
				// upgrade effects until the drag ends.
				if (_moveMode == MoveMode.Move)
				{
					StartMove();

					// Set the item sort lower while in move mode. This way the move base and bottom surface of the module have priority over it.
					_isoSorting.ForceSortingOrder = MODULE_MOVING;

					if (_isUpgrading)
					{
						Game.instance.fxManager.ModuleStopUpgrade(this, false);
					}
				}
				else 
				{
					// When the module is selected, only a valid position ends the drag; on an
					// invalid tile nothing here runs and the module stays where it was dragged.
					if (selectionMode == SelectionMode.Selected)
					{
						if (floor.ValidateModulePos (IsoPosition, this) == eValidateTileId.eValid)
						{	
							floor.StopMoveModule ();

							// Update new module reference to the newly user modified version.
							if (IsoPosition.x != modulePosition.x || IsoPosition.y != modulePosition.y)
							{
								if (modulePosition.x != 0 || modulePosition.y != 0 || state == State.NewLimbo || state == State.New)
								{
									Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease, null, eSoundId.eInvalidSoundId);
								}

								modulePosition.x = IsoPosition.x;
								modulePosition.y = IsoPosition.y;

								if (OnStopMoveModule != null)
									OnStopMoveModule(this);
							}
							UpdateArrowsSorting(-ARROW_SORTING_MOVING);

							_isoSortingForceOrder = _isoSortingForceOrder;
							_isoSorting.ForceSortingOrder = _isoSortingForceOrder;

							if (_isUpgrading)
							{
								Game.instance.fxManager.ModuleStartUpgrade(this);
							}
						}
					}
                    else if (_selectionMode == SelectionMode.Unselected)
                    {
                        StopMove();
                    }
				}
			}
		}

		#endregion

		/// <summary>
		/// Caches the sorting component early, and if no upgradeFxRoot was assigned creates a named
		/// child at the module's local origin to hold upgrade particles.
		/// </summary>
		void Awake()
		{
			_isoSorting = GetComponent<IsoSorting>();

			// Set up the root for the upgrade particle FX.
			if (upgradeFxRoot == null)
			{
				upgradeFxRoot = new GameObject().transform;
				upgradeFxRoot.SetParent(transform, false);
				upgradeFxRoot.gameObject.name = "UpgradeFxRoot";
			}
		}
		
		protected override void Start ()
		{
			base.Start ();

			// Listen to when modules are moved by the user. That way when another module is moved, this one can fade out if needed.
			floor.onMoveModuleStart += OnOtherModuleStartMove;
			floor.onMoveModuleEnd += OnOtherModuleStopMove;

			// Needs module already set, since the bubble check reads module.speciality without a
			// null check.
			CheckSpawnResourceBubble();

			// Set up graphic settings of module.
			_spriteRenderer = GetComponent<SpriteRenderer>();
			_isoSorting.UpdateBounds();
			
			// Sorting.
			if (module != null)
			{
				// For example, a wall rests at -10, a floor-type module at -10000 and any other
				// type at 0.
				_isoSortingForceOrder = 0;
				if (module.type == eModuleType.eWall)
				{
					_isoSortingForceOrder = WALL_SORTING_OFFSET;
				}
				else if (module.type == eModuleType.eFloor)
				{
					_isoSortingForceOrder = FLOOR_MODULE_SORTING;
				}
				
				_isoSorting.ForceSortingOrder = _isoSortingForceOrder;

				// Call this in case the user just hits play while in the middle of upgrading a module, or returns from a visit. Callback handles the rest of the time.
				Slot upgradeSlot = Game.instance.currentShopUser.ModuleUpgrade;
				// Resumes the upgrade effects if this module's Id matches the current shop user's
				// upgrade slot; later changes arrive through OnModuleUpgradeChange.
				if (!String.IsNullOrEmpty(module.Id) && (string)upgradeSlot.Uid == module.Id)
				{
					Game.instance.fxManager.ModuleStartUpgrade(this);
				}
			}

			Game.instance.user.ModuleUpgrade.callbackContext.onChanges += OnModuleUpgradeChange;
			// Give this module a reference to the move arrows / move base.
			_moveArrows = isoWorld.MoveArrows;

			_hiRes = transform.FindChild("hiFx");
			_lowRes = transform.FindChild("lowFx");

			// Set the lowFx/hiFx gameObjects to be active/inactive depending on the camera's size.
			if (_hiRes != null && _lowRes != null)
			{
				if(IsoCamera.currentIsoCam != null)
				{
					IsoCamera.currentIsoCam.onWantedZoomChange += OnZoomChange;
					OnZoomChange(IsoCamera.currentIsoCam.camera.orthographicSize);
				}
			}
		}

		/// <summary>
		/// At orthographic size 16 or more lowFx is shown, below 16 hiFx; the activeInHierarchy
		/// checks make each call switch only when the visible child is the wrong one, e.g. zoom 20
		/// with hiFx active swaps to lowFx.
		/// </summary>
		void OnZoomChange(float zoom)
		{
			if (zoom >= 16.0f && _hiRes.gameObject.activeInHierarchy)
			{
				_hiRes.gameObject.SetActive(false);
				_lowRes.gameObject.SetActive(true);
			}
			else if(zoom < 16.0f && _lowRes.gameObject.activeInHierarchy)
			{
				_hiRes.gameObject.SetActive(true);
				_lowRes.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// animateSpawn works as a one-shot flag: it is cleared after the spawn clip plays, so the
		/// clip plays once per request.
		/// </summary>
		void LateUpdate()
		{
			if (animateSpawn)
			{
				GetComponentInParent<Animation>().Play("module_spawn");
				animateSpawn = false;
			}
		}

		/// <summary>
		/// Removes the handlers added in Start and by the module setter.
		/// </summary>
		void OnDestroy()
		{
			floor.onMoveModuleStart -= OnOtherModuleStartMove;
			floor.onMoveModuleEnd -= OnOtherModuleStopMove;
			module.Level.onChange -= OnLevelChange;

			Game.instance.user.ModuleUpgrade.callbackContext.onChanges -= OnModuleUpgradeChange;

			if (IsoCamera.currentIsoCam != null) {
				IsoCamera.currentIsoCam.onWantedZoomChange -= OnZoomChange;
			}
		}

		/// <summary>
		/// Acts only on transitions: effects start when the upgrade slot now names this module and
		/// no upgrade is showing, and stop when it no longer does while one is showing.
		/// </summary>
		void OnModuleUpgradeChange(object sender, CallbackArgs e)
		{
			if (module != null)
			{
				Slot upgradeSlot = Game.instance.user.ModuleUpgrade;
				if ((string)upgradeSlot.Uid == module.Id && !_isUpgrading)
				{
					Game.instance.fxManager.ModuleStartUpgrade(this);
				}
				else if ((string)upgradeSlot.Uid != module.Id && _isUpgrading)
				{
					Game.instance.fxManager.ModuleStopUpgrade(this, true);
				}
			}
		}

		/// <summary>
		/// Writes to the renderer only when the color changes; _lastSpriteColor also serves as the
		/// base color that the fade in Update lowers.
		/// </summary>
		void SetSpriteColor(Color c)
		{
			if (_lastSpriteColor != c && _spriteRenderer != null)
			{
				_lastSpriteColor = c;
				_spriteRenderer.color = c;
			}
		}

		/// <summary>
		/// Adds the glow and animator on first use only, keyed on _uiGlow being null, and takes the
		/// runtime controller from a cloned BaseModuleAnimator parented under the module.
		/// </summary>
		void InitAnims()
		{
			if (_uiGlow == null)
			{
				_uiGlow = gameObject.AddComponent<UIGlow>();
				_animator = gameObject.AddComponent<Animator> ();
				GameObject animController = Game.instance.assets.CloneGameObject("BaseModuleAnimator");
				animController.transform.SetParent(transform, false);
				_animator.runtimeAnimatorController = animController.GetComponent<Animator>().runtimeAnimatorController;
			}

		}

		void OnEnable()
		{	
			// Level up script ran while module was hidden. 
			// Update module in OnEnable rather than executing these updates while hidden. 
			if(_moduleLevelUp)
			{
				// OnLevelChange ignores its arguments, so nulls are enough to replay the deferred
				// level change.
				OnLevelChange(null, null);
				_moduleLevelUp = false;
			}
		}

		/// <summary>
		/// Update
		/// </summary>
		void Update()
		{
			// For example, if the mouse was over tile (4,4) last frame and is now over (6,3),
			// IsoPosition shifts by (2,-1).
			if (moveMode == MoveMode.Move && !isClickMove)
			{
				var floorPos = new Vector2i();
				floor.GetIsoPosFromMouse(out floorPos.x, out floorPos.y);
				Vector2i diff = floorPos - _mouseLastFramePos;
				IsoPosition += diff;

				UpdatePos();

				_mouseLastFramePos = floorPos;
			}


			if (selectionMode == SelectionMode.Selected)
			{
				Color c = Color.white;

				// An invalid position tints the sprite red, darkens the move base and switches the
				// animator to InvalidPos; wall-only modules also try to turn to face the nearest
				// wall.
				if (floor.ValidateModulePos(IsoPosition, this) != eValidateTileId.eValid)
				{
					c = Color.red;
					isoWorld.moduleMoveBase.renderer.material.color = new Color(0.0f, 0.23f, 0.0f, 1.0f);
					_animator.ResetTrigger(SELECT_MODULE_TRIGGER_NAME);
					_animator.SetTrigger(SELECT_MODULE_INVALID_POS);

					if (wallOnly) {
						CheckWallModuleOrientation ();
					}
				}
				else
				{
					isoWorld.moduleMoveBase.renderer.material.color = Color.white;
					_animator.ResetTrigger (SELECT_MODULE_INVALID_POS);
					_animator.SetTrigger (SELECT_MODULE_TRIGGER_NAME);
				}

				if (_moveMode != MoveMode.Move)
				{
					// m swings between 0.5 and 1.0 because sin lies in [-1,1]; multiplied by white
					// or red this gives a pulsing highlight, skipped while dragging so StartMove's
					// half alpha stays.
					var m = Mathf.Sin(Time.fixedTime * 3f) * 0.25f + 0.75f;
					var c2 = new Color(m, m, m);
					SetSpriteColor(c2 * c);
				}

				floor.UpdatePlacementHelper(this);
				UpdateMoveArrows();
			}
			else
			{
				SetSpriteColor(Color.white);
			}

			if (_fadingOut)
			{
				// Alpha drops by Floor.FADE_SPEED per second and never goes below 0.33, so faded
				// modules stay faintly visible.
				_alpha -= Floor.FADE_SPEED * Time.deltaTime;
				CMath.LimitRange(0.33f, ref _alpha, 1f);

				var c = _lastSpriteColor;
				c.a = _alpha;
				SetSpriteColor(c);
			}

			// Release when anywhere on screen is clicked.
			if (selectionMode == SelectionMode.Selected && !isClickMove && Input.GetMouseButtonUp(0))
			{
				moveMode = MoveMode.Still;
				IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Free;
			}
		}

		/// <summary>
		/// An eX orientation means flipped and any other orientation other than eNone means
		/// unflipped; Flip runs only when the current state differs.
		/// </summary>
		void CheckWallModuleOrientation(){
			eWallOrientation orientation = floor.GetWallOrientation (this); 
			if (orientation == eWallOrientation.eNone) {
				return;
			} else {
				bool newFlip = (orientation == eWallOrientation.eX) ? true : false;
				if (newFlip != flipped) {
					Flip ();
				}
			}

		}

		public void PlayUpgradeFx()
		{
			Game.instance.fxManager.ModuleLevelUp(this, GetFxSize());
		}

		/// <summary>
		/// Creates the bubble once, and only for resource modules when not visiting; its root sorts
		/// one step below the module and sits 4.4 world units below the top of the module's polygon
		/// collider.
		/// </summary>
		void CheckSpawnResourceBubble()
		{
			ModuleSpecialityData speciality = module.speciality;
			if (_resourceBubble == null && speciality.speciality == ModuleSpecialityData.Speciality.Resource && !Game.instance.visiting) //module speciality.resource
			{
				GameObject root = new GameObject();
				
				ParentSorting rootSorting = root.AddComponent<ParentSorting>();
				rootSorting.SortingOffset = -1;
				
				root.name = "BubbleRoot";
				root.transform.SetParent(transform, false);
				float max = GetComponent<PolygonCollider2D>().bounds.max.y - 4.4f;
				root.transform.position = new Vector3(root.transform.position.x, max, root.transform.position.z);
				
				_resourceBubble = Game.instance.assets.CloneGameObject<ModuleResourceBubble>("ResourceBubble");
				_resourceBubble.module = module;
				_resourceBubble.transform.SetParent(root.transform, false);
				_resourceBubble.GetComponent<ParentSorting>().sortingParent = gameObject;
			}
		}
		
		protected override void OnInputMouseUpAsButton()
		{
			// A visible resource bubble takes priority, so a tap collects the resource instead of
			// selecting the module.
			if (_resourceBubble != null && _resourceBubble.isVisible)
			{
				_resourceBubble.StoreResource();
			}
            // And if the isoWorld is allowed to be messed with right now...
            else if (Game.instance.user.CanClickModule(this))
            {
                if (selectionMode == SelectionMode.Unselected)
                {
                    selectionMode = SelectionMode.Selected;
                }

                OnInputMouseUpAfterDrag();
            }
		}
		
		/// <summary>
		/// Pressing on an already selected module starts a mouse-following drag and locks the
		/// camera until the release in Update.
		/// </summary>
		protected override void OnInputMouseDown()
		{
			if (selectionMode == SelectionMode.Selected)
			{
				isClickMove = false;
				moveMode = MoveMode.Move;
				isoCamera.GetComponent<IsoCamera> ().cameraMode = IsoCamera.CameraMode.Locked; 
			}
		}

		/* If you use a SpriteRendererLoader, use this method to load the sprite instead of loading it
		 * every time the module spawns.
		 */
		public void LoadSprite()
		{
			SpriteRendererLoader loader = gameObject.GetComponent<SpriteRendererLoader>();
			if(loader != null)
			{
				loader.LoadAsync();
			}
		}
		
		public void LoadSprite(string assetName)
		{
			SpriteRendererLoader loader = gameObject.GetComponent<SpriteRendererLoader>();
			
			if(loader != null)
			{
				loader.LoadAsync(assetName);
			}
		}
		
		/// <summary>
		/// Applies the order to the first four arrows only.
		/// </summary>
		void UpdateArrowsSorting(int sortValue)
		{
			if (_moveArrows == null)
			{
				return;
			}

			for (int i = 0; i < 4; i ++)
			{
				_moveArrows[i].ForceSortingOrder = sortValue;
			}
		}
		/// <summary>
		/// Places one arrow at the middle of each edge of the oriented footprint; e.g. sizeX 2,
		/// sizeY 3 at (5,1) puts arrows at tiles (6,1), (7,2.5), (6,4) and (5,2.5) before
		/// conversion with the floor unit vectors.
		/// </summary>
		void UpdateMoveArrows()
		{
			if (_moveArrows == null)
			{
				return;
			}

			int moduleWidth = module.Data.width;
			int moduleHeight = module.Data.height;
			
			Vector3[] offsets = new Vector3[4]
			{
				new Vector3(sizeX * 0.5f, 0f),
				new Vector3(sizeX, sizeY * 0.5f),
				new Vector3(sizeX * 0.5f, sizeY),
				new Vector3(0f, sizeY * 0.5f)
			};
			
			for (int i = 0; i < 4; i++)
			{
				Vector3 pos = offsets[i] + new Vector3(IsoPosition.x, IsoPosition.y);
				_moveArrows[i].transform.localPosition = pos.x * Floor.xUnitVector + pos.y * Floor.yUnitVector; 
				_moveArrows[i].gameObject.SetActive(true);
			}
			
			// Drawing the mesh for the highlight under the module to show the player the footprint of their module.
			Mesh mesh = isoWorld.moduleMoveBase.GetComponent<MeshFilter>().mesh;
			
			// The move base is reparented to this module, so it follows the module while dragged
			// until HideMoveArrows detaches it.
			isoWorld.moduleMoveBase.transform.parent = transform;
			
			isoWorld.moduleMoveBase.transform.localPosition = Vector3.zero;
			isoWorld.moduleMoveBase.transform.localScale = Vector3.one;
			
			Vector3[] baseVertices = new Vector3[8];
			float tileOffset = 0f; //Used to offset the mesh so it extends slightly past the tile.
			
			// The corners come from the module data's width and height, not from sizeX and sizeY,
			// and are laid out along the floor unit vectors from the module's local origin.
			baseVertices[0] = Vector3.zero - Floor.yUnitVector * tileOffset - Floor.xUnitVector * tileOffset;
			baseVertices[3] = moduleHeight * Floor.yUnitVector + Floor.yUnitVector * tileOffset - Floor.xUnitVector * tileOffset;
			baseVertices[1] = moduleWidth * Floor.xUnitVector + moduleHeight * Floor.yUnitVector + Floor.yUnitVector * tileOffset + Floor.xUnitVector * tileOffset;
			baseVertices[2] = moduleWidth * Floor.xUnitVector - Floor.yUnitVector * tileOffset + Floor.xUnitVector * tileOffset;
			
			mesh.vertices = baseVertices;
			isoWorld.moduleMoveBase.SetActive(true);
			// The base sorts one step below the module's resting order, e.g. -11 under a wall at
			// -10, or at -9000 when the resting order is 0.
			isoWorld.moduleMoveBase.GetComponent<IsoSorting>().ForceSortingOrder = (_isoSortingForceOrder != 0) ? _isoSortingForceOrder - 1 : -ARROW_SORTING_MOVING;
		}

		/// <summary>
		/// Writes the backing field directly, so hiding the arrows marks the module unselected
		/// without running the setter's deselect logic.
		/// </summary>
		void HideMoveArrows()
		{
			_selectionMode = SelectionMode.Unselected;
			isoWorld.moduleMoveBase.transform.SetParent(null);
			isoWorld.moduleMoveBase.SetActive(false);

			if (_moveArrows != null)
			{
				for (int i = 0; i < 4; i ++)
				{
					_moveArrows[i].gameObject.SetActive(false);
				}
			}
		}

		void UnselectModule()
		{
			// Goes through the setter so the full deselect path, including StopMove, runs.
			selectionMode = SelectionMode.Unselected;
		}

		/// <summary>
		/// A long press selects the module and starts the drag in one step, unless a drag is
		/// already running or the user may not click the module.
		/// </summary>
		protected override void OnInputLongPress()
		{
            if (!Game.instance.user.CanClickModule(this))
            {
                return;
            }
			if(moveMode != MoveMode.Move)
			{
				selectionMode = SelectionMode.Selected;
				moveMode = MoveMode.Move;
				isoCamera.GetComponent<IsoCamera> ().cameraMode = IsoCamera.CameraMode.Locked; 
			}
		}

		/// <summary>
		/// Puts the module in limbo: registers it with isoWorld, sends the server command when its
		/// state allows, hides arrows and bubble and plays the limbo clip.
		/// </summary>
		public void OnLimboClick()
		{
			isoWorld.AddModuleInLimbo(this);

			ExecutePutInLimbo();
			
			HideMoveArrows();
			GetComponentInParent<Animation>().Play("module_toLimbo");
			if (_resourceBubble != null)
			{
				_resourceBubble.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// After flipping, a valid position is committed immediately through StopMove; an invalid
		/// one leaves the module selected for further moving.
		/// </summary>
		public void OnFlipClick()
		{
			Flip();
			if (floor.ValidateModulePos (IsoPosition, this) == eValidateTileId.eValid) {
				StopMove ();
			}
		}

		/// <summary>
		/// Mirrors the sprite and swaps footprint and anchor; e.g. a 2x3 module with anchor (1,0)
		/// becomes 3x2 with anchor (0,1). flipped is read back from the scale, so it is only
		/// correct while the x scale is exactly 1 or -1.
		/// </summary>
		public void Flip()
		{
			transform.localScale = new Vector3(transform.localScale.x * -1, transform.localScale.y, transform.localScale.z);
			int newSizeX = sizeX;
			sizeX = sizeY;
			sizeY = newSizeX;
			flipped = transform.localScale.x == -1;
			int newAnchorX = anchor.x;
			anchor.x = anchor.y;
			anchor.y = newAnchorX;

			UpdateMoveArrows();

			if (_isoSorting != null)
			{
				_isoSorting.UpdateBounds();
			}
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease, null, eSoundId.eInvalidSoundId);

			UpdateUpgradeControl();

			if (_isUpgrading)
			{
				Game.instance.fxManager.ModuleStartUpgrade(this);
			}
		}

		/// <summary>
		/// Takes the family's entry at index Level as the upgraded data; for a family with three
		/// entries, Level 2 checks entry 2 and Level 3 returns false. The upgraded size is swapped
		/// when flipped and validated at the current position.
		/// </summary>
		public bool CanUpgrade()
		{
			var moduleListForFamily = Game.instance.data.Modules[module.Family];
			var hasUpgrade = module.Level < moduleListForFamily.Count;

			if (!hasUpgrade)
				return false;

			var moduleData = moduleListForFamily[(int)module.Level];
			var moduleSize = flipped
				? new Vector2i(moduleData.height, moduleData.width)
				: new Vector2i(moduleData.width, moduleData.height);

			return floor.ValidateModulePos(this, IsoPosition, moduleSize) == eValidateTileId.eValid;
		}

		/// <summary>
		/// Uses the same next-level lookup as CanUpgrade, then shows that footprint and recenters
		/// the camera on the module at its current zoom.
		/// </summary>
		public void ShowUpgradeFootPrint()
		{
			var moduleListForFamily = Game.instance.data.Modules[module.Family];
			var hasUpgrade = module.Level < moduleListForFamily.Count;

			if (!hasUpgrade)
				return;

			var moduleData = moduleListForFamily[(int)module.Level];
			var moduleSize = flipped
				? new Vector2i(moduleData.height, moduleData.width)
				: new Vector2i(moduleData.width, moduleData.height);

			floor.ShowModuleFootPrint(this, IsoPosition, moduleSize);
			IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, transform.position.x, transform.position.y, -1);
		}

		/// <summary>
		/// Rebuilds position, orientation and size from the module data, then registers the module
		/// with the floor again.
		/// </summary>
		public void OnUpgradeDone()
		{
			LoadFromModule(module);
			floor.AddModule(this);
		}

		/// <summary>
		/// Unlike Flip, this sets the scale absolutely from the stored orientation, so it also
		/// undoes any unsaved flip; a nonzero O means flipped and swaps size and anchor relative to
		/// the data.
		/// </summary>
		public void LoadFromModule(Module netModule)
		{
			module = netModule;
			IsoPosition = new Vector2i((int)module.X, (int)module.Y);
			anchor = new Vector2i(netModule.Data.anchor);
			
			flipped = module.O != 0;
			
			if (!flipped)
			{
				transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
				sizeX = module.Data.width;
				sizeY = module.Data.height;
			}
			else
			{
				transform.localScale = new Vector3(-1.0f, 1.0f, 1.0f);
				sizeX = module.Data.height;
				sizeY = module.Data.width;
				
				int newAnchorX = anchor.x;
				anchor.x = anchor.y;
				anchor.y = newAnchorX;
			}

			wallOnly = module.type == eModuleType.eWall;
		}

		void StartMove()
		{
			if (OnStartMoveModule != null)				
				OnStartMoveModule(this);
			
			// Takes the mouse tile as the drag baseline before Update computes its first delta, so
			// the module does not jump on the first frame.
			floor.GetIsoPosFromMouse(out _mouseLastFramePos.x, out _mouseLastFramePos.y);
			floor.StartMoveModule(this);
			_fadingOut = false;
			SetSpriteColor(new Color(1f, 1f, 1f, 0.5f));
			UpdateArrowsSorting(ARROW_SORTING_MOVING);
		}
		
		public void StopMove(bool forceDestroy = false)
		{
			// A module with no Id is new; it still counts as needing an install until the install
			// command has been sent.
			var installing = string.IsNullOrEmpty (module.Id) && !_installing;
			if (!forceDestroy && floor.ValidateModulePos(IsoPosition, this) == eValidateTileId.eValid)
			{ 
				if (installing) 
				{
					// The gold price is checked first, so a module with both prices is bought with
					// gold and no confirmation is shown.
					if (module.Data.costGold > 0) // Gold to buy
					{
						ExecuteInstall();
					}
					else if (module.Data.cost > 0) // Gems to buy
					{
						// The gems purchase waits for the popup; StopMove continues its cleanup
						// below without waiting, and cancelling or closing the popup runs a forced
						// StopMove that destroys the new module.
						var config = new AlertPopupControl.Config();
						config.isFullscreen = true;
						config.ignoreUnselect = true;
						config.topImage = module.GetAssetName();
						
						config.title = Game.instance.text.GetText("gems_purchase_confirm_title");
						config.body = Game.instance.text.GetText("gems_purchase_confirm_message");

						config.onExit = () => {
							Utils.Fire(OnModuleDeselected, this);
							HideMoveArrows();
							StopMove(true);
						};

						config.button1 = new AlertPopupControl.Button();
						config.button1.mode = AlertPopupControl.Button.Mode.Negative;
						config.button1.text = Game.instance.text.GetText("cancel");
						config.button1.action = () => {
							Utils.Fire(OnModuleDeselected, this);
							HideMoveArrows();
							StopMove(true);
						};
						
						config.button2 = new AlertPopupControl.Button();
						config.button2.mode = AlertPopupControl.Button.Mode.Gems;
						config.button2.gemsCost = module.Data.cost;
						config.button2.text = Utils.FormatNumber(module.Data.cost);
						config.button2.action = () => {
							ExecuteInstall();
						};
						
						AlertPopupControl.Show(config);
					}
				}
				else
				{
					ExecuteMove();
					floor.AddModule(this);
				}
			}
			else
			{
				// A forced stop or invalid position destroys a new module's parent object, sends a
				// limbo module back to limbo, and snaps an existing module back to its stored
				// coordinates.
				if(installing)
				{
					Game.instance.DestroyObject(transform.parent.gameObject);
				}
				else if(module.inLimbo)
				{
					OnLimboClick();
				}
				else
				{
					// Module was moved into invalid position, move it back to its original position.
					LoadFromModule(module);
					UpdatePos();
				}
			}
			floor.StopMoveModule();
			UpdateArrowsSorting(-ARROW_SORTING_MOVING);

			_isoSorting.ForceSortingOrder = _isoSortingForceOrder;

			UpdateUpgradeControl();
			
			if (_isoSorting != null)
			{
				_isoSorting.UpdateBounds();
			}
		}

		/// <summary>
		/// Modules that are not being dragged fade and hide their child sprites and particles;
		/// alpha starts again from 1 for the fade.
		/// </summary>
		void OnOtherModuleStartMove(){
			if (_moveMode != MoveMode.Move) {
				_fadingOut = true;
				if(_uiGlow != null)
				{
					_uiGlow.enabled = false;
				}
				SetChildrenVisibility(false);
			}
			_alpha = 1;
		}
		
		/// <summary>
		/// Restores full color and children; the glow comes back only if an upgrade is showing.
		/// </summary>
		void OnOtherModuleStopMove()
		{
			_fadingOut = false;
			SetSpriteColor(Color.white);
			_alpha = 1;
			SetChildrenVisibility(true);
			if(_uiGlow != null && _isUpgrading)
			{
				_uiGlow.enabled = true;
			}
		}

		/// <summary>
		/// Keeps the control's x scale magnitude and sets its sign from flipped, e.g. 0.8 becomes
		/// -0.8 when flipped.
		/// </summary>
		void UpdateUpgradeControl()
		{
			if (upgradeControl != null)
			{
				RectTransform t = upgradeControl.GetComponent<RectTransform>();
				float calcScale = Mathf.Abs(t.localScale.x);
				t.localScale = new Vector3(flipped ? -calcScale : calcScale, t.localScale.y, t.localScale.z);
			}
		}
		
		void SetChildrenVisibility(bool visible)
		{
			// Sprites only.
			SpriteRenderer[] childrenRenderers = transform.GetComponentsInChildren<SpriteRenderer>();
			
			foreach(var child in childrenRenderers)
			{
				// The module's own renderer is left out so its fade color in Update stays visible.
				if (child.gameObject != gameObject)
				{
					child.enabled = visible;
				}
			}
			ParticleSystem[] systems = transform.GetComponentsInChildren<ParticleSystem>();
			foreach (var c in systems)
			{
				if (c.gameObject != gameObject)
				{
					c.renderer.enabled = visible;
				}
			}
		}
		
		void OnLevelChange(object sender, CallbackArg e)
		{
			// Inactive modules only record the change; OnEnable replays it once the module is
			// visible.
			if(!gameObject.activeInHierarchy)
			{
				_moduleLevelUp = true;
				return;
			}
			
			// Level Up
			// When the level does not match the currently spawned module, upgrade its skin via respawn
			if (module.GetAssetName() != gameObject.name)
			{
				if(isoWorld != null)
				{
					isoWorld.RespawnModule(this);
				}
			}
			else
			{
				Game.instance.fxManager.ModuleLevelUp(this, GetFxSize());
				GetComponentInParent<Animation>().Play("module_upgradeScale");
			}
		}

		/// <summary>
		/// Effect size from the larger data dimension d: storage modules give 1 for d below 3, 2
		/// for d of 3 and 3 otherwise; other modules give (d-1)/3+1 capped at 3, so d of 1 to 3
		/// gives 1, 4 to 6 gives 2, and 7 or more gives 3.
		/// </summary>
		public int GetFxSize()
		{
			int rootDimension = Mathf.Max(module.Data.width, module.Data.height);
			if (module.Data.resStorage > 0)
			{
				if (rootDimension < 3)
				{
					return 1;
				}
				else if (rootDimension < 4)
				{
					return 2;
				}
				else
				{
					return 3;
				}
			}
			else
			{
				return Mathf.Min((rootDimension - 1) / 3 + 1, 3);
			}
		}

		public void UpdatePos()
		{
			// Moves the parent transform, not this one; the module sits under a root object that
			// carries its floor position.
			_localPos = IsoPosition.x * Floor.xUnitVector + IsoPosition.y * Floor.yUnitVector;
			
			if (transform.parent != null)
			{
				transform.parent.localPosition = _localPos;
			}

			if (_isoSorting != null)
			{
				_isoSorting.UpdateBounds();
			}
		}

		/// <summary>
		/// With canInstallModule true the normal deselect runs and may install or commit the
		/// module; with false the module is deselected and forced back, so a new module is
		/// destroyed and an existing one reverts.
		/// </summary>
		public static void UnselectCurrent(bool canInstallModule = true)
		{
			if (_currentActivatModule != null)
			{
				var m = _currentActivatModule;
				_currentActivatModule = null; // Prevent the UnselectModule from calling this function again.
				
				if (canInstallModule)
				{
					m.UnselectModule();
				}
				else
				{
					Utils.Fire(OnModuleDeselected, m);
					m.HideMoveArrows();
					m.StopMove(true);
				}
			}
		}
		
		/// <summary>
		/// Things that need to be done to shutdown the module from outside if
		/// for some reason it was not destroyed properly. 
		/// </summary>
		public static void ShutDownModules(bool canInstallModule = true)
		{
			// Only clears the static selected reference; the previously selected module's arrows
			// and state are left as they were.
			_currentActivatModule = null;
		}

		void OnModuleInstalled(object sender, NetworkEventDispatcher.EventArgs e)
		{
			// The listener is removed first, so it handles one reply per ExecuteInstall.
			Game.instance.serverEventDispatcher.RemoveListener<InstallModuleEvent>(OnModuleInstalled);
			InstallModuleEvent evt = e.evt as InstallModuleEvent;

			if (evt.module != null)
			{
				// Replaces the local module with the user's copy found by the id from the event,
				// so later commands carry that id.
				module = Game.instance.user.FindModuleById(evt.module["id"] as string);
			}
			if (_resourceBubble != null)
			{
				_resourceBubble.module = module;
				_resourceBubble.InitBin();
			}
			_installing = false;
			// The field is set directly, so the State setter's selection and floor logic does not
			// run.
			_state = State.Normal;
			floor.AddModule(this);
		}
		
		void ExecuteInstall()
		{
			Vector2i mapPos = IsoPosition;

			// The listener is registered before the command is sent, so the reply can be handled.
			Game.instance.serverEventDispatcher.AddListener<InstallModuleEvent>(OnModuleInstalled);

			long gemCost = Module.GetPurchaseGemCost(module.Data);
			long userLevel = Game.instance.user.Level;
			// For example, a base gem cost of 50 for a user at level 3 with a requirement of 5 is
			// predicted as 100; the prediction is sent only when buying with gems.
			bool useDoubleGems = userLevel < module.Data.levelRequirement;

			if (useDoubleGems)
			{
				gemCost = gemCost * 2L;
			}

			Game.instance.ServerSend(new object[]{
				"command", "InstallModule", "module", module.Family,
				"x", mapPos.x, "y", mapPos.y,
				"o", flipped ? 1: 0,
				"useGems", isNewUsingGems,
				"gemsPrediction", isNewUsingGems ? gemCost : 0L
			});

			// The module is added to the floor and marked installing before the server replies.
			floor.AddModule(this);
			_installing = true;
			GetComponentInParent<Animation>().Play("module_upgradeScale");
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease, null, eSoundId.eInvalidSoundId);
		}

		public void ExecuteMove()
		{
			// A command is sent only if position, orientation or limbo status differs from the
			// stored module.
			if (IsoPosition.x != module.X.value || IsoPosition.y != module.Y.value || flipped != (module.O.value == 1L) || module.inLimbo)
			{
				Vector2i mapPos = IsoPosition;
				Game.instance.ServerSend(new object[]{
				"command", "MoveModule",
				"module", module.Id,
				"x", mapPos.x, "y", mapPos.y,
				"o", flipped ? 1: 0
				});
			}
			
			// During an install, OnModuleInstalled sets the state, so it is left alone here.
			if (!_installing)
			{
				state = State.Normal;
			}
			
			if (module.inLimbo == true && gameObject.activeInHierarchy)
			{
				GetComponentInParent<Animation>().Play("module_upgradeScale");
				module.inLimbo.Set(false);
			}
		}
		
		void ExecutePutInLimbo()
		{
			// We can't call this command if the module is a new module or else the server will complain. Also, user can always use this when visiting.
			if (state == State.Normal)
			{
				Game.instance.ServerSend(new object[] {
					"command", "MoveModuleInLimbo", "module", module.Id
				});
			}
		}
		
		public void ExecuteUpgrade(long slotIndex)
		{
			List<object> cmd = new List<object>();
			cmd.Add("command");
			cmd.Add("UpgradeModule");
			cmd.Add("x");
			cmd.Add(IsoPosition.x);
			cmd.Add("y");
			cmd.Add(IsoPosition.y);
			cmd.Add("o");
			cmd.Add(flipped ? 1: 0);
			
			// A negative slot index leaves the slot pair out of the command.
			if(slotIndex >= 0)
			{
				cmd.Add("slot");
				cmd.Add(slotIndex);
			}
			
			_upgradeCommand.Send(cmd.ToArray());
			
			// The stored coordinates are written before OnUpgradeDone so that LoadFromModule
			// reproduces the current placement.
			module.X.Set (IsoPosition.x);
			module.Y.Set (IsoPosition.y);
			module.O.Set (flipped ? 1 : 0);

			OnUpgradeDone();
			
			// Raising the level fires OnLevelChange, which respawns the module with the new skin
			// or plays the level-up effects.
			module.Level.Set((long)module.Level + 1);
		}
		
		public void ExecuteInstantUpgrade()
		{
			if(module.Data.level < Game.instance.data.Modules[module.Data.family].Count)
			{
				var nextModule = Game.instance.data.FindModule(module.Data.family, module.Data.level + 1);
				// The predicted cost is zero when the user has free module upgrades; otherwise it
				// is the gem cost of the next level's data.
				long gemCost = Game.instance.user.ForceModuleFreeGems ? 0 : Module.GetUpgradeGemCost(nextModule);
				
				_upgradeCommand.Send(new object[] {
					"command", "InstantUpgradeModule", "moduleId", module.Id,
					"x", IsoPosition.x,
					"y", IsoPosition.y,
					"o", flipped ? 1: 0,
					"gemsPrediction", gemCost
				});
				
				module.X.Set (IsoPosition.x);
				module.Y.Set (IsoPosition.y);
				module.O.Set (flipped ? 1 : 0);
				
				//analytics completion of module level up

				string analyticsName = "Gems:Module" + ":" + "LevelUp:" + module.Family;


				Analytics.LogEvent (analyticsName + ":Cost" + ":" + gemCost);


				// Gems are deducted locally by the predicted cost, and the level is raised last so
				// the respawn sees the updated coordinates.
				Game.instance.user.Gems.Set((long)Game.instance.user.Gems - gemCost);				
				OnUpgradeDone();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete, null, eSoundId.eInvalidSoundId);
				module.Level.Set((long)module.Level + 1);
			}
		}
	}
}
