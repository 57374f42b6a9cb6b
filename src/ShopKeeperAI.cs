/*
 * Drives the shopkeeper character. It walks between free shop nodes and goes back to the counter
 * on every third move, idling for a random time at each stop. It also shows a clickable bubble
 * that advertises a pending roulette spin or an unclaimed visible achievement. OnStart subscribes
 * to achievement, level and roulette changes, all of which call UpdateBubble, and OnDestroy
 * removes those subscriptions. The mode property chooses the bubble each time it is read, so
 * bubble state is recomputed rather than stored. A click enters the roulette state when a spin is
 * offered and otherwise opens the shopkeeper's detail view.
 */
using Opencoding.Console;
using Opencoding.CommandHandlers;
using System;

using UnityEngine;

namespace Bellanor
{
    public class ShopKeeperAI : BaseAI
    {
        /// <summary>
        /// Which icon the shopkeeper's bubble shows; None hides the bubble.
        /// </summary>
        enum BubbleMode
        {
            None,
            Roulette,
            Achievement,
        }
        /// <summary>
        /// Idle ranges in seconds: 2 to 5 at an ordinary shop node, 10 to 20 behind the counter.
        /// </summary>
        private const float MIN_TIME_IDLE_IN_SHOP = 2.0f;
        private const float MAX_TIME_IDLE_IN_SHOP = 5.0f;
        private const float MIN_TIME_IDLE_BEHIND_COUNTER = 10.0f;
        private const float MAX_TIME_IDLE_BEHIND_COUNTER = 20.0f;

        // this is the maximum number of actions that the shopkeeper should go to before returning to the counter to idle for a while.
        private const int NUM_MOVE_BEFORE_GOING_BACK_TO_COUNTER = 2; 
        /// <summary>
        /// Seconds left before a new destination is chosen; OnUpdate counts it down and every
        /// arrival resets it.
        /// </summary>
        float _nextMoveTime;
        /// <summary>
        /// Set at the very end of OnStart; until then the bubble appears with PopIn, and afterwards
        /// with ScaleIn.
        /// </summary>
        bool _isStarted;
        /// <summary>
        /// Cycles 0, 1, 2, 0 and so on; 0 means the current or next destination is the counter.
        /// </summary>
        int _nextMoveIndex;
        
        /// <summary>
        /// Priority order: nothing while visiting another shop, then roulette if it is allowed and
        /// has spins left, then achievement if any achievement is neither hidden nor claimed,
        /// otherwise nothing.
        /// </summary>
        ShopKeeperAI.BubbleMode mode
        {
            get
            {
                if (Game.instance.visiting)
                {
                    return ShopKeeperAI.BubbleMode.None;
                }
                if(Game.instance.user.CanRoulette() && Game.instance.user.Roulette.TotalSpins > 0)
                {
                    return ShopKeeperAI.BubbleMode.Roulette;
                }

                foreach (Achievement achievement in Game.instance.user.Achievements)
                {
                    if (!achievement.data.hidden && !achievement.claimed)
                    {
                        return ShopKeeperAI.BubbleMode.Achievement;
                    }
                }

                return ShopKeeperAI.BubbleMode.None;
            }
        }

        void Awake()
        {
            _hasXpControl = false;
            _resetAnim = false;
        }

        public void OnEnable()
        {
            UpdateBubble();
        }
        
        /// <summary>
        /// Calling OnArrivedAtTarget while _nextMoveIndex is still 0 treats the spawn point as the
        /// counter, which starts the long counter idle and applies the counter's flip. Because
        /// _isStarted is set last, the bubble shown inside that call uses PopIn.
        /// </summary>
        protected override void OnStart()
        {
            PlayAnimation(IDLE_ANIM, true);
            OnArrivedAtTarget();
            Game.instance.serverEventDispatcher.AddListener<AchievementUnlockedEvent>(OnAchievementsChanges);
            Game.instance.user.Level.onChange += OnLevelChange;
            Game.instance.user.Roulette.callbackContext.onChanges += OnRouletteChange;
            _bubble.OnClick += OnInputMouseUpAsButton;
            _isStarted = true;
            
        }

        /// <summary>
        /// Removes each subscription added in OnStart; the bubble is null-checked because it may be
        /// null at this point.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Game.instance.serverEventDispatcher.RemoveListener<AchievementUnlockedEvent>(OnAchievementsChanges);
            Game.instance.user.Level.onChange -= OnLevelChange;
            Game.instance.user.Roulette.callbackContext.onChanges -= OnRouletteChange;

            if (_bubble != null)
            {
                _bubble.OnClick -= OnInputMouseUpAsButton;
            }

        }

        void OnRouletteChange(object sender, CallbackArgs e)
        {
            UpdateBubble();
        }

        void OnLevelChange(object sender, CallbackArg e)
        {
            UpdateBubble();
        }

        void OnAchievementsChanges(object sender, NetworkEventDispatcher.EventArgs args)
        {
            UpdateBubble();
        }

