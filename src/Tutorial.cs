/*
 * Drives a chain of onboarding tutorials, with one checker class per step that decides when its
 * Tutorial prefab may start and when it counts as finished. Each checker clones its Tutorial
 * object once by name through Game.instance.assets. StartTutorial then gates playback on the
 * current layout, game state, UI layer, flags of earlier tutorials and user data. TutorialFinished
 * reports completion from the Tutorial's IsFinished or from a flag the checker holds.
 * TimeDelayTutorial holds the shared flow and a start delay, and its subclasses set a prefab name
 * and override hooks; many steps set Force switches on Game.instance.user when they start and
 * clear them on finish.
 */
using System;
using System.Linq;
using UnityEngine;


namespace Bellanor
{
    /// <summary>
    /// Base flow for the delayed steps: a subclass sets _tutorialName in its constructor and may
    /// override AlreadyCompleted, CanStartTutorial, OnStartTutorial and OnFinishTutorial, which
    /// StartTutorial and TutorialFinished call at fixed points.
    /// </summary>
    public class TimeDelayTutorial : TutorialChecker
    {
        /// <summary>
        /// Name of the prefab to clone and also the name given to the clone's GameObject; it must
        /// be set before the first StartTutorial call.
        /// </summary>
        protected string _tutorialName ;
        /// <summary>
        /// Seconds added up across StartTutorial calls that passed every gate but were still
        /// waiting; compared against the Tutorial's own timeToStart.
        /// </summary>
        private float _timeToStart;
        /// <summary>
        /// Set when AlreadyCompleted reported true, so TutorialFinished can return true without
        /// consulting the Tutorial.
        /// </summary>
        protected bool _alreadyCompleted;
        /// <summary>
        /// When true the step waits until the current layout is a LayoutWorkshop.
        /// </summary>
        public bool forceWorkshop = true;
        /// <summary>
        /// Replaces the prefab name set by a constructor; it only has an effect before the first
        /// StartTutorial call, since the clone is made once.
        /// </summary>
        public void SetName(string name)
        {
            _tutorialName = name;
        }
        /// <summary>
        /// Checks run in a fixed order: clone once, short-circuit if already completed, then the
        /// workshop gate, the subclass gate and the delay. A false return leaves the step waiting;
        /// a true return means it either played or was marked complete.
        /// </summary>
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if( _tutorial == null )
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>(_tutorialName);
                _tutorial.gameObject.name = _tutorialName;

            }
            // The completed shortcut runs before the layout and delay gates, so a satisfied step
            // finishes immediately wherever the player is; it reads data.index to set its flag.
            if (AlreadyCompleted())
            {
                _alreadyCompleted = true;
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }
            var layout = Game.instance.views.layout;
            
