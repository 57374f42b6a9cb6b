/*
 * Runs the tavern scene. It loads a layout prefab chosen by the tavern improvement's level and
 * builds a navigation floor from the prefab's NavMesh child. It then fills the floor with a
 * barman, heroes that have an available quest, and other customers. Heroes and customers are
 * tracked in two dictionaries whose combined count is measured against seven, and AIs that leave
 * through onAiGoOut are removed from them. UpdateWorld rebuilds everything on start and when a
 * modifier change moves the tavern to another prefab level. On shutdown the tracked AIs and the
 * camera go to persistent data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class ViewTavern : ViewIsoWorldBase
	{
		public Transform pathsRoot;
		public Transform tavernLayoutRoot;

		private BartenderAI			_barman;
		private Transform             _navMeshRoot;
		/// <summary>
		/// Heroes currently placed, keyed by hero data uid, counted with the customers against the
		/// limit of seven.
		/// </summary>
		private Dictionary<string, HeroQuestAI>		_heroesInTavern = new Dictionary<string, HeroQuestAI> ();
		/// <summary>
		/// Customers keyed by the name passed to SpawnCustomer: a worker uid, a customer uid, or a
		/// saved customer key.
		/// </summary>
		private Dictionary<string, TavernCustomerAI>	_customerInTavern = new Dictionary<string, TavernCustomerAI> ();
		/// <summary>
		/// Prefab level of the loaded layout; OnModifierChange compares against it so an unchanged
		/// level does not reload the scene.
		/// </summary>
		private int 					_prefabLevel = -1;

		protected override string WorldName
		{
			get {
				return "Tavern";
			}
		}

		protected override void Start ()
		{
			base.Start ();

			UpdateWorld ();
			
			// Subscribed after the first UpdateWorld; OnDestroy removes the handler again.
			Game.instance.user.Modifier.onChange += OnModifierChange;
		}

		private void OnModifierChange (object sender, CallbackArg e)
		{
			var tavern = Game.instance.user.City.GetImprovementData ("tavern");
			if (_prefabLevel != GetPrefabLevel (tavern))
				UpdateWorld ();
		}

		protected override void Update ()
		{
			int currentTime = (int)Time.time;
			// Time is cut to whole seconds, so this branch runs on every frame during each second
			// divisible by five, each frame with a 20% chance to spawn while slots are free.
			if (currentTime % 5 == 0) {
				
				var maxCustomers = 7;

				var free = maxCustomers - _heroesInTavern.Count - _customerInTavern.Count;
				if (free > 0) {
					bool spawn = UnityEngine.Random.value > 0.8f;
					if (spawn) {
						// False makes the walk-in start at the path entrance and walk to a free
						// node instead of appearing on it.
						SpawnRandomTavernCustomers (false);
					}
				}
			}

			base.Update ();
		}

		void OnDestroy ()
		{
			Game.instance.user.Modifier.onChange -= OnModifierChange;
			_camera = null;
		}
		
		private int GetPrefabLevel(ImprovementData tavern)
		{
			// Levels 0 to 13 give prefab 1 and 14 to 27 give prefab 2; e.g. level 30 gives 30/14+1
			// = 3, so asset "Tavern3" is cloned.
			return tavern.level / 14 + 1;
		}

		private void UpdateWorld ()
		{
			// The old floor, layout children and all NPC children are cleared before the new
			// prefab is cloned.
			if (_currentFloor != null)
				_currentFloor.Clean ();
			Utils.DestroyChildren (tavernLayoutRoot, true);
			Utils.DestroyChildren(_npcsRoot.transform, true);
			_showNavMesh = false;

			var tavern = Game.instance.user.City.GetImprovementData ("tavern");
			Debug.Assert (tavern != null);

			_prefabLevel = GetPrefabLevel (tavern);
			string assetName = string.Format ("Tavern{0}", _prefabLevel);
			GameObject tavernGo = Game.instance.assets.CloneGameObject (assetName);
			Debug.Assert (tavernGo != null);
			tavernGo.transform.SetParent (tavernLayoutRoot, false);

			// The cloned prefab needs a direct child named "NavMesh"; it becomes the floor's only
			// node root.
			_navMeshRoot = tavernGo.transform.FindChild ("NavMesh");
			List <Transform> nodes = new List <Transform> ();
			nodes.Add (_navMeshRoot);
			_currentFloor = new Floor (nodes);
			// The floor is set up before UpdateNavMesh and the spawns below, which ask it for free
			// nodes.
			_currentFloor.Setup (_camera, _worldRoot.transform.position);

			UpdateNavMesh (pathsRoot);

			// Barman first, then heroes, then customers, so customers take only the slots the
			// heroes leave.
			SpawnBarman ();
			SpawnHeroes ();
			SpawnTavernCustomers (tavern);
		}

		private void SpawnHeroes ()
		{
			int maxVisibleHeroes = 4; 
			// Counting starts from heroes already tracked, so they count toward the four visible
			// heroes.
			long numHeroesInTavern = _heroesInTavern.Count;

			var heroes = Game.instance.user.Modifier.value ["heroes"] as List <object>;
			// The "heroes" modifier value is read as a list of customer uids; a hero is spawned
			// only if it has an available quest, is not in a quest and its miniAsset name is not
			// yet a key.
			foreach (string uid in heroes) {
				Customer customer = Game.instance.user.FindCustomerByUid (uid);
				QuestData availableQuestData = customer.availableQuestData;
				if (availableQuestData != null) {
					string name = customer.data.miniAsset;
					if (_heroesInTavern.ContainsKey (name) == false && !customer.InQuest) {
						numHeroesInTavern++;
						SpawnHero (name, customer);
						if (numHeroesInTavern >= maxVisibleHeroes)
							break;
					}
				}
			}
		}

		private void SpawnTavernCustomers (ImprovementData tavern)
		{
			var maxCustomers = 7;
			var free = maxCustomers - _heroesInTavern.Count - _customerInTavern.Count;

			// Saved customers are restored first, skipping any key already used by a hero, and
			// each restored one uses up a free slot.
			if (Game.instance.persistentData.SavedTavernCustomers != null) {
				var keys = new List <string> (Game.instance.persistentData.SavedTavernCustomers.Keys);
				foreach (string uid in keys) {
					if (_heroesInTavern.ContainsKey (uid))
						continue;

					var savedCustomer = Game.instance.persistentData.SavedTavernCustomers [uid];
					SpawnCustomer (uid, savedCustomer.assetName, true);

					free--;
					if (free == 0)
						break;
				}
			}
		
			// Whatever free count remains is filled with random customers placed directly on free
			// nodes.
			for (long i = 0; i < free; i++) {
				SpawnRandomTavernCustomers (true);
			}
		}

		private void SpawnRandomTavernCustomers (bool teleport)
		{
			// Up to 25 attempts, each choosing a worker or a customer with even odds and stopping
			// at the first that qualifies, so a call can end with no spawn.
			for (int i = 0; i < 25; i++) {
				bool spawn = UnityEngine.Random.value > 0.5;
				if (spawn) {

					int index = UnityEngine.Random.Range (0, Game.instance.user.Workers.Count);
					var worker = Game.instance.user.Workers [index];
					if (worker.isUnlocked) {
						var employee = Game.instance.user.Employees.FirstOrDefault (x => x.Uid.value == (string)worker.Uid);
						// A worker qualifies when unlocked, not employed and not already in the
						// tavern; its uid is used as both name and asset name.
						if (employee == null && _customerInTavern.ContainsKey ((string)worker.Uid) == false) {
							SpawnCustomer ((string)worker.Uid, (string)worker.Uid, teleport);
							break;
						}
					}

				} else {

					int index = UnityEngine.Random.Range (0, Game.instance.user.Customers.Count);
					var customer = Game.instance.user.Customers [index];
					// A customer qualifies when unlocked, not on a quest, and not already tracked
					// as a customer or a hero.
					if (customer.isLocked == false && customer.InQuest == false && 
						_customerInTavern.ContainsKey ((string)customer.Uid) == false &&
							_heroesInTavern.ContainsKey (customer.data.uid) == false) {
						SpawnCustomer (customer, teleport);
						break;
					}

				}
			}
		}

		private void SpawnHero (string name, Customer hero)
		{
			string npcName = "baseHero";

			Transform npc = Game.instance.assets.CloneGameObject<Transform> (npcName);
			HeroQuestAI ai = npc.gameObject.GetComponent<HeroQuestAI> ();
			ai.manualXpControlUpdate = true;
			npc.transform.parent = _npcsRoot.transform;

			// Heroes are placed directly on a free tavern node before saved state is loaded.
			Vector2i startIsoPosition = _currentFloor.GetFreeNavNode (eFloorId.eTavern, ai).isoPosition;
			ai.Teleport (startIsoPosition);

			ai.hero = hero;
			ai.floor = _currentFloor;
			ai.aiName = hero.data.uid;
			ai.assetName = hero.data.miniAsset;
			ai.onAiGoOut += OnAiGoOut;
			ai.gameObject.name = name;
			// Registered before LoadHero, so a restored hero is tracked too.
			_heroesInTavern [hero.data.uid] = ai;

			// When saved state is restored, goOutPos keeps the restored value; otherwise it is set
			// to the path's start.
			bool result = Game.instance.persistentData.LoadHero (hero.data.uid, ai);
			if (result)
				return;

			var path = GetIsoWorldPath ();
			ai.goOutPos = path.startPos;
		}

		private void SpawnCustomer (Customer customer, bool teleport)
		{
			var ai = SpawnCustomer ((string)customer.Uid, customer.data.miniAsset, teleport);
			ai.customer = customer;
		}

		private TavernCustomerAI SpawnCustomer (string name, string assetName, bool teleport)
		{
			string npcName = "baseTavernCustomer";

			Transform npc = Game.instance.assets.CloneGameObject<Transform> (npcName);
			TavernCustomerAI ai = npc.gameObject.GetComponent<TavernCustomerAI> ();
			ai.floor = _currentFloor;
			ai.aiName = name;
			ai.assetName = assetName;
			ai.onAiGoOut += OnAiGoOut;
			ai.gameObject.name = name;
			// Tracking and parenting happen before loading, so restored and new customers are both
			// counted.
			_customerInTavern [name] = ai;
			npc.transform.parent = _npcsRoot.transform;

			bool result = Game.instance.persistentData.LoadTavernCustomer (name, ai);
			if (result)
				return ai;

			var path = GetIsoWorldPath ();
			ai.goOutPos = path.startPos;

			if (teleport) {
				Vector2i startIsoPosition = _currentFloor.GetFreeNavNode (eFloorId.eTavern, ai).isoPosition;
				ai.Teleport (startIsoPosition);
			} else {
				Vector2i startIsoPosition = path.startPos;
				// Converts the iso grid position to local space with the floor's unit vectors;
				// e.g. (2,3) gives 2*xUnitVector + 3*yUnitVector.
				npc.transform.localPosition = startIsoPosition.x * Floor.xUnitVector + startIsoPosition.y * Floor.yUnitVector;

				NavMeshNode randomNode = _currentFloor.GetFreeNavNode (eFloorId.eTavern, ai);
				ai.GoTo (randomNode);
			}

			return ai;
		}

		protected override void OnViewShow ()
		{
			this.transform.parent = this.transform;
			this.transform.localPosition = Vector3.zero;
		}

		protected override void OnViewShutdown ()
		{
			// Both dictionaries and the camera are saved before the floor is cleaned.
			Game.instance.persistentData.SaveHeroes (_heroesInTavern);
			Game.instance.persistentData.SaveTavernCustomers (_customerInTavern);
			Game.instance.persistentData.SaveCamera (this.WorldName, _isoCamera);

			if (_currentFloor != null) {
				_currentFloor.Clean ();
			}
		}

		private void OnAiGoOut (BaseAI ai)
		{
			// Removes the leaving AI from the dictionary that holds it and unsubscribes this
			// handler from it.
			if (_heroesInTavern.ContainsKey (ai.aiName)) {
				_heroesInTavern.Remove (ai.aiName);
			}

			if (_customerInTavern.ContainsKey (ai.name)) {
				_customerInTavern.Remove (ai.name);
			}

			ai.onAiGoOut -= OnAiGoOut;
		}

		private void SpawnBarman ()
		{
			string npcName = "baseBarman";
			Transform npc = Game.instance.assets.CloneGameObject<Transform> (npcName);
			npc.transform.parent = _npcsRoot.transform;

			_barman = npc.gameObject.GetComponent<BartenderAI> ();
			// The barman takes a free node from the barman area and is placed there by position,
			// without Teleport.
			Vector2i startIsoPosition = _currentFloor.GetFreeNavNode (eFloorId.eBarMan, _barman).isoPosition;
			npc.transform.localPosition = startIsoPosition.x * Floor.xUnitVector + startIsoPosition.y * Floor.yUnitVector;

			_barman.floor = _currentFloor;
			_barman.aiName = "barman";
			_barman.assetName = _barman.aiName;
			_barman.gameObject.name = _barman.aiName;
		}

		public bool IsHeroInTavernAndIdle (string heroUid)
		{
			foreach (HeroQuestAI hero in _heroesInTavern.Values) {
				// Returns true for the first tracked hero whose customer uid matches and whose AI
				// reports it can be clicked.
				if ((string)hero.hero.Uid == heroUid && hero.CanClick ()) {
					return true;
				}
			}
			return false;
		}
	}
}