        /// <summary>
        /// True when the move index points at the counter.
        /// </summary>
        bool GoToCounter()
        {
            return (_nextMoveIndex == 0);
        }
        protected override void OnUpdate()
        {
            base.OnUpdate();
            // A new destination is picked only after the idle timer has expired and no path is
            // active.
            _nextMoveTime -= Time.deltaTime;
            if (currentPath == null && _nextMoveTime < 0.0f)
            {
                // With the limit at 2 the index runs 1, 2, 3→0, so after the counter the trips go
                // shop, shop, counter, and so on.
                _nextMoveIndex++;
                if (_nextMoveIndex > NUM_MOVE_BEFORE_GOING_BACK_TO_COUNTER)
                {
                    _nextMoveIndex = 0;
                }
                NavMeshNode navNode;
                if (GoToCounter())
                {
                    navNode = floor.GetFreeNavNode(eFloorId.eShopCounter, this);
                }
                else
                {
                    navNode = floor.GetFreeNavNode(eFloorId.eShop, this);
                }
                // The path starts at the shopkeeper's current iso tile and ends at the chosen free
                // node.
                Vector2i currentPos = new Vector2i(_isoX, _isoY);
                currentPath = floor.FindPath(currentPos, navNode.isoPosition, this);
            }
        }

        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();
            // At the counter the shopkeeper idles 10 to 20 seconds and faces the way the counter
            // is flipped; at a shop node it idles 2 to 5 seconds.
            if (GoToCounter())
            {
                _nextMoveTime = UnityEngine.Random.Range(MIN_TIME_IDLE_BEHIND_COUNTER, MAX_TIME_IDLE_BEHIND_COUNTER);
                UpdateFlip(floor.GetCounter().flipped);
            }
            else
            {
                _nextMoveTime = UnityEngine.Random.Range(MIN_TIME_IDLE_IN_SHOP, MAX_TIME_IDLE_IN_SHOP);
            }
            // The bubble is refreshed on arrival because the Pop methods do not show it while a
            // path is still set.
            UpdateBubble();
        }

        /// <summary>
        /// Roulette mode enters the roulette state only when the state machine is not already in
        /// it. Every other case, including roulette mode while already in that state, opens the
        /// shopkeeper detail view, and closing that view refreshes the bubble.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            if (CanClick() == false)
            {
                return;
            }

            if (this.mode == ShopKeeperAI.BubbleMode.Roulette && !Game.instance.gameMachine.InIn<StateRoulette>())
            {
                Game.instance.gameMachine.TransitionTo<StateRoulette>();
            }
            else
            {
                ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
                view.shopkeeper = Game.instance.user.Shopkeeper;
                view.ViewShow();
                view.onDispose += (obj, eventArgs) =>
                {
                    UpdateBubble();
                };
            }
        }

        /// <summary>
        /// The star icon is set even while walking, but the bubble only appears when standing
        /// still: PopIn before OnStart has finished, ScaleIn afterwards.
        /// </summary>
        void PopAchievementBubble()
        {
            _bubble.UpdateInnerImage("achievements_star_full", false);
            _bubble.UpdateInnerImageScale(new Vector3(1.5f,1.5f,1f));
            if(currentPath != null)
            {
                return;
            }
            if(!_isStarted)
            {
                _bubble.PopIn();
            }
            else
            {
                _bubble.ScaleIn();
            }
        }
        
        /// <summary>
        /// The same as the achievement bubble, but with the free-spin icon drawn at double scale.
        /// </summary>
        void PopRouletteBubble()
        {
            _bubble.UpdateInnerImage("icon_free_spin", false);
            _bubble.UpdateInnerImageScale(new Vector3(2.0f , 2.0f, 1f));
            if(currentPath != null)
            {
                return;
            }
            if(!_isStarted)
            {
                _bubble.PopIn();
            }
            else
            {
                _bubble.ScaleIn();
            }
        } 

        /// <summary>
        /// The tint reaches only direct children that carry a ShopkeeperPartsContainer; other
        /// children keep their color.
        /// </summary>
        protected override void OnColorChange(Color c)
        {
            foreach (Transform child in transform)
            {
                ShopkeeperPartsContainer skp = child.GetComponent<ShopkeeperPartsContainer>();
                if(skp != null)
                {
                    skp.SetColor(c);
                }
            }
        }
        /// <summary>
        /// With no bubble nothing happens. In None mode ScaleOut runs only when the bubble is
        /// active in the hierarchy.
        /// </summary>
        void UpdateBubble()
        {
            if(_bubble != null)
            {
                switch(mode)
                {
                    case ShopKeeperAI.BubbleMode.Roulette:
                        PopRouletteBubble();
                        break;
                        
                    case ShopKeeperAI.BubbleMode.Achievement:
                        PopAchievementBubble();
                        break;
                    default:
                        if(_bubble != null && _bubble.gameObject.activeInHierarchy)
                        {
                            _bubble.ScaleOut();
                        }
                        break;
                }
            }
        }
    }
}
