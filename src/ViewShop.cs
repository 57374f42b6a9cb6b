/*
 * Builds and maintains the isometric shop scene. This includes a floor built from the layout for
 * the current shop level, the ground, walls and nav mesh, the placed modules, and the NPCs in it:
 * visitors, pass-by customers, workers, the shopkeeper and the tutorial girl. Start subscribes to
 * level, module and shopkeeper gender changes and then calls UpdateWorld, which tears everything
 * down, rebuilds it and flushes the visitor and worker queues filled by OnViewInit, SpawnVisitor
 * and SpawnWorker. NPC AIs live in three uid-keyed dictionaries shared by the spawn methods,
 * UpdateAIs and OnAiGoOut. Every module view is built by SpawnModuleInternal, and each caller
 * decides whether the result joins the floor, waits as a new or limbo module, or is placed for the
 * tutorial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Bellanor;

namespace Bellanor
{
    public class ViewShop : ViewIsoWorldBase
    {
        /// <summary>
        /// Length of both the visitor start and destroy position arrays filled in Start.
        /// </summary>
        const int               NUM_VISITOR_START_POS = 3;
        /// <summary>
        /// Seconds that must pass in Update before the next pass-by spawn attempt.
        /// </summary>
        const float             TIME_TO_SPWAWN_PASS_BY_AI = 10.0f;

        /// <summary>
        /// Holds the IsoSorting of each child of moveArrowsRoot, gathered in OnViewInit; it is null
        /// until then.
        /// </summary>
        public List<IsoSorting> MoveArrows
        {
            get
            {
                return _moveArrows;
            }
        }

        public Transform                    moveArrowsRoot;
        private LayoutData                  _storeFrontLayouts;
        private GameObject                  _modulesRoot;
        /// <summary>
        /// Visitors wait here after SpawnVisitor and get an AI only when SpawnVisitors flushes and
        /// clears the list.
        /// </summary>
        private List<Visitor>               _visitorsToSpawn                    = new List<Visitor>();
        private Vector2i[]                   _visitorsStartPos                   = null;

        private Vector2i[]                  _visitorsDestroyPos                 = null;
        /// <summary>
        /// Keyed by customer uid; a pass-by AI is moved from _passByAiInWorld into this dictionary
        /// when that customer becomes a real visitor.
        /// </summary>
        private Dictionary<string, VisitorAI>  _visitorsInWorld                 = new Dictionary<string, VisitorAI>();
        private Dictionary<string, VisitorAI>  _passByAiInWorld                 = new Dictionary<string, VisitorAI>();
        /// <summary>
        /// Keyed by employee uid; an entry is removed by OnAiGoOut when its AI leaves.
        /// </summary>
        private Dictionary<string, WorkerAI>   _workersInWorld                  = new Dictionary<string, WorkerAI>();
        private ShopKeeperAI                _shopkeeper                         = null;
        private TutorialGirlAI              _tutorialGirl                       = null;
        /// <summary>
        /// Seconds since the last pass-by attempt, reset to zero after each attempt.
        /// </summary>
        private float                       _passByAiTimer                      = 0.0f;
        /// <summary>
        /// Employees queued by SpawnWorker until SpawnWorkers creates their AIs and clears the
        /// list.
        /// </summary>
        private List<Employee>              _employeesToSpawn                   = new List<Employee>();
        private GameObject                  _ground                             = null;
        private List<IsoSorting>            _moveArrows                         = null;

        protected override string           WorldName { get { return "Shop"; } }

        /// <summary>
        /// Marks this view as poolable; ViewShopVisit overrides it to return false.
        /// </summary>
        public override bool                poolView                            { get { return true; } }

        protected override void             Start()
        {
            base.Start();

            _storeFrontLayouts              = Game.instance.data.storeFrontLayout;
            Debug.Assert(_storeFrontLayouts != null);
            // OnDestroy removes these handlers again; a level change rebuilds the whole world
            // through UpdateWorld.
            Game.instance.currentShopUser.ShopLevel.onChange += OnLevelChange;
            Game.instance.currentShopUser.Modules.onChange += OnModulesChange;

            // Every module root is parented here, so UpdateWorld can remove all placed modules by
            // destroying this object's children.
            _modulesRoot                    = new GameObject();
            _modulesRoot.name               = "ModulesRoot";
            _modulesRoot.transform.parent   = _worldRoot.transform;
            _modulesRoot.transform.localPosition = Vector3.zero;

            // Each start entry shares its row with the destroy entry at the same index and sits at
            // the opposite x, e.g. index 0 starts at (58,7) and ends at (1,7).
            _visitorsStartPos = new Vector2i[NUM_VISITOR_START_POS];
            _visitorsStartPos[0] = new Vector2i(58, 7);
            _visitorsStartPos[1] = new Vector2i(1, 9);
            _visitorsStartPos[2] = new Vector2i(58, 11);
            _visitorsDestroyPos = new Vector2i[NUM_VISITOR_START_POS];
            _visitorsDestroyPos[0] = new Vector2i(1, 7);
            _visitorsDestroyPos[1] = new Vector2i(58, 9);
            _visitorsDestroyPos[2] = new Vector2i(1, 11);

            // Builds the first floor; this must come after _modulesRoot and _storeFrontLayouts are
            // set, because UpdateWorld uses both.
            UpdateWorld();
            Game.instance.user.Shopkeeper.gender.onChange += OnShopkeeperGenderChange;
        }

        /// <summary>
        /// Only insertions of a Module flagged tryPlace are handled; any other change to the module
        /// list is ignored.
        /// </summary>
        private void                        OnModulesChange(object sender, CallbackArg e)
        {
            FieldListInsertedArg callbackArg = e as FieldListInsertedArg;
            if (callbackArg != null)
            {
                Module module = callbackArg.newValue as Module;
                if (module != null)
                {
                    if (module.tryPlace)
                    {
                        GameModule gameModule = SpawnModuleInternal(module);
                        bool foundPosition = false;
                        // Scans i, then j, from 0 up to one less than iend and takes the first
                        // valid spot. If the size product is 10, iend is 9 and indices 0 to 8 are
                        // tried. If no spot is valid, IsoPosition keeps the value loaded from the
                        // module.
                        for (int i = 0, iend = (LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles - 1); i < iend; i++)
                        {
                            if( foundPosition )
                                break;
                            for( int j = 0; j < iend; j++ )
                            {
                                if( gameModule.floor.ValidateModulePos(new Vector2i( i, j ), gameModule) == eValidateTileId.eValid )
                                {
                                    gameModule.IsoPosition = new Vector2i( i, j );
                                    foundPosition = true;
                                    break;
                                }
                            }
                        }
                        gameModule.UpdatePos();
                        gameModule.isNewUsingGems = false;
                        // In an active view the module waits in NewLimbo for the player, and the
                        // camera moves onto it when a spot was found. In an inactive view the move
                        // is executed at once.
                        if (gameObject.activeInHierarchy)
                        {
                            gameModule.state = GameModule.State.NewLimbo;
                            GameModule.UnselectCurrent(true);
                            // Clearing the flag keeps this handler from auto-placing the same
                            // module again.
                            module.tryPlace = false;
                            if (foundPosition)
                                _isoCamera.SetPosition(gameModule.transform.position.x, gameModule.transform.position.y );
                        }
                        else
                            gameModule.ExecuteMove();
                        
                    }
                }
            }
        }

        /// <summary>
        /// Removes the subscriptions made in Start and shuts down all modules.
        /// </summary>
        private void                        OnDestroy()
        {
            Game.instance.currentShopUser.ShopLevel.onChange -= OnLevelChange;
            Game.instance.user.Shopkeeper.gender.onChange -= OnShopkeeperGenderChange;
            Game.instance.currentShopUser.Modules.onChange -= OnModulesChange;

            _camera = null;
            GameModule.ShutDownModules(true);
        }

        protected override void             Update()
        {
            base.Update();
            // Time past the interval is dropped, because the timer resets to zero instead of
            // subtracting the interval; an attempt may also spawn nobody.
            _passByAiTimer += Time.deltaTime;
            if (_passByAiTimer > TIME_TO_SPWAWN_PASS_BY_AI)
            {
                SpawnPassByVisitor();
                _passByAiTimer = 0.0f; 
            }
            
        }

        private void                        OnLevelChange(object sender, CallbackArg e)
        {
            UpdateWorld();
        }

        /// <summary>
        /// Wraps the module view in a fresh root under _modulesRoot but does not add it to the
        /// floor. RespawnModule relies on this root being the view's parent when it destroys the
        /// old view.
        /// </summary>
        private GameModule                  SpawnModuleInternal(Module module)
        {
            GameObject root                         = Game.instance.assets.CloneGameObject("GameModuleRoot");
            root.transform.parent                   = _modulesRoot.transform;
            root.transform.localPosition            = Vector3.zero;
            root.transform.localScale               = Vector3.one;
            root.name                               = module.GetAssetName() + "root";

            GameModule gameModule                   = null;
            // A prefab named after the module's asset is preferred. Without one, the generic
            // GameModule prefab is cloned and given the sprite by that name.
            GameObject obj                          = Game.instance.assets.CloneGameObject(module.GetAssetName());
            if (obj != null)
            {
                gameModule                          = obj.GetComponent<GameModule>();
            }
            else
            {
                obj                                 = Game.instance.assets.CloneGameObject("GameModule");
                gameModule                          = obj.GetComponent<GameModule>();

                gameModule.LoadSprite(module.GetAssetName());
            }
            gameModule.transform.parent             = root.transform;
            gameModule.transform.localPosition      = Vector3.zero;
            gameModule.transform.localScale         = Vector3.one;
            gameModule.isoWorld                     = this;
            gameModule.isoCamera                    = _camera;
            gameModule.LoadFromModule(module);
            gameModule.gameObject.name              = module.GetAssetName();

            // When the prefab lacks a PolygonCollider2D, a trigger one is added here so the module
            // still works, at a loading cost.
            if (gameModule.gameObject.GetComponent<PolygonCollider2D>() == null)
            {
                Logger.Log(LogCategory.Warning, "Game module {0} don't have PolygonCollider2D in it's prefabs, will have a loading perf hit", gameModule.name);
                var c = gameModule.gameObject.AddComponent<PolygonCollider2D>();
                c.isTrigger = true;
            }

            gameModule.UpdatePos();
            // OnModulesChange and PlaceModuleForTutorial validate positions through
            // gameModule.floor, so the floor must be set before this method returns.
            gameModule.floor = _currentFloor;
            gameModule.LoadSprite();

            return gameModule;
        }

        /// <summary>
        /// Modules flagged inLimbo stay in the user's data but get no view in the world.
        /// </summary>
        private void                        SpawnModule(Module module)
        {
            if (module.inLimbo)
                return;

            GameModule gameModule                   = SpawnModuleInternal(module);
            gameModule.UpdatePos();

            _currentFloor.AddModule(gameModule);
        }

        /// <summary>
        /// Rebuilds a module's view from the same Module data and keeps its edit-mode selection.
        /// </summary>
        public void RespawnModule(GameModule gameModule)
        {
            // The flag is read before UnselectCurrent runs below; this order lets a module that
            // was selected be reselected at the end.
            bool gameModuleWasSelectedInEditionMode = false;
            if (GameModule.hasCurrentSelected)
                gameModuleWasSelectedInEditionMode = true;
            
            Module module = gameModule.module;

            _currentFloor.StopMoveModule();
            GameModule.UnselectCurrent(true);

            // The view is deactivated first, then its parent root is destroyed immediately, which
            // removes the whole wrapper that SpawnModuleInternal created.
            _currentFloor.RemoveModule(gameModule);
            gameModule.gameObject.SetActive(false);
            DestroyImmediate(gameModule.gameObject.transform.parent.gameObject);

            GameModule newGameModule = SpawnModuleInternal(module);
            newGameModule.animateSpawn = true;
            newGameModule.UpdatePos();
            newGameModule.LoadFromModule(module);
            _currentFloor.AddModule(newGameModule);
            // Worker assignments are refreshed because the set of modules on the floor has
            // changed.
            GetComponent<WorkerManager>().UpdateWorkingModules();

            if (gameModuleWasSelectedInEditionMode)
            {
                newGameModule.selectionMode = GameModule.SelectionMode.Selected;
            }
        }

        /// <summary>
        /// Takes a module off the floor without destroying its view, clearing the selection first.
        /// </summary>
        public void AddModuleInLimbo(GameModule gameModule)
        {
            GameModule.UnselectCurrent(true);
            _currentFloor.RemoveModule(gameModule);
            _currentFloor.StopMoveModule();
        }

        /// <summary>
        /// UpdateWorld runs after Execute, so the rebuilt floor and layout reflect whatever the
        /// upgrade changed.
        /// </summary>
        public void UpgradeShop(UpgradeShopBase upgrade)
        {
            upgrade.Execute();

            UpdateWorld();
        }
        /// <summary>
        /// Applies the user's forced position and flip. If that spot is invalid, it scans both axes
        /// from end down to 1, so index 0 is never tried, and takes the first valid spot. The
        /// assert fires when nothing fits, which leaves the forced position in place.
        /// </summary>
        private void PlaceModuleForTutorial(GameModule gameModule)
        {
            gameModule.IsoPosition = Game.instance.user.ForcedModulePosition;
            if (Game.instance.user.ForceModuleFlip)
                gameModule.Flip();

            if (gameModule.floor.ValidateModulePos(gameModule.IsoPosition, gameModule) != eValidateTileId.eValid)
            {
                bool foundPosition = false;
                int end = (LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles - 1);
                for (int i = end; i > 0; i--)
                {
                    if (foundPosition)
                        break;
                    for( int j = end;j > 0; j-- )
                    {
                        if ( gameModule.floor.ValidateModulePos(new Vector2i(i, j), gameModule) == eValidateTileId.eValid)
                        {
                            gameModule.IsoPosition = new Vector2i(i, j);
                            foundPosition = true;
                            break;
                        }
                    }
                }

                Debug.Assert(foundPosition);
            }
        }

        /// <summary>
        /// Creates a level-1 module of the given family as a New module for the player to confirm;
        /// it is not added to the floor here.
        /// </summary>
        public void                         PlaceNewModule(ModuleData moduleData, bool useGems)
        {
            Module module           = new Module();
            module.Family.value     = moduleData.family;
            module.Level.value      = 1;

            GameModule gameModule   = SpawnModuleInternal(module);
            if (Game.instance.user.ForceModulePosition)
            {
                PlaceModuleForTutorial(gameModule);
            }
            else
            {
                Vector2i pos = new Vector2i();
                _currentFloor.GetIsoPosFromScreenCenter(out pos.x, out pos.y);
                // Centres the footprint on the screen-centre tile using integer halves, e.g.
                // centre (20,20) with width 3 and height 4 gives (19,18).
                gameModule.IsoPosition = pos + new Vector2i(-moduleData.width / 2, -moduleData.height / 2);
            }
            gameModule.UpdatePos();
            gameModule.state        = GameModule.State.New;
            gameModule.isNewUsingGems = useGems;

            _isoCamera.SetPosition(gameModule.transform.position.x, gameModule.transform.position.y);
            if (Game.instance.user.ForceModulePosition)
                GameModule.UnselectCurrent(true);
        }

        /// <summary>
        /// The mouse tile minus one on each axis is written into the module before spawning, so
        /// those values are already set when SpawnModuleInternal loads from it. For example, mouse
        /// tile (12,8) gives X 11 and Y 7.
        /// </summary>
        public GameModule                   PlaceModuleFromLimbo(Module newModule)
        {
            Vector2i pos = new Vector2i();
            _currentFloor.GetIsoPosFromMouse(out pos.x, out pos.y);
            newModule.X.value = pos.x - 1;
            newModule.Y.value = pos.y - 1;

            GameModule gameModule = SpawnModuleInternal(newModule);
            gameModule.state = GameModule.State.NewLimbo;
            return gameModule;
        }

        /// <summary>
        /// An existing, active girl is reused and only gets the current floor and exit point; while
        /// visiting, a new one is always cloned. A new girl is placed at lastPos or at a free shop
        /// nav node.
        /// </summary>
        public void                         SpawnTutorialGirl(bool useLastPos = false, Vector2i lastPos = default(Vector2i))
        {
            string assetName        = "baseTutorialGirl";

            if (_tutorialGirl != null && _tutorialGirl.gameObject.activeInHierarchy && !Game.instance.visiting)
            {
                _tutorialGirl.floor     = _currentFloor;
                _tutorialGirl.goOutPos  = GetIsoWorldPath().endPos;
                return;
            }

            GameObject obj          = Game.instance.assets.CloneGameObject(assetName);
            obj.transform.parent    = _npcsRoot.transform;
            obj.name                = assetName;

            _tutorialGirl            = obj.GetComponent<TutorialGirlAI>();
            _tutorialGirl.goOutPos  = GetIsoWorldPath().endPos;
            _tutorialGirl.aiName    = "tutorial_girl_front";  
            _tutorialGirl.assetName  = "tutorial_girl";
            _tutorialGirl.floor      = _currentFloor;

            Vector2i pos;
            if (useLastPos)
            {
                pos = lastPos;
            }
            else
            {
                pos = _currentFloor.GetFreeNavNode(eFloorId.eShop, _tutorialGirl).isoPosition;
            }

            // Converts the iso tile to a local position: x steps along Floor.xUnitVector and y
            // along Floor.yUnitVector. Every NPC placement in this class uses the same mapping.
            obj.transform.localPosition = (float)pos.x * Floor.xUnitVector + (float)pos.y * Floor.yUnitVector;
        }

        /// <summary>
        /// Follows the same reuse rule as SpawnTutorialGirl; a new shopkeeper stands at lastPos or
        /// at a free shop counter node.
        /// </summary>
        private void                        SpawnShopKeeper(bool useLastPos = false, Vector2i lastPos = default(Vector2i))
        {
            string assetName        = "baseShopKeeper";

            if (_shopkeeper != null && _shopkeeper.gameObject.activeInHierarchy && !Game.instance.visiting)
            {
                _shopkeeper.floor   = _currentFloor;
                return;
            }

            GameObject obj          = Game.instance.assets.CloneGameObject(assetName);
            obj.transform.parent    = _npcsRoot.transform;
            obj.name                = assetName;

            _shopkeeper             = obj.GetComponent<ShopKeeperAI>();
            // Any gender value other than "m" selects the female assets.
            string gender           = (string)Game.instance.currentShopUser.Shopkeeper.gender == "m" ? "male" : "female";
            _shopkeeper.aiName      = "shop_keeper_" + gender + "_front";
            _shopkeeper.assetName   = "shop_keeper_" + gender;
            _shopkeeper.floor       = _currentFloor;

            Vector2i pos;
            if(useLastPos)
            {
                pos = lastPos;
            }
            else
            {
                pos = _currentFloor.GetFreeNavNode(eFloorId.eShopCounter, _shopkeeper).isoPosition;
            }

            obj.transform.localPosition = (float)pos.x * Floor.xUnitVector + (float)pos.y * Floor.yUnitVector;
        }

        /// <summary>
        /// Deactivating the old object makes the activeInHierarchy check in SpawnShopKeeper fail,
        /// because Destroy only takes effect at the end of the frame. A new shopkeeper with the
        /// current gender's assets is therefore cloned at the old tile.
        /// </summary>
        private void                        OnShopkeeperGenderChange(object sender, CallbackArg e)
        {
            Transform child = _npcsRoot.transform.FindChild("baseShopKeeper");
            if(child)
            {
                child.gameObject.SetActive(false);
                Vector2i pos = new Vector2i(child.GetComponent<BaseAI>()._isoX, child.GetComponent<BaseAI>()._isoY);
                Game.Destroy(child.gameObject);
                
                SpawnShopKeeper(true, pos);
            }
            else
            {
                SpawnShopKeeper();
            }
        }

        /// <summary>
        /// Only queues the visitor; it appears on the next SpawnVisitors call, made from
        /// UpdateWorld and onVisitorChildChange.
        /// </summary>
        public void                         SpawnVisitor(Visitor visitor)
        {
            _visitorsToSpawn.Add(visitor);
        }

        /// <summary>
        /// Works by uid in three cases. A pass-by already walking becomes a visitor on the same AI,
        /// gets its bubble and heads into the shop. An existing visitor is sent in again. Otherwise
        /// a new AI is created at the path start, and teleport affects only this last case.
        /// </summary>
        private void                        SpawnVisitorInternal(Visitor visitor, bool teleport)
        {
            //is the visitor a passby
            if (_passByAiInWorld.ContainsKey(visitor.Uid))
            {
                VisitorAI ai = _passByAiInWorld[visitor.Uid];
                _visitorsInWorld[visitor.Uid] = _passByAiInWorld[visitor.Uid];
                _passByAiInWorld.Remove(visitor.Uid);
                ai.passBy = false;
                ai.CreateAiBubble();
                ai.VisitorGoInShop(visitor);
                
            }
            else if (_visitorsInWorld.ContainsKey(visitor.Uid))
            {
                VisitorAI ai = _visitorsInWorld[visitor.Uid];
                ai.VisitorGoInShop(visitor);
            }
            else
            {
                VisitorAI ai            = CreateVisitorAI(visitor.Customer, false);
                ai.teleport             = teleport;
                _visitorsInWorld[visitor.Uid]  = ai;
            }
        }

        private void                        SpawnPassByVisitorInternal(Customer customer)
        {
            VisitorAI ai            = CreateVisitorAI(customer, true);
            ai.teleport             = false;
            ai.passBy               = true;
            _passByAiInWorld[customer.Uid]  = ai;
        }

        /// <summary>
        /// Clones a visitor at the iso path start that exits at the path end. The object is named
        /// after the customer uid so OnAiGoOut can find its dictionary entry by name.
        /// </summary>
        private VisitorAI                   CreateVisitorAI(Customer customer, bool passBy)
        {
            string assetName        = "baseVisitor";
            Transform obj           = Game.instance.assets.CloneGameObject<Transform>(assetName);
            obj.transform.parent    = _npcsRoot.transform;
            ViewIsoWorldBase.IsoWorldPath isoPath = GetIsoWorldPath();
            Vector2i pos            = isoPath.startPos;
            obj.transform.localPosition = (float)pos.x * Floor.xUnitVector + (float)pos.y * Floor.yUnitVector;
            VisitorAI ai            = obj.gameObject.GetComponent<VisitorAI>();
            ai.floor                = _currentFloor;
            ai.aiName               = customer.Uid;

            ai.assetName            = customer.data.miniAsset;

            ai.onAiGoOut            += OnAiGoOut;
            ai.goOutPos             = isoPath.endPos;
            obj.gameObject.name     = customer.Uid;
            return ai;
        }

        /// <summary>
        /// Flushes the queue. UpdateWorld always passes true for teleport; onVisitorChildChange
        /// passes true only when the view is inactive.
        /// </summary>
        private void                        SpawnVisitors(bool teleport)
        {
            foreach (Visitor visitor in _visitorsToSpawn)
            {
                SpawnVisitorInternal(visitor, teleport);
            }

            _visitorsToSpawn.Clear();
        }

        /// <summary>
        /// Makes up to 25 random draws, possibly repeating a customer. The first customer that
        /// qualifies is spawned: level at or above its passByLvl or not locked, not in a quest, and
        /// not already a visitor or pass-by. If every draw fails, nobody spawns until the next
        /// interval.
        /// </summary>
        private void                        SpawnPassByVisitor()
        {
            for (int i = 0; i < 25; i++)
            {
                int custIndex           = UnityEngine.Random.Range(0, Game.instance.user.Customers.Count);
                Customer customer       = Game.instance.user.Customers[custIndex];
                bool shopLevel          = (long)Game.instance.user.Level >= customer.data.passByLvl;
                if ((shopLevel || !customer.isLocked) && !customer.InQuest)
                {
                    if (!_visitorsInWorld.ContainsKey(customer.Uid) && !_passByAiInWorld.ContainsKey(customer.Uid))
                    {
                        SpawnPassByVisitorInternal(customer);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lookups like this return null rather than throwing when the key is absent.
        /// </summary>
        public VisitorAI                    GetVisitor(string visitorName)
        {
            if (_visitorsInWorld.ContainsKey(visitorName))
                return _visitorsInWorld[visitorName];
            return null;
        }

        /// <summary>
        /// Returns null before the first floor is built or after Clean.
        /// </summary>
        public GameModule                   FindGameModule(string id)
        {
            if (_currentFloor == null)
                return null;
            return _currentFloor.FindGameModule(id);
        }

        public WorkerAI                     FindWorkerAi(string name)
        {
            if (_workersInWorld.ContainsKey(name))
                return _workersInWorld[name];
            return null;
        }

        /// <summary>
        /// Only queues the employee; SpawnWorkers creates the AI.
        /// </summary>
        public void                         SpawnWorker(Employee emp)
        {
            _employeesToSpawn.Add(emp);
        }

        /// <summary>
        /// A new hire is spawned at once and then moved from its workshop node to the path start,
        /// so it walks in. A worker already present skips this step. In both cases the worker then
        /// walks to a free workshop node.
        /// </summary>
        public void                         HireWorker(Employee employee)
        {
            if (!_workersInWorld.ContainsKey(employee.Uid))
            {
                SpawnWorker(employee);
                SpawnWorkers();

                Vector2i pos = GetIsoWorldPath().startPos;

                Transform tf = _workersInWorld[employee.Uid].transform;
                tf.localPosition = (float)pos.x * Floor.xUnitVector + (float)pos.y * Floor.yUnitVector;
            }

            WorkerAI ai             = _workersInWorld[employee.Uid];
            ai.GoTo(_currentFloor.GetFreeNavNode(eFloorId.eWorkshop, ai));
        }

        /// <summary>
        /// Matches by the AI's object name, checking workers, then pass-by, then visitors, and
        /// removes only the first match. The handler is detached in every case, so each AI reports
        /// leaving once.
        /// </summary>
        private void                        OnAiGoOut(BaseAI ai)
        {
            if (_workersInWorld.ContainsKey(ai.name))
            {
                _workersInWorld.Remove(ai.name);
            }
            else if (_passByAiInWorld.ContainsKey(ai.name))
            {
                _passByAiInWorld.Remove(ai.name);
            }
            else if (_visitorsInWorld.ContainsKey(ai.name))
            {
                _visitorsInWorld.Remove(ai.name);
            }

            ai.onAiGoOut -= OnAiGoOut;
        }

        /// <summary>
        /// Each queued employee gets a worker at a free workshop node. Its name and asset come from
        /// the worker uid, while the dictionary key is the employee uid.
        /// </summary>
        private void                        SpawnWorkers()
        {
            foreach (Employee emp in _employeesToSpawn)
            {
                string assetName        = "baseWorker";

                Transform obj           = Game.instance.assets.CloneGameObject<Transform>(assetName);
                obj.transform.parent    = _npcsRoot.transform;
                WorkerAI ai             = obj.gameObject.GetComponent<WorkerAI>();
                Vector2i pos = _currentFloor.GetFreeNavNode(eFloorId.eWorkshop, ai).isoPosition;
                obj.transform.localPosition = (float)pos.x * Floor.xUnitVector + (float)pos.y * Floor.yUnitVector;
                ai.floor                = _currentFloor;
                ai.aiName               = emp.Worker.Uid;
                
                ai.assetName            = emp.Worker.Uid;
                ai.goOutPos             = GetIsoWorldPath().endPos;
                obj.gameObject.name     = ai.aiName;

                _workersInWorld[emp.Uid]            = ai;
                _workersInWorld[emp.Uid].onAiGoOut  += OnAiGoOut;
            }

            _employeesToSpawn.Clear();
        }

        /// <summary>
        /// Tears down and rebuilds the floor for the current shop level. The visitor handler is
        /// attached only when there was no floor, that is on the first build or after Clean,
        /// matching the detach in OnViewShutdown.
        /// </summary>
        private void                        UpdateWorld()
        {
            GameModule.UnselectCurrent(true);
            if (_currentFloor != null)
            {
                _currentFloor.Clean();
            }
            else
            {
                Game.instance.currentShopUser.Visitors.onChildChange += onVisitorChildChange;
            }

            // Children are collected first and destroyed afterwards, so the loop never destroys
            // objects while it is still iterating the transform.
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in _envRoot.transform)
                children.Add(child.gameObject);
            children.ForEach(child => Game.instance.DestroyObject(child));

            children = new List<GameObject>();
            foreach (Transform child in _modulesRoot.transform)
                children.Add(child.gameObject);
            children.ForEach(child => Game.instance.DestroyObject(child));

            _showNavMesh = false;

            // Layout names are one-based with two digits: shop level 0 gives layout01 and level 9
            // gives layout10.
            string layoutName          = string.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel + 1);
            _currentFloor = new Floor(_storeFrontLayouts.GetLayout(layoutName));
            _currentFloor.Setup(_camera, _worldRoot.transform.position);

            // The ground must exist before UpdateNavMesh, which reads the Ground component from
            // it.
            CreateGround();
            CreateWalls(_currentFloor.floorGfxTiles);
            UpdateNavMesh();

            foreach (Module module in Game.instance.currentShopUser.Modules)
            {
                SpawnModule(module);
            }

            // Queued visitors appear teleported. Existing AIs are then given the new floor,
            // because the old one was cleaned.
            SpawnVisitors(true);
            SpawnWorkers();

            foreach (BaseAI ai in _workersInWorld.Values)
            {
                ai.floor = _currentFloor;
            }

            foreach (VisitorAI ai in _visitorsInWorld.Values)
                ai.floor = _currentFloor;


            SpawnShopKeeper();
            GetComponent<WorkerManager>().UpdateWorkingModules();
            // Runs last so every AI gets the new floor's path end.
            UpdateAIs();
        }

        /// <summary>
        /// Destroys every child of the view and cleans the floor. The floor becomes null, so the
        /// next UpdateWorld builds a new one and re-attaches the visitor handler.
        /// </summary>
        public void                         Clean()
        {
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in transform)
                children.Add(child.gameObject);
            children.ForEach(child => Game.instance.DestroyObject(child));

            if (_currentFloor != null)
            {
                _currentFloor.Clean();
            }
            _currentFloor = null;
        }

        /// <summary>
        /// Every visitor, pass-by and worker is told to destroy itself or teleport and is given the
        /// current path end as its exit. The tutorial girl only gets the floor and the exit.
        /// </summary>
        private void                        UpdateAIs()
        {
            ViewIsoWorldBase.IsoWorldPath isoPath = GetIsoWorldPath();

            foreach (VisitorAI ai in _visitorsInWorld.Values)
            {
                ai.DestroyOrTeleport();
                ai.goOutPos = isoPath.endPos;
            }

            foreach (VisitorAI ai in _passByAiInWorld.Values)
            {
                ai.DestroyOrTeleport();
                ai.goOutPos = isoPath.endPos;
            }

            foreach (WorkerAI ai in _workersInWorld.Values)
            {
                ai.DestroyOrTeleport();
                ai.goOutPos = isoPath.endPos;
            }

            if (_tutorialGirl != null)
            {
                _tutorialGirl.floor = _currentFloor;
                _tutorialGirl.goOutPos = isoPath.endPos;
            }
        }

        /// <summary>
        /// Queues every unlocked employee with a uid and every visitor with a uid; their AIs are
        /// created when the queues are flushed.
        /// </summary>
        protected override void             OnViewInit()
		{
			transform.parent = transform;
			transform.localPosition = Vector3.zero;

			foreach (Employee employee in Game.instance.currentShopUser.Employees)
			{
				if (employee.Locked)
                    continue;
                if (string.IsNullOrEmpty(employee.Uid))
                    continue;

				SpawnWorker(employee);
			}

			foreach (Visitor visitor in Game.instance.currentShopUser.Visitors)
			{
                if (string.IsNullOrEmpty(visitor.Uid.value))
                    continue;
				SpawnVisitor(visitor);
			}

            // Expects an IsoSorting on each arrow child; GetComponent adds null for a child
            // without one.
            _moveArrows = new List<IsoSorting>();
            foreach (Transform child in moveArrowsRoot.transform)
            {
                _moveArrows.Add(child.gameObject.GetComponent<IsoSorting>());
            }
		}

		/// <summary>
		/// The handler is detached before Clean nulls the floor.
		/// </summary>
		protected override void             OnViewShutdown()
		{
            Game.instance.currentShopUser.Visitors.onChildChange -= onVisitorChildChange;
			Clean();
		}

        protected override void             OnViewShow()
        {
        }

        /// <summary>
        /// Queues a visitor only for a field change on its Uid field with a non-null value, then
        /// flushes the queue.
        /// </summary>
        private void                        onVisitorChildChange(object sender, CallbackArg e)
        {
            ChildCallbackArg callbackArg = e as ChildCallbackArg;
            foreach (CallbackArg arg in callbackArg.callbackArgs)
            {
                NetworkObject obj = arg.obj as NetworkObject;

                Visitor customer = obj as Visitor;
                if (!(arg is FieldArg))
                    continue;
                if (arg.id != customer.Uid.id)
                    continue;
                if (customer.Uid.value == null)
                    continue; // wait for this to get sent down by server

                SpawnVisitor(customer);
            }

            // Visitors teleport in when the view is inactive and walk in when it is shown.
            bool isShop = gameObject == null || !gameObject.activeInHierarchy;
            SpawnVisitors(isShop);
        }

        protected override void             OnViewHide()
        {
        }

        /// <summary>
        /// Picks the ground asset for the current shop level, falling back to ShopGroundDefault
        /// when that asset does not exist. An existing ground whose name already matches is kept.
        /// </summary>
        protected void                      CreateGround()
        {
            string assetName = string.Format("ShopGround{0}", Game.instance.currentShopUser.ShopLevel);
            if(!LoadingManager.instance.AssetExist(assetName, typeof(GameObject)))
            {
                assetName = "ShopGroundDefault";
            }

            if (_ground != null && _ground.name != assetName)
            {
                Game.instance.DestroyObject(_ground);
                _ground = null;
            }
            
            if(_ground == null)
            {
                _ground = Game.instance.assets.CloneGameObject(assetName);
                if(_ground != null)
                {
                    _ground.transform.SetParent(_envRoot.transform, false);
                }
            }
        }

        /// <summary>
        /// Skips the nav mesh update when the ground carries no Ground component.
        /// </summary>
        private void                        UpdateNavMesh()
        {
            Ground ground = _ground.GetComponent<Ground>();
            if (ground == null)
                return;
            UpdateNavMesh(ground.NavMeshRoot);
        }
	}
}