            if(forceWorkshop && !(layout is LayoutWorkshop) )
            {
                return false;
            }
            if (!CanStartTutorial())
            {
                return false;
            }
            // sequencePlaying is raised as soon as the gates pass, even while the delay is still
            // counting.
            _tutorial.sequencePlaying = true;
            // The delay is skipped for the first tutorial of a session. Example: with timeToStart
            // at 2 and one call per frame at 60 frames per second, _timeToStart grows by about
            // 0.0167 per call and the step plays on roughly the 121st call, once the sum passes 2.
            if (_timeToStart > _tutorial.timeToStart || firstTutorialOfSession)
            {
                if (data != null)
                {
                    // Without data the step plays index 0 and keeps the objectives panel visible.
                    _tutorial.Play(data.index, data.hideObjectivesPanel);
                }
                else {
                    _tutorial.Play(0, false);
                }
                OnStartTutorial();
                return true;
            }
            else
            {
                // Only waiting calls add time, so time spent outside the workshop or blocked by
                // CanStartTutorial does not count toward the delay.
                _timeToStart += Time.deltaTime;
                return false;
            }


        }

        /// <summary>
        /// Runs the finish hook on each call that finds the Tutorial finished; a step without data
        /// also has its Tutorial GameObject destroyed at that point.
        /// </summary>
        public override bool TutorialFinished()
        {
            if (_alreadyCompleted)
            {
                return true;
            }

            if (_tutorial.IsFinished)
            {
                OnFinishTutorial();
                if (data == null)
                {
                    Game.instance.DestroyObject(_tutorial.gameObject);
                }
            }
            return _tutorial.IsFinished;
        }

        /// <summary>
        /// Hook run right after the Tutorial starts playing; empty by default.
        /// </summary>
        protected virtual void OnStartTutorial()
        {

        }
        /// <summary>
        /// Hook run from TutorialFinished when the Tutorial reports finished; empty by default.
        /// </summary>
        protected virtual void OnFinishTutorial()
        {

        }
        /// <summary>
        /// By default a step is never pre-completed, so it always plays.
        /// </summary>
        protected virtual bool AlreadyCompleted() {
            return false;
        }
        /// <summary>
        /// By default there is no extra gate beyond the workshop check and the delay.
        /// </summary>
        protected virtual bool CanStartTutorial(){
            return true;
        }
    }

    /// <summary>
    /// Craft-first-item step; it turns on ForceCanCraft when it starts and does not clear it
    /// itself.
    /// </summary>
    public class crafting_knife : TimeDelayTutorial
    {
        public crafting_knife()
        {
            _tutorialName = "TutorialCraftFirstItem";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanCraft = true;
        }
    }

    /// <summary>
    /// Collect-knife step with the default delayed flow and no hooks.
    /// </summary>
    public class collect_knife : TimeDelayTutorial
    {

        public collect_knife()
        {
            _tutorialName = "TutorialCollectKnife";
        }

    }



    /// <summary>
    /// Crafting-slot unlock step; it allows the unlock while playing and removes the fake gem grant
    /// from the player's gems on finish.
    /// </summary>
    public class unlock_craftingSlot : TimeDelayTutorial
    {

        public unlock_craftingSlot()
        {
            _tutorialName = "TutorialUnlockCraftSlot";
        }
        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanUnlockCraftingSlot = true;
        }

        protected override void OnFinishTutorial()
        {
            // Undoes the start switch, then subtracts FakeGemAmount from Gems and clears the two
            // fake-gem switches; with 50 gems and a FakeGemAmount of 30, for example, the player
            // is left with 20.
            Game.instance.user.ForceCanUnlockCraftingSlot = false;

            Game.instance.user.Gems.value -=  Game.instance.user.FakeGemAmount;
            Game.instance.user.hasFakeFreeGems = false;
            Game.instance.user.ForceCannotPayWithGems = false;
        }
    }


    /// <summary>
    /// Sell step that waits for a visitor to arrive in the shop rather than for a delay.
    /// </summary>
    public class sell_item : TutorialChecker
    {

        /// <summary>
        /// Set by the arrival callback and never cleared afterward.
        /// </summary>
        private bool _garrethInShop;
        public sell_item()
        {
            // Subscribes at construction, so an arrival is caught even before StartTutorial is
            // first called.
            VisitorAI.onAiArrivedInShop += OnAiInShop;
        }
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if( _tutorial == null )
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialSellItem");
                _tutorial.gameObject.name = "TutorialSellItem";

            }
            // Plays on every call made while the flag is true; the two Force switches let the
            // player click the visitor and block crafting.
            if (_garrethInShop)
            {
                _tutorial.Play(data.index, data.hideObjectivesPanel);
                Game.instance.user.ForceCanClickOnVisitor = true;
                Game.instance.user.ForceCanotCraft = true;
            }
            return _garrethInShop;
        }

        /// <summary>
        /// Handles only the first arrival: it unsubscribes itself before raising the flag.
        /// </summary>
        private void OnAiInShop()
        {
            VisitorAI.onAiArrivedInShop -= OnAiInShop;
            _garrethInShop = true;
        }



        public override bool TutorialFinished()
        {
            // Lifts the crafting block once finished; ForceCanClickOnVisitor stays as set.
            if( _tutorial.IsFinished )
            {
                Game.instance.user.ForceCanotCraft = false;
            }
            return _tutorial.IsFinished;
        }
    }

    

    /// <summary>
    /// Skipped when the player's inventory already holds an item with uid shortsword.
    /// </summary>
    public class unlock_shortsword : TimeDelayTutorial
    {
        public unlock_shortsword()
        {
            _tutorialName = "TutorialUnlockShortSword";
        }

        protected override bool AlreadyCompleted()
        {
            return Game.instance.user.FindInventoryItemByUid("shortsword") != null;
        }
    }

    /// <summary>
    /// Guides the crafting of the shortsword by forcing its selection while the step runs and
    /// clearing it on finish.
    /// </summary>
    public class crafting_shortsword : TimeDelayTutorial
    {
        public crafting_shortsword()
        {
            _tutorialName = "TutorialCraftShortSword";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceSelectItem = "shortsword";
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceSelectItem = null;
        }

        /// <summary>
        /// Waits until the first crafting slot is empty, meaning its Uid value is null.
        /// </summary>
        protected override bool CanStartTutorial()
        {
            return (Game.instance.user.Slots[0].Uid.value == null);
        }
    }

    /// <summary>
    /// Waits until slot index 0 holds a finished shortsword; a missing slot, another item or an
    /// unfinished craft keeps it waiting.
    /// </summary>
    public class collect_shortsword : TimeDelayTutorial
    {
        public collect_shortsword()
        {
            _tutorialName = "TutorialCollectShortSword";
        }

        protected override bool CanStartTutorial()
        {
            var slot = Game.instance.user.FindSlotByIndex(0);
            if (slot != null && slot.Uid == "shortsword" && slot.Done)
            {
                return true;
            }
            return false;
        }
    }



    /// <summary>
    /// Resource collection step that finishes when the stored iron count rises, not through the
    /// Tutorial's own IsFinished.
    /// </summary>
    public class collect_resource : TimeDelayTutorial
    {
        /// <summary>
        /// Iron resource whose Stored field is watched; set in OnStartTutorial.
        /// </summary>
        private Resource _iron;

        /// <summary>
        /// Becomes true on the first rise of stored iron and is the only input to TutorialFinished.
        /// </summary>
        private bool _collected;
        /// <summary>
        /// Game module of the iron resource's first bin in the workshop's shop view.
        /// </summary>
        private GameModule _ironBin;
        public collect_resource()
        {
            _tutorialName = "TutorialCollectResource";
        }

        /// <summary>
        /// Needs the workshop layout, an iron resource on the user and at least one iron bin; it
        /// then enables collection and fades in that bin's resource bubble.
        /// </summary>
        protected override void OnStartTutorial()
        {
            ViewShop componentInChildren = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
            _iron = Game.instance.user.FindResourceByUid("iron");
            _iron.Stored.onChange += IronStoredOnChange;
            _ironBin = componentInChildren.FindGameModule(_iron.Bins[0].Id);

            Game.instance.user.ForceCanCollectResource = true;
            _ironBin.ResourceBubble.FadeIn();
        }

        /// <summary>
        /// Reacts only to a FieldArg whose new value exceeds the old one: 3 to 4 finishes the step,
        /// while 4 to 3 or any other argument type is ignored. It unsubscribes before finishing, so
        /// later changes are not handled.
        /// </summary>
        void IronStoredOnChange(object sender, CallbackArg e)
        {
            var fArg =  e as FieldArg;
            if (fArg != null && (long)fArg.valueNew > (long)fArg.valueOld)
            {
                _iron.Stored.onChange -= IronStoredOnChange;
                _tutorial.Finish();
                _collected = true;
            }
        }

        /// <summary>
        /// Overrides the base check, so the base OnFinishTutorial call and the destroy-on-no-data
        /// step are not run for this step.
        /// </summary>
        public override bool TutorialFinished()
        {
            return _collected;
        }

        void OnStoreIron()
        {
            _tutorial.Finish();
            _ironBin.ResourceBubble.onStoreResource -= OnStoreIron;
            _collected = true;
        }
    }

    /// <summary>
    /// Worker-slot step: when it plays it marks the blacksmith worker as seen and sets that
    /// worker's flag both locally and on the server. On finish it removes the fake gem grant the
    /// same way the crafting-slot step does.
    /// </summary>
    public class unlock_worker_slot : TimeDelayTutorial
    {
        public unlock_worker_slot()
        {
            _tutorialName = "TutorialUnlockWorkerSlot";
        }
        protected override void OnStartTutorial()
        {
            var data = Game.instance.data.workers["blacksmith"];
            Game.instance.recentUnlockManager.workers.SetSeen(data);
            Game.instance.user.Flags.SetFlag(data.flag, true);
            // Sends the same flag and value to the server that were just set locally.
            Game.instance.ServerSend("command", "SetFlag", "flag", data.flag, "value", true);
            Game.instance.user.ForceCanHireWorker = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanHireWorker = false;

            Game.instance.user.Gems.value -=  Game.instance.user.FakeGemAmount;
            Game.instance.user.hasFakeFreeGems = false;
            Game.instance.user.ForceCannotPayWithGems = false;
        }
    }

    /// <summary>
    /// Hire-worker step, skipped when the player already employs a carpenter.
    /// </summary>
    public class hire_worker : TimeDelayTutorial
    {
        public hire_worker()
        {
            _tutorialName = "TutorialHireWorker";
        }
        /// <summary>
        /// Stores its result in _alreadyCompleted itself and stops at the first carpenter found;
        /// with none it returns the field's current value.
        /// </summary>
        protected override bool AlreadyCompleted()
        {
            foreach (Employee e in Game.instance.user.Employees)
            {
                if (e.Uid == "carpenter")
                {
                    _alreadyCompleted = true;
                    break;
                }
            }
            return _alreadyCompleted;
        }

        /// <summary>
        /// Closes every window in the fullscreen stack once hiring is done.
        /// </summary>
        protected override void OnFinishTutorial()
        {
            WindowManager.instance.stacksManager.fullscreenStack.RemoveAllWindow();
        }
    }

    /// <summary>
    /// Module purchase step that forces the woodworking module, free gems and forced positioning
    /// while it runs, then clears those four switches on finish; it leaves ForcedModulePosition as
    /// it is.
    /// </summary>
    public class purchase_workstation : TimeDelayTutorial
    {
        public purchase_workstation()
        {
            _tutorialName = "TutorialBuyWorkstation";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanBuyModules = true;
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForcedModuleToBuy = "woodworking";
            Game.instance.user.ForceModuleFreeGems = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceModulePosition = false;
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForcedModuleToBuy = null;
            Game.instance.user.ForceModuleFreeGems = false;
        }

    }
    /// <summary>
    /// Wood bin purchase step; it works like the workstation step but also pins the module to a
    /// fixed Vector2i and turns flipping off.
    /// </summary>
    public class purchase_bin : TimeDelayTutorial
    {
        public purchase_bin()
        {
            _tutorialName = "TutorialBuyWoodBin";
        }
        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanBuyModules = true;
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForceModuleFlip = false;
            Game.instance.user.ForcedModulePosition = new Vector2i(27, 25);
            Game.instance.user.ForcedModuleToBuy = "wood";
            Game.instance.user.ForceModuleFreeGems = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceModulePosition = false;
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForcedModuleToBuy = null;
            Game.instance.user.ForceModuleFreeGems = false;
        }
    }

    /// <summary>
    /// Walking-stick crafting step, gated on the first crafting slot being empty in the same way as
    /// the shortsword craft.
    /// </summary>
    public class crafting_walkingstick : TimeDelayTutorial
    {
        public crafting_walkingstick()
        {
            _tutorialName = "TutorialCraftWalkingstick";
        }
        protected override bool CanStartTutorial()
        {
            return Game.instance.user.Slots[0].Uid.value == null;
        }
    }

    /// <summary>
    /// Level-2 step with only the default delayed flow.
    /// </summary>
    public class player_level_2 : TimeDelayTutorial
    {
        public player_level_2()
        {
            _tutorialName = "TutorialPlayerLevel2";
        }
    }

    /// <summary>
    /// Shop upgrade step that allows upgrading only while it runs.
    /// </summary>
    public class shop_expansion : TimeDelayTutorial
    {
        public shop_expansion()
        {
            _tutorialName = "TutorialShopExpansion";
        }
        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanUpgradeShop = true;
        }
        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanUpgradeShop = false;
        }
    }

    /// <summary>
    /// Wardrobe purchase step using a forced module, a fixed position and free gems; its finish
    /// hook also clears ForceCanBuyModules along with the switches it set.
    /// </summary>
    public class upgrade_inventory : TimeDelayTutorial
    {
        public upgrade_inventory()
        {
            _tutorialName = "TutorialBuyWardrobe";
        }
        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForceModuleFreeGems = true;
            Game.instance.user.ForcedModulePosition = new Vector2i(27, 25);
            Game.instance.user.ForcedModuleToBuy = "wardrobe";
        }
        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceModulePosition = false;
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForceModuleFreeGems = false;
            Game.instance.user.ForcedModuleToBuy = null;
        }
    }

    /// <summary>
    /// Asks the player for a name; skipped when PlayerName is already non-empty.
    /// </summary>
    public class name_player : TimeDelayTutorial
    {
        public name_player()
        {
            _tutorialName = "TutorialNamePlayer";
        }


        /// <summary>
        /// Waits until no UI layer is open, so the popup is not stacked over another window.
        /// </summary>
        protected override bool CanStartTutorial()
        {
            return WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;
        }


        /// <summary>
        /// Shows a text input popup whose OK button stays disabled until the trimmed input is 3 to
        /// 20 characters long; pressing it sends RenamePlayer and finishes the Tutorial without
        /// waiting for a server reply.
        /// </summary>
        protected override void OnStartTutorial()
        {
            AlertPopupControl popup = PopupUtils.TextInputPopupShow(
                                          Game.instance.text.GetText("ask_name_title"), 
                                          Game.instance.text.GetText("ask_name_prompt"),
                                          string.Empty, Game.instance.text.GetText("ok") );
            
            popup.inputField.onValueChange.AddListener( (value)=>
                {
                    var debug = value.Trim();
                    // Example: "  Al  " trims to two characters and keeps OK disabled, "Alba"
                    // enables it, and a 21-character name disables it again.
                    popup.positiveButton.interactable = !( debug.Length < 3 || 
                                                    debug.Length > 20);
                }
            );
            // The initial text is empty, which would fail the length rule anyway.
            popup.positiveButton.interactable = false;
            popup.positiveButton.onClick.AddListener(() => {
                // Sends the trimmed text, which is the same string the length check measured.
                Game.instance.ServerSend("command", "RenamePlayer", "name", popup.inputField.text.Trim());

                _tutorial.Finish();
            });
        }


        protected override bool AlreadyCompleted()
        {
            return !string.IsNullOrEmpty(Game.instance.user.PlayerName);
        }
    }

    /// <summary>
    /// City naming step, gated on the join_city flag, that keeps its popup open until the server
    /// confirms the new name.
    /// </summary>
    public class name_city : TutorialChecker
    {
        /// <summary>
        /// True when the city already has a name other than a single space; recomputed on every
        /// StartTutorial call.
        /// </summary>
        private bool _alreadyCompleted;
        /// <summary>
        /// Popup kept so the server reply handler can clear or close it.
        /// </summary>
        private AlertPopupControl _popup;
        public name_city()
        {
        }


		/// <summary>
		/// A city that already has a name still gets a cloned Tutorial so the flag can be set and
		/// the Tutorial finished. Otherwise the step needs no screen transition, an empty city
		/// name, the StateCity state, no open UI layer and the join_city flag.
		/// </summary>
		public override bool StartTutorial(bool firstTutorialOfSession)
        {
            _alreadyCompleted = !string.IsNullOrEmpty(Game.instance.user.City.name) && Game.instance.user.City.name != " ";
            if( _alreadyCompleted )
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }
            var tutoJoinCity = Game.instance.data.tutorials["join_city"];

            // A city named with a single space counts neither as named nor as empty, so in that
            // case the step keeps returning false.
            bool ok = !Game.instance.views.IsInTransition() && string.IsNullOrEmpty(Game.instance.user.City.name)
                          && Game.instance.gameMachine.InIn<StateCity>() && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
                      && Game.instance.user.Tutorials.HasFlag(tutoJoinCity.index);
            if (ok)
            {
                // Creating the Tutorial and showing the popup happen together, so the popup and
                // its listener are set up only on the first call that passes the gates; later
                // passing calls only replay.
                if (_tutorial == null)
                {
                    CreateTuto();
                    StartTuto();
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }



        public override bool TutorialFinished()
        {
            if( _alreadyCompleted )
            {
                return true;
            }

            // When finished, the step stops listening for NameCityEvent and tells the server to
            // vote for this user as mayor and to set the city's minimum level to 1.
            bool finished = _tutorial.IsFinished;

            if (finished)
            {
                Game.instance.serverEventDispatcher.RemoveListener<NameCityEvent>(nameCity);
                Game.instance.ServerSend("command", "VoteForMayor", "memberId", Game.instance.user.Id);
                Game.instance.ServerSend("command", "SetCityMinLevel", "minLevel", 1);
            }

            return finished;
        }

        /// <summary>
        /// Clones the TutorialNameCity prefab only if no Tutorial exists yet.
        /// </summary>
        void CreateTuto()
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialNameCity");
                _tutorial.gameObject.name = "TutorialNameCity";
            }
        }

        /// <summary>
        /// Registers the server reply listener before showing the popup, so a reply to the first
        /// submission is not missed.
        /// </summary>
        void StartTuto()
        {
            // listeners
            Game.instance.serverEventDispatcher.AddListener<NameCityEvent>(nameCity);
            _popup = PopupUtils.TextInputPopupShow(
                Game.instance.text.GetText("ask_city_title"),
                Game.instance.text.GetText("ask_city_prompt"),
                string.Empty, Game.instance.text.GetText("ok"));
            // The popup is not closed by its own button; nameCity closes it on success.
            _popup.config.closeOnAction = false;
            _popup.inputField.onValueChange.AddListener((value) =>
            {
                var debug = value.Trim();
                // City names need 6 to 20 characters after trimming, a longer minimum than the 3
                // used for player names.
                _popup.positiveButton.interactable = !(debug.Length < 6 || debug.Length > 20);
            }
            );
            _popup.positiveButton.interactable = false;
            _popup.positiveButton.onClick.AddListener(() =>
            {
                Game.instance.ServerSend("command", "RenameCity", "cityName", _popup.inputField.text.Trim());
                // Disabled after sending, so the same name is not resubmitted while the reply is
                // pending.
                _popup.positiveButton.interactable = false;
            });
        }

        /// <summary>
        /// On failure the handler clears the input and leaves OK disabled until a valid name is
        /// typed; on success it closes the current fullscreen window and finishes the Tutorial.
        /// </summary>
        void nameCity(object sender, NetworkEventDispatcher.EventArgs e)
        {
            var ev = e.evt as NameCityEvent;
            if (!ev.isSuccess)
            {
                _popup.inputField.text = string.Empty;
                _popup.positiveButton.interactable = false;
            }
            else
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                _tutorial.Finish();
            }
        }
    }

    /// <summary>
    /// Story quest step that waits for a customer with an available quest to be idle in the tavern.
    /// </summary>
    public class story_quest : TutorialChecker
    {
        private bool _alreadyCompleted;
        /// <summary>
        /// First customer found with availableQuestData; once chosen it is kept.
        /// </summary>
        private Customer _heroForTuto;
        /// <summary>
        /// Guards the one-time completion check and subscription.
        /// </summary>
        private bool _registered;

        public story_quest()
        {
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {

            // The first call checks whether any customer has a Story above 0, which completes the
            // step at once; otherwise it subscribes to customer changes and scans for a hero
            // immediately.
            if (!_registered)
            {
                _alreadyCompleted = Game.instance.user.Customers.Count(x => x.Story > 0) > 0;
                if (_alreadyCompleted)
                {
                    CreateTuto();
                    _tutorial.SetFlag(data.index);
                    _tutorial.Finish();
                    return true;
                }
                Game.instance.user.Customers.onChildChange += CheckHero;
                CheckHero(null, null);
                _registered = true;
            }

            var equipTuto = Game.instance.data.tutorials["equip_hero"];

            var layout = Game.instance.views.GetLayout<LayoutTavern>();
            var tavern = layout != null ? layout.Tavern : null;
            // Hero readiness needs a chosen hero, a tavern layout and the hero idle inside it; any
            // missing piece makes it false.
            bool heroIsReady = _heroForTuto != null && tavern != null && tavern.IsHeroInTavernAndIdle(_heroForTuto.Uid);
            // The step also needs no transition, the StateTavern state, no open UI layer and the
            // equip_hero flag.
            bool ok = !Game.instance.views.IsInTransition() && Game.instance.gameMachine.InIn<StateTavern>() && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
                      && Game.instance.user.Tutorials.HasFlag(equipTuto.index) && heroIsReady;
            if (ok)
            {
                if (_tutorial == null)
                {
                    CreateTuto();
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }

        /// <summary>
        /// Picks the first customer with available quest data and does nothing once a hero is set,
        /// so customer changes after that are ignored.
        /// </summary>
        void CheckHero(object sender, CallbackArg e)
        {
            if (_heroForTuto != null)
            {
                return;
            }
            foreach (var customer in Game.instance.user.Customers)
            {
                if (customer.availableQuestData != null)
                {
                    _heroForTuto = customer;
                    break;
                }
            }
        }


        public override bool TutorialFinished()
        {
            // Either the already-completed flag or a finished Tutorial counts; the subscription is
            // removed only if it was made.
            bool finished = _alreadyCompleted;
            finished |= _tutorial.IsFinished;
            if (finished && _registered)
            {
                Game.instance.user.Customers.onChildChange -= CheckHero;
            }
            return finished;
        }

        /// <summary>
        /// Intro texts 0 and 2 are formatted with the hero's name only when the clone is made with
        /// a hero set; a clone made on the already-completed path has no hero yet and keeps its
        /// default texts.
        /// </summary>
        void CreateTuto()
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStoryQuest");
                _tutorial.gameObject.name = "TutorialStoryQuest";
                if (_heroForTuto != null)
                {
                    _tutorial.intro[0].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[0].eventName), _heroForTuto.data.name));
                    _tutorial.intro[2].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[2].eventName), _heroForTuto.data.name));
                }
            }
        }
    }

    /// <summary>
    /// Boss quest step that plays when the quest view shows an adventure whose boss can be fought.
    /// </summary>
    public class boss_quest : TutorialChecker
    {
        private bool _alreadyCompleted;

        public boss_quest()
        {
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Completed if any adventure status has a boss value above 0; this is checked on every
            // call.
            _alreadyCompleted = Game.instance.user.AdventureStatuses.Count(x => x.boss > 0) > 0;
            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            // Walks from the quest view to the quest control, the adventure data and the user's
            // status for its uid, stopping at the first null, so any missing link leaves ok false.
            var viewQuest = Game.instance.views.GetView<ViewQuest>();
            var adventureControl = viewQuest != null ? viewQuest.GetQuestControl() : null;
            var adventureData = adventureControl != null ? adventureControl.adventureData : null;
            var adventureStatus = adventureData != null ? Game.instance.user.FindAdventureStatusByUid(adventureData.uid) : null;
            var ok = adventureStatus != null && adventureStatus.canBattleBoss;


            var startQuestTuto = Game.instance.data.tutorials["start_quest"];
            // The step also needs no transition, the StateTavern state and the start_quest flag.
            ok = !Game.instance.views.IsInTransition() && Game.instance.gameMachine.InIn<StateTavern>()
                        && Game.instance.user.Tutorials.HasFlag(startQuestTuto.index) && ok;
            if (ok)
            {

                // CreateTuto clones only once, but Play runs on every call that passes the gates.
                CreateTuto();
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }

        public override bool TutorialFinished()
        {
            if (_alreadyCompleted)
            {
                return true;
            }
            return _tutorial.IsFinished;
        }
        void CreateTuto()
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialBossQuest");
                _tutorial.gameObject.name = "TutorialBossQuest";
            }
        }
    }

    /// <summary>
    /// Townhall repair step with only the default delayed flow.
    /// </summary>
    public class repair_townhall : TimeDelayTutorial
    {
        public repair_townhall()
        {
            _tutorialName = "TutorialRepairTownhall";
        }
    }

    /// <summary>
    /// Crowstick unlock step with only the default delayed flow.
    /// </summary>
    public class unlock_crowstick : TimeDelayTutorial
    {
        public unlock_crowstick()
        {
            _tutorialName = "TutorialUnlockCrowstick";
        }
    }

    /// <summary>
    /// Points the player to the city once TutorialInvest reaches cityUnlockInvestTotal while in the
    /// workshop.
    /// </summary>
    public class go_in_city : TutorialChecker
    {
        public go_in_city()
        {
        }


        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialGoInCity");
                _tutorial.gameObject.name = "TutorialGoInCity";

            }


            bool inWorkshop = Game.instance.views.layout is LayoutWorkshop;
            // Example: with a total of 100, a TutorialInvest of 99 keeps the step waiting and 100
            // starts it.
            bool ok = 
                !Game.instance.views.IsInTransition() &&
                inWorkshop && 
                    Game.instance.user.TutorialInvest >= Game.instance.data.Constants.cityUnlockInvestTotal ;
            if (ok)
            {
                // Blocks the tavern while this step runs; invest_city's finish clears the flag
                // again.
                Game.instance.user.ForceCanotGoInTavern = true;
                // Raising and then lowering TutorialInvest leaves its number unchanged; only the
                // two writes to value themselves take place.
                Game.instance.user.TutorialInvest.value++;
                Game.instance.user.TutorialInvest.value--;
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }


        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
    /// <summary>
    /// City invest step that follows go_in_city; it can play in the workshop or the city once the
    /// load level reaches 2, and it steers the player to the ironmine building.
    /// </summary>
    public class invest_city : TutorialChecker
    {
        public invest_city()
        {
        }


        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialCityInvest");
                _tutorial.gameObject.name = "TutorialCityInvest";

            }

            var tutoGoInCity = Game.instance.data.tutorials["go_in_city"];
            bool inWorkshop = Game.instance.views.layout is LayoutWorkshop;
            bool inCity = Game.instance.views.layout is LayoutCity;
            // Requires the go_in_city flag and a currentLoadLevel of at least 2, in addition to
            // the layout and transition checks.
            bool ok =
                !Game.instance.views.IsInTransition() &&
                (inWorkshop || inCity) &&
                    (Game.instance.user.Tutorials.HasFlag(tutoGoInCity.index) && LoadingManager.instance.currentLoadLevel >= 2) && !Game.instance.views.IsInTransition();
            if (ok)
            {
                // The forced building click and the tavern block last until TutorialFinished sees
                // the Tutorial finished.
                Game.instance.user.ForceBuildingClick = "ironmine";
                Game.instance.user.ForceCanotGoInTavern = true;
                Game.instance.user.TutorialInvest.value++;
                Game.instance.user.TutorialInvest.value--;
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }

        public override bool TutorialFinished()
        {
            bool finished =  _tutorial.IsFinished;
            // On finish the step lifts the tavern block, writes TutorialInvest up and back down,
            // and clears the forced building.
            if (finished)
            {
                Game.instance.user.ForceCanotGoInTavern = false;
                Game.instance.user.TutorialInvest.value++;
                Game.instance.user.TutorialInvest.value--;

                Game.instance.user.ForceBuildingClick = null;
            }
            return _tutorial.IsFinished;
        }
    }
    

    /// <summary>
    /// Tavern step that plays once some craftable inventory item needs an "si" ingredient, and
    /// finishes when a tavern layout is created.
    /// </summary>
    public class go_in_inn : TutorialChecker
    {
        /// <summary>
        /// True once such an item is found, either by the startup scan or by a later recipe unlock.
        /// </summary>
        protected bool _siNeeded;
        /// <summary>
        /// Ingredient id taken from item1 or item2 of the matching item.
        /// </summary>
        protected string _si;
        /// <summary>
        /// Display name of the item whose ingredient was found; used in the intro text.
        /// </summary>
        protected string _itemUnock;
        public go_in_inn()
        {
            
        }

        /// <summary>
        /// Looks only at craftable items and returns item1 when i1t is "si", otherwise item2 when
        /// i2t is "si", otherwise null; on a match it also records the item's name. Example: with
        /// i1t "x" and i2t "si" the result is item2.
        /// </summary>
        protected string GetNeededSi(InventoryItem ii)
        {
            string si = null;
            if ((bool)ii.CanCraft)
            {
                if (ii.itemData.i1t == "si")
                {
                    si = ii.itemData.item1;
                    _itemUnock = ii.itemData.name;
                }
                else if (ii.itemData.i2t == "si")
                {
                    si = ii.itemData.item2;
                    _itemUnock = ii.itemData.name;
                }
            }
            return si;
        }
        /// <summary>
        /// The first call clones the Tutorial, scans the inventory up to the first match and
        /// listens for recipe unlocks in case nothing matched yet.
        /// </summary>
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialGoInInn");
                _tutorial.gameObject.name = "TutorialGoInInn";

                foreach(InventoryItem ii in Game.instance.user.Inventory)
                {
                    _si = GetNeededSi(ii);
                    if (_si != null)
                    {
                        _siNeeded = true;
                        break;
                    }
                }
                Game.instance.serverEventDispatcher.AddListener<UnlockNewRecipeEvent>(OnUnlockNewRecipe);
            }
            // Needs an si ingredient and a load level of at least 2.
            bool ok = _siNeeded && LoadingManager.instance.currentLoadLevel >= 2;
            if (ok)
            {
                Game.instance.user.ForceCanGoInTavern = true;
                Game.instance.user.TutorialInvest.value++;
                Game.instance.user.TutorialInvest.value--;

                // Stops listening for unlocks and starts watching layout creation; the intro at
                // index 0 gets the item name.
                Game.instance.serverEventDispatcher.RemoveListener<UnlockNewRecipeEvent>(OnUnlockNewRecipe);

                Game.instance.views.onLayoutCreated += OnLayoutChanged;
                _tutorial.intro[0].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[0].eventName), _itemUnock));
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return ok;
        }

        /// <summary>
        /// Finishes when a tavern layout is created and unsubscribes, so later layouts are ignored.
        /// </summary>
        void OnLayoutChanged(object sender, ViewManager.LayoutEvent e)
        {
            if (e.layout is LayoutTavern)
            {
                Game.instance.views.onLayoutCreated -= OnLayoutChanged;

                if (_tutorial != null && !_tutorial.IsFinished)
                {
                    _tutorial.Finish();
                }
            }
        }

        /// <summary>
        /// Re-evaluates the newly unlocked item; _siNeeded is only ever raised here, never lowered.
        /// </summary>
        void OnUnlockNewRecipe(object sender, NetworkEventDispatcher.EventArgs args)
        {
            var evt = args.evt as UnlockNewRecipeEvent;
            var ii = Game.instance.user.FindInventoryItemByUid(evt.uid);
            _si = GetNeededSi(ii);
            if (_si != null)
            {
                _siNeeded = true;
            }
        }

        public override bool TutorialFinished()
        {
            // Lifts the tavern allowance once finished.
            bool finished = _tutorial.IsFinished;
            if (finished)
            {
                Game.instance.user.ForceCanGoInTavern = false;
            }
            return finished;
        }
    }

    /// <summary>
    /// Quest start step that reuses go_in_inn's si search. StartTutorial only sets up and moves the
    /// player to the tavern, while TutorialFinished plays the Tutorial once the tavern is shown.
    /// </summary>
    public class start_quest : go_in_inn
    {
        /// <summary>
        /// True after the deferred Play in TutorialFinished.
        /// </summary>
        private bool _started;
        public start_quest()
        {
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if (_tutorial == null)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStartQuest");
                _tutorial.gameObject.name = "TutorialStartQuest";
            }
            var goTavernTuto = Game.instance.data.tutorials["go_in_inn"];
            bool inWorkshop = Game.instance.views.layout is LayoutWorkshop;
            bool inTavern = Game.instance.views.layout is LayoutTavern;
            // Needs the workshop or tavern layout and the go_in_inn flag.
            bool ok = (inWorkshop || inTavern) &&
                         Game.instance.user.Tutorials.HasFlag(goTavernTuto.index);
            if (ok)
            {

                // Rescans the inventory because this instance has not run go_in_inn's scan; the
                // first match becomes the forced quest reward, and theor is forced as the hero.
                foreach (InventoryItem ii in Game.instance.user.Inventory)
                {
                    _si = GetNeededSi(ii);
                    if( _si != null )
                    {
                        _siNeeded = true;
                        break;
                    }
                }
                Game.instance.user.ForceSelectQuestReward = _si;
                Game.instance.user.ForceSelectHero = "theor";
                // UnityEngine's Debug.Assert logs when _siNeeded is false; it does not stop the
                // step.
                Debug.Assert(_siNeeded);
                if (inWorkshop)
                {
                    Game.instance.gameMachine.TransitionTo<StateTavern>();
                }
            }
            return ok;
        }

        /// <summary>
        /// Reports false while a transition runs or while the layout is not the tavern.
        /// </summary>
        public override bool TutorialFinished()
        {
            if( Game.instance.views.IsInTransition() || !(Game.instance.views.layout is LayoutTavern ))
            {
                return false;
            }
            // The first call made in the tavern formats intro 1 with the ingredient's item name
            // and sets goal 3 to wait for "Reward" plus the ingredient id (Rewardabc for an id
            // abc). It then plays and returns false; later calls report IsFinished.
            if (!_started)
            {
                var itemData = Game.instance.data.FindItem(_si);
                _tutorial.intro[1].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[1].eventName), itemData.name));
                _tutorial.goals[3].eventName = "Reward" + _si;
                _tutorial.Play(data.index, data.hideObjectivesPanel);
                _started = true;
                return false;
            }
            bool finished = _tutorial.IsFinished;
            // On finish the forced reward and the forced hero are cleared.
            if (finished)
            {
                Game.instance.user.ForceSelectQuestReward = null;
                Game.instance.user.ForceSelectHero = null;
            }
            return _tutorial.IsFinished;
        }
    }

    /// <summary>
    /// Speed-up step after start_quest that grants a free speed-up until the first quest is
    /// complete.
    /// </summary>
    public class speedup_quest : TutorialChecker
    {
        protected bool _alreadyCompleted;
        /// <summary>
        /// Ensures InitTutorial clones and plays only once.
        /// </summary>
        private bool _started;
        public speedup_quest()
        {
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            var goTavernTuto = Game.instance.data.tutorials["start_quest"];
            bool inWorkshop = Game.instance.views.layout is LayoutWorkshop;
            bool inTavern = Game.instance.views.layout is LayoutTavern;
            bool ok = (inWorkshop || inTavern) &&
                         Game.instance.user.Tutorials.HasFlag(goTavernTuto.index);

            if (ok)
            {
                // Completion is checked only on calls whose layout and flag gates pass.
                _alreadyCompleted = QuestFinished();
                if (_alreadyCompleted)
                {
                    InitTutorial();
                    _tutorial.SetFlag(data.index);
                    _tutorial.Finish();
                    return true;
                }
                // Grants the free speed-up, then sends the player to the tavern if they are in the
                // workshop.
                Game.instance.user.FreeSpeedUp = true;
                if (inWorkshop)
                {
                    Game.instance.gameMachine.TransitionTo<StateTavern>();
                }
            }
            return ok;
        }

        /// <summary>
        /// True when the first quest slot holds a quest whose local completion time is earlier than
        /// the current local time.
        /// </summary>
        bool QuestFinished()
        {
            return Game.instance.user.Quests[0].Uid.value != null && Game.instance.user.Quests[0].LocalCompleteAt < DateTime.Now;
        }

        public override bool TutorialFinished()
        {
            // Waits for the tavern, as start_quest does; InitTutorial then plays the Tutorial on
            // the first tavern call, even for an already-completed step.
            if (Game.instance.views.IsInTransition() || !(Game.instance.views.layout is LayoutTavern))
            {
                return false;
            }
            InitTutorial();

            if (_alreadyCompleted)
            {
                return true;
            }

            var finished = QuestFinished();
            
            


            // When the quest completes, the flag is set, the Tutorial is finished and the
            // objectives panel is cleared of any tutorial.
            if (finished)
            {
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                Game.instance.views.GetLayoutView<ViewNavigation>().GetObjectivesPanel().SetTutorial(null);
            }

            // The free speed-up is withdrawn whenever the Tutorial reports finished, whether by
            // the quest or by the Tutorial's own steps.
            if (_tutorial.IsFinished)
            {
                Game.instance.user.FreeSpeedUp = false;
            }
            return _tutorial.IsFinished;
        }

		/// <summary>
		/// Clones the TutorialSpeedupQuest prefab if needed and plays it; _started makes later
		/// calls do nothing.
		/// </summary>
		void InitTutorial()
		{
			if (!_started)
			{
				if (_tutorial == null)
				{

					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialSpeedupQuest");
					_tutorial.gameObject.name = "TutorialSpeedupQuest";

				}
				_tutorial.Play(data.index, data.hideObjectivesPanel);
				_started = true;
			}
		}
    }
}
