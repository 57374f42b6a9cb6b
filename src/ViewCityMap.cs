/*
 * Draws the city map and keeps its building and improvement sprites in step with the player's
 * city. OnViewInit builds a background sprite and camera bounds centred on the origin, then
 * creates one BuildingInfo per improvement family that has building data and one ImprovementInfo
 * per city improvement. UpdateCityObjectInstance spawns or removes their game objects, and it runs
 * again on every city or boost change while the view is shown. Spawning also moves a prefab's
 * "Paths" children under pathsRoot, and Update uses those paths to send customers walking through
 * the city. FocusOnBuilding and UnFocusBuilding save and then restore the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IFacebook;
using JsonFx.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Bellanor
{
	
	public class ViewCityMap : View
	{
	
		/// <summary>
		/// Holds the map data for one object and the game object spawned for it, if any. Its
		/// rectangle uses a frame whose origin is the map centre and whose y axis points up.
		/// </summary>
		public class ObjectInfo
		{
			private GameObject _gameObject;
			private Rect _worldRect;
			private string _name;
			private bool _clickable;
			private ViewCityMap _viewCityMap;

			/// <summary>
			/// Where the name label goes, in world space. SpawnInstance sets it from a "NameRoot"
			/// child or works it out from worldRect.
			/// </summary>
			private Vector3 _namePosition;
			
			public ObjectInfo(ViewCityMap viewCityMap, string name, bool clickable, CityData _cityData, long x, long y, long w, long h)
			{
				_viewCityMap = viewCityMap;
				_name = name;
				_clickable = clickable;
				
				// Moves the object's centre from the top-left pixel origin to the map centre. For
				// example, with a city 1000 wide, x=100 and w=50 give 125 - 500 = -375. w/2 is
				// integer division on long, so an odd width drops half a pixel.
				_worldRect.x = (x + w / 2) - _cityData.w / 2;
				// Flips y so it points up, then centres it. With a city 800 high, y=200 and h=40
				// give (800 - 220) - 400 = 180.
				_worldRect.y = (_cityData.h - (y + h / 2)) - _cityData.h / 2;
				_worldRect.width = w;
				_worldRect.height = h;
			}
			
			public string name
			{
				get { return _name; }
				set { _name = value; }
			}
			
			public bool clickable
			{
				get { return _clickable; }
				set { _clickable = value; }
			}
			
			
			public Rect worldRect
			{
				get { return _worldRect; }
				set { _worldRect = value; }
			}

			public GameObject gameObject
			{
				get { return _gameObject; }
				set { _gameObject = value; }
			}

			public ViewCityMap viewCityMap
			{
				get { return _viewCityMap; }
			}

			public bool isSpawned
			{
				// This is the only spawn flag. UnspawnInstance nulls the object so that this turns
				// false again.
				get { return _gameObject != null; }
			}

			public Vector3 namePosition
			{
				get { return _namePosition; }
				set { _namePosition = value; }
			}

			public virtual string spriteName
			{
				get { return name; }
			}
		}
		
	
		/// <summary>
		/// A clickable building that stands for one improvement family. Its level data is refreshed
		/// by OnCityChange, and that same call decides whether the building is shown.
		/// </summary>
		public class BuildingInfo : ObjectInfo
		{
			private string _family;
			private BuildingCityData _buildingData;

			private List<ImprovementData> _improvementDatas;
			private long _firstInvestementAmout;
			
			private ImprovementData _currentImprovementData;
			private ImprovementData _nextImprovementData;
			private long _nextInvestmentAmout;
			private ImprovementData _previousImprovementData;
			private long _previousInvestmentAmout;

			/// <summary>
			/// A snapshot taken in the constructor and again in each OnCityChange. totalInvestement
			/// reads the live value instead.
			/// </summary>
			private long _currentInvestementAmout;
			
			public BuildingInfo(ViewCityMap viewCityMap, CityData cityData, string family, List<ImprovementData> improvementDatas, BuildingCityData data) : base(viewCityMap, data.name, true, cityData, data.x, data.y, data.w, data.h)
			{
				_family = family;
				_improvementDatas = improvementDatas;
				
				_buildingData = data;
				
				_currentInvestementAmout = Game.instance.user.City.investments.GetInvestment(_family);
				// The amount of the family's first level. The list must hold at least one entry,
				// or indexing throws.
				_firstInvestementAmout = _improvementDatas[0].amount;
			}

			public override string spriteName
			{
				get { return "building_" + name; }
			}

			public string family
			{
				get { return _family; }
			}
			
			
			public BuildingCityData buildingData
			{
				get { return _buildingData; }
			}
			

			public long totalInvestement
			{
				get { return Game.instance.user.City.investments.GetInvestment(_family); }
			}

			public long firstInvestementAmout
			{
				get { return _firstInvestementAmout; }
			}

			public ImprovementData currentImprovementData
			{
				get { return _currentImprovementData; }
			}

			public ImprovementData nextImprovementData
			{
				get { return _nextImprovementData; }
			}

			public long nextInvestmentAmout
			{
				get { return _nextInvestmentAmout; }
				
			}

			public ImprovementData previousImprovementData
			{
				get { return _previousImprovementData; }
			}

			
			public long previousInvestmentAmout
			{
				get { return _previousInvestmentAmout; }
			}


			public long currentInvestementAmout
			{
				get { return _currentInvestementAmout; }
				set { _currentInvestementAmout = value; }
			}


			public void OnCityChange(bool init)
			{
				_currentInvestementAmout = Game.instance.user.City.investments.GetInvestment(_family);
				_currentImprovementData = Game.instance.user.City.GetImprovementData(_family);

				var nextImprovementData = Game.instance.user.City.GetNextFamilyImprovementData(_family);
				// True only when a known next level has changed since the last call, which means a
				// level was just reached. On the first call _nextImprovementData is still null, so
				// no level-up effect plays.
				var invest = nextImprovementData != _nextImprovementData && _nextImprovementData != null;
				_nextImprovementData = nextImprovementData;

				if (_nextImprovementData != null)
				{
					_nextInvestmentAmout = _nextImprovementData.amount;

					_previousImprovementData = Game.instance.user.City.GetPreviousImprovementData(_nextImprovementData);
					// With no earlier level, the previous amount becomes 0, so the progress band
					// runs from 0 to the next amount.
					_previousInvestmentAmout = (_previousImprovementData != null) ? _previousImprovementData.amount : 0;
				}
				else
				{
					_nextInvestmentAmout = 0;
					_previousImprovementData = null;
					_previousInvestmentAmout = 0;
				}


			    var asSpawned = false;
				// A building is shown only if it has a current level. When this test fails the
				// building is removed, so below this point a spawned building has a non-null
				// _currentImprovementData.
				if ((totalInvestement >= firstInvestementAmout || nextImprovementData != null) && _currentImprovementData != null)
				{
					if (!isSpawned)
					{
						viewCityMap.SpawnInstance(this);
						asSpawned = true;
						// During init no spawn effect plays, so buildings that already exist just
						// appear.
						if (!init)
						{
							Game.instance.fxManager.BuildingSpawn(gameObject);							
						}
					}
				}
				else
				{
					if (isSpawned)
					{
						viewCityMap.UnspawnInstance(this);
					}
				}

				if (isSpawned)
				{
					// A building that appears in this same call gets no level-up effect on top of
					// its spawn.
					if (invest && !asSpawned)
					{
						Game.instance.fxManager.BuildingPlayLevelUp(gameObject);
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_BuildingLevelup);
					}
					
					// SingleOrDefault throws if more than one boost has this family as its uid.
					var boost = Game.instance.user.City.boosts.SingleOrDefault(x => x.uid == _currentImprovementData.family);
					if (boost != null && boost.isActive)
					{
						Game.instance.fxManager.BuildingStartBuildingBoost(gameObject);
					}
					else
					{
						Game.instance.fxManager.BuildingStopBuildingBoost(gameObject);
					}
				}
			}
		}
		
		
		/// <summary>
		/// A decoration drawn from the city data. It is built with clickable false, so it gets no
		/// click handler and no name label.
		/// </summary>
		public class ImprovementInfo : ObjectInfo
		{
			private ImprovementCityData _data;

			public ImprovementInfo(ViewCityMap viewCityMap, CityData cityData, ImprovementCityData data)
				: base(viewCityMap, data.name, false, cityData, data.x, data.y, data.w, data.h)
			{
				_data = data;
			}

			public ImprovementCityData data
			{
				get { return _data; }
			}

			public override string spriteName
			{
				get { return "improvement_" + name; }
			}
			
			
			
		}
		
		private GameObject _city;
		private CityData _cityData;

		private Vector3 _previousCameraPos;
		private float _previousCameraZoom;
		
		private float _deltaTime;

		/// <summary>
		/// Keyed by family. SpawnInstance and UnspawnInstance use the same key for
		/// _improvementNames.
		/// </summary>
		private Dictionary<string,BuildingInfo> _gameBuildings = new Dictionary<string, BuildingInfo>();


		private List<ImprovementInfo> _improvementsInstance = new List<ImprovementInfo>();
		

		/// <summary>
		/// Keyed by customer Uid. An entry stops the same customer from being spawned twice until
		/// its AI leaves.
		/// </summary>
		private Dictionary<string, Customer> _customersInCity = new Dictionary<string, Customer>(); 
		
		private Dictionary<string, ImprovementNameControl> _improvementNames = new Dictionary<string, ImprovementNameControl>();


		public Transform root;
		public IsoCamera isoCamera;
	
		public Rect buildingZoomScreenRect = new Rect(0.1f, 0.1f, 0.25f, 0.5f);
		public float spawnSpeed = 5f;

		
		public ImprovementNameControl improvementNamePrefab;

		public string focusBuilding;
		public GameObject pathsRoot;
		public GameObject npcsRoot;
		
		protected override void OnViewInit()
		{
			_cityData = Game.instance.data.city;

			Sprite cityTex = Game.instance.assets.GetTexture("map_" + _cityData.name);

			// The camera bounds are centred on the origin, which matches the frame ObjectInfo uses
			// for worldRect.
			Rect cameraRect = new Rect(0, 0, _cityData.w, _cityData.h);
			cameraRect.x -= cameraRect.width/2.0f;
			cameraRect.y -= cameraRect.height/2.0f;
			isoCamera.cameraRect = cameraRect;
			
			// The zoom limit is half the map texture's height.
			isoCamera.maxZoom = cityTex.rect.height / 2;
			
			
			_city = new GameObject(_cityData.name);
			var spriteRenderer = _city.AddComponent<SpriteRenderer>();
			spriteRenderer.sprite = cityTex;
			_city.transform.parent = root;
			// This is the lowest 16-bit sorting order, so the map draws behind the spawned objects
			// at order 1.
			spriteRenderer.sortingOrder = -32768;


		    foreach (var improvementFamilyData in Game.instance.data.ImprovementFamilies.Values)
            {
                // The family key comes from the first level. Families that have no building data
                // in the city are skipped.
                var improvementData = improvementFamilyData[0];

			    var buildingFamily = improvementData.family;
			    var buildingData = _cityData.GetBuildingData(buildingFamily);
			    if (buildingData != null)
			    {
				    var gameObjectInfo = new BuildingInfo(this, _cityData, buildingFamily, improvementFamilyData, buildingData);
				    _gameBuildings.Add(buildingFamily, gameObjectInfo);
			    }
            }
			
			// Improvements
			foreach (var improvement in _cityData.improvements)
			{
				var gameObjectInfo = new ImprovementInfo(this, _cityData, improvement);
				_improvementsInstance.Add(gameObjectInfo);
			}

			// Passing true spawns the starting state without spawn or level-up effects.
			UpdateCityObjectInstance(true);
		}

		

        private void OnCityChange(object sender, EventArgs e)
        {
            UpdateCityObjectInstance(false);
        }
		
		protected override void OnViewShutdown()
		{
			// The name controls are destroyed here because they live in the world HUD and not
			// under this view.
			foreach (var improvementNameControl in _improvementNames)
			{
				Control.Destroy(improvementNameControl.Value);
			}
			_improvementNames.Clear();
		}

		protected override void OnViewShow()
		{
            // These subscriptions pair with the removals in OnViewHide, so a hidden view does not
            // refresh and showing it again adds no duplicate handlers.
            Game.instance.user.City.onChange += OnCityChange;
            Game.instance.user.City.boosts.onChange += OnCityChange;

			foreach (var improvementNameControl in _improvementNames)
			{
				improvementNameControl.Value.gameObject.SetActive(true);
			}	
		}

		protected override void OnViewHide()
		{
            Game.instance.user.City.onChange -= OnCityChange;
            Game.instance.user.City.boosts.onChange -= OnCityChange;

			foreach (var improvementNameControl in _improvementNames)
			{
				improvementNameControl.Value.gameObject.SetActive(false);
			}	
		}

		public void UpdateCityObjectInstance(bool init)
		{
			foreach (var item in _gameBuildings.Values)
			{
                item.OnCityChange(init);
			}

			// An improvement whose name is in the user's "adventures" modifier list is hidden, and
			// every other improvement is shown.
			var adventures = Game.instance.user.Modifier.value["adventures"] as List<object>; 
			foreach (ImprovementInfo instance in _improvementsInstance)
			{
				if (!adventures.Contains(instance.name))
				{
					if (!instance.isSpawned)
					{
						SpawnInstance(instance);
					}
				}
				else
				{
					if (instance.isSpawned)
					{
						UnspawnInstance(instance);
					}
				}
			}
		}
		
		/// <summary>
		/// The caller must ensure the object is not spawned yet; this is asserted. A prefab named
		/// after spriteName is used if it exists. Otherwise a bare sprite object with a
		/// GameCityObject is built.
		/// </summary>
		private void SpawnInstance(ObjectInfo instance)
		{
			Debug.Assert(!instance.isSpawned);

			GameObject instanceObject = Game.instance.assets.CloneGameObject(instance.spriteName);
			GameCityObject gameCityObject = null;
			
			if (instanceObject != null)
			{
				instance.gameObject = instanceObject;
				gameCityObject = instanceObject.GetComponent<GameCityObject>();
				
				Transform nameTransform = instanceObject.transform.FindChild("NameRoot");
				if (nameTransform != null)
				{
					instance.namePosition = nameTransform.position;
				}
				else
				{
					Rect rect = instance.worldRect;
					// Without a NameRoot the label sits at the rect's vertical centre, a seventh
					// and a half of its width to the right of the object's x.
					float halfHeigth = Mathf.Abs(rect.yMin-rect.yMax)/2;
					instance.namePosition = new Vector3(instanceObject.transform.position.x+rect.width/7.5f, rect.yMax-halfHeigth);
				}
			}
			else
			{		
				var tex = Game.instance.assets.GetTexture(instance.spriteName);
				
				Sprite sprite = tex;
				
				instance.gameObject = new GameObject(instance.name);
				var spriteRenderer = instance.gameObject.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = sprite;
			
				gameCityObject = instance.gameObject.AddComponent<GameCityObject>();
				
			}
			// Order 1 keeps every spawned object above the map background.
			instance.gameObject.GetComponent<SpriteRenderer>().sortingOrder = 1;
			
			
			instance.gameObject.transform.SetParent(_city.transform, false);
			instance.gameObject.name = instance.spriteName;
			
			gameCityObject.buildingInstance = instance;
			// Only BuildingInfo is built as clickable, so the cast below relies on that. Adding to
			// _improvementNames throws on a duplicate family, which the not-spawned precondition
			// prevents.
			if (instance.clickable)
			{
				gameCityObject.onClick += OnInstanceClick;
				if (instance.gameObject.gameObject.GetComponent<PolygonCollider2D>() == null)
				{
					Logger.Log(LogCategory.Warning, "City building {0} don't have PolygonCollider2D in it's prefabs, will have a loading perf hit", gameCityObject.name);
					var polygonCollider2D = instance.gameObject.gameObject.AddComponent<PolygonCollider2D>();
					polygonCollider2D.isTrigger = true;
				}

				var buildingInfo = instance as BuildingInfo;
				var nameControl = Control.Clone<ImprovementNameControl>(improvementNamePrefab, false);
				// A building with no current level shows its next level in the label.
				nameControl.improvement = (buildingInfo.currentImprovementData != null) ? buildingInfo.currentImprovementData : buildingInfo.nextImprovementData;
				nameControl.building = gameCityObject;
				WindowManager.instance.AddWorldHudControl(nameControl);
				_improvementNames.Add(buildingInfo.family, nameControl);
			}
			
			Transform pathsTransform = instance.gameObject.transform.FindChild("Paths");
			if (pathsTransform != null)
			{
				// The children are copied first because re-parenting them inside the foreach would
				// change the collection being walked. They stay under pathsRoot after the building
				// is removed.
				List<Transform> tempList = new List<Transform>();
				foreach (Transform child in pathsTransform)
				{
					tempList.Add(child);
				}

				foreach (var transform in tempList)
				{
					transform.SetParent(pathsRoot.transform);
				}
			}
		}

		private void UnspawnInstance(ObjectInfo instance)
		{
			Debug.Assert(instance.isSpawned);

			if (instance.clickable)
			{
				// Clickable objects are undone here in the reverse order of SpawnInstance.
				instance.gameObject.GetComponent<GameCityObject>().onClick -= OnInstanceClick;

				var buildingInfo = instance as BuildingInfo;
				var nameControl = _improvementNames[buildingInfo.family];
				Control.Destroy(nameControl);
				_improvementNames.Remove(buildingInfo.family);
			}
			
			Game.instance.DestroyObject(instance.gameObject);
			// Clearing the reference is what lets isSpawned report false.
			instance.gameObject = null;
		}

		
		public void OnInstanceClick(GameCityObject gameObject)
		{
			var buildingData = gameObject.buildingInstance as BuildingInfo;

			if (buildingData != null)
			{
				bool isMaxed = false;
				// A building with no next level counts as maxed, and its current level is shown
				// instead. If neither exists, the click does nothing.
				var improvementData = Game.instance.user.City.GetNextFamilyImprovementData(buildingData.family);
				if (improvementData == null)
				{
					isMaxed = true;
					improvementData = Game.instance.user.City.GetImprovementData(buildingData.family);
				}

				if (improvementData != null)
				{
					Game.instance.views.GetLayoutView<ViewCity>().OnImprovementControlClick(improvementData, isMaxed);
				}
			}
		}

		public void FocusOnBuilding(string familly)
		{
			// The camera is saved only on the first focus, so focusing on several buildings in a
			// row still returns to the view from before the first one.
			if (focusBuilding == null)
			{
				_previousCameraPos = isoCamera.position;
				_previousCameraZoom = isoCamera.zoom;
			}
			
			focusBuilding = familly;
			var buildingInfo = _gameBuildings[familly];
			// The building is spawned even if it is not unlocked. A later OnCityChange may remove
			// it again.
			if (!buildingInfo.isSpawned)
			{
				SpawnInstance(buildingInfo);				
			}
			isoCamera.Zoom(buildingZoomScreenRect, buildingInfo.worldRect);
			isoCamera.cameraMode = IsoCamera.CameraMode.Locked;
		}

		public void UnFocusBuilding()
		{
			// Does nothing when no building is focused.
			if (focusBuilding != null)
			{
				focusBuilding = null;
				isoCamera.SetWantedZoomAndPosition(_previousCameraZoom, _previousCameraPos.x, _previousCameraPos.y);
				isoCamera.cameraMode = IsoCamera.CameraMode.Free;
			}
		}
		

		void Update()
		{
			_deltaTime += Time.deltaTime;

			// Every spawnSpeed seconds, up to 25 random customers are tried. The first one that is
			// unlocked and not already in the city is spawned, and the method returns.
			if (_deltaTime > spawnSpeed)
			{
				_deltaTime = 0f;
				for (int i = 0; i < 25; i++)
				{
					int index = UnityEngine.Random.Range(0, Game.instance.user.Customers.Count);
					Customer customer = Game.instance.user.Customers[index];

					if (!customer.isLocked && !_customersInCity.ContainsKey(customer.Uid))
					{
						SpawnCustomerInCity(customer);
						_customersInCity[customer.Uid] = customer;
						
						return;			
					}
				}
			}
		}

		void OnAiGoOut(CityAI ai)
		{
			ai.onAiGoOut -= OnAiGoOut;
			// The AI object's name was set to the customer's Uid, so this frees the customer to be
			// picked again.
			_customersInCity.Remove(ai.gameObject.name);
		}
		
		void SpawnCustomerInCity(Customer customer)
		{
			int nbPaths = pathsRoot.transform.childCount;
			// The path is chosen among every child of pathsRoot, which includes the paths moved
			// there from spawned buildings.
			int pathIndex = UnityEngine.Random.Range(0, nbPaths);

			Transform path = pathsRoot.transform.GetChild(pathIndex);

			const string cityAiFolder = "baseCityAi";
			CityAI cityAiInstance = Game.instance.assets.CloneGameObject<CityAI>(cityAiFolder);
			cityAiInstance.onAiGoOut += OnAiGoOut;
			cityAiInstance.transform.SetParent(npcsRoot.transform);
			cityAiInstance.transform.localPosition = Vector3.zero;
			cityAiInstance.assetName = customer.data.miniAsset;
			cityAiInstance.path = path;
			// This name is the key OnAiGoOut uses to remove the customer.
			cityAiInstance.gameObject.name = customer.Uid;
			// Range(0,2) returns 0 or 1, so half of the walkers use their path in reverse.
			cityAiInstance.reverse = (UnityEngine.Random.Range(0,2) == 0);
		}




	}
}
