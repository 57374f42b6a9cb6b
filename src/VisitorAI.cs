/*
 * Drives a shop visitor from arrival to exit. A pass-by visitor simply walks out. Any other
 * visitor has OnStart bind the shop user's visitor whose Uid equals aiName and send it to a free
 * shop node, either walking or teleporting. On arrival it becomes clickable, shows its request
 * bubble (or waits in OnUpdate until the user can speak to visitors) and clones a reaction bubble.
 * A successful transaction stops it, plays a fist pump after half a second and then sends it out.
 * A visitor change that no longer matches the stored uid sends it out at once unless that fist
 * pump is pending.
 */
using Opencoding.Console;
using Opencoding.CommandHandlers;

using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class VisitorAI : BaseAI
    {
        public GameObject AiCoinsTarget;
        /// <summary>
        /// Static, so one handler list serves all visitors; it is raised when a visitor arrives
        /// while the user cannot yet speak to visitors.
        /// </summary>
        public delegate void OnAiArrivedInShop();
        public static OnAiArrivedInShop onAiArrivedInShop;

        private Visitor _visitor;
        /// <summary>
        /// Set on arrival and cleared once the visitor record stops matching.
        /// </summary>
        bool _canClick;
        /// <summary>
        /// The uid captured at bind time; each visitor change compares against it to detect that
        /// the record was replaced or removed.
        /// </summary>
        string _uid;

        public VisitorReactionBubbleControl visitorReactionBubblePrefab;
        VisitorReactionBubbleControl _visitorReactionBubbleControl;

        public bool teleport;

        /// <summary>
        /// Setting passBy true also clears _createAiBubble; setting it false leaves that flag
        /// unchanged.
        /// </summary>
        bool _passBy;
        /// <summary>
        /// Set when the visitor arrives before speaking is allowed; OnUpdate shows the bubble once
        /// speaking becomes allowed.
        /// </summary>
        bool _checkScaleIn;
        /// <summary>
        /// True from a successful transaction until the visitor leaves, which keeps visitor changes
        /// from sending it out before the fist pump.
        /// </summary>
        bool _forceIdle;

        public Visitor visitor {
            get { return _visitor; }
        }

        public bool passBy {
            get { return _passBy; }
            set { 
                _passBy = value; 
                if(_passBy)
                {
                    _createAiBubble = false;
                }
            }
        }

        void Awake()
        {
            _pooled = true;
            _hasXpControl = false;
        }

        protected override void OnStart()
        {
            if(passBy)
            {
                GoOutAndDestroy(goOutPos);
            }
            else
            {
                // Picks the current shop user's visitor whose Uid value equals this AI's name.
                VisitorGoInShop(Game.instance.currentShopUser.Visitors.FirstOrDefault<Visitor>(x => x.Uid.value == aiName));
            }
        }

        /// <summary>
        /// Binds a visitor only while none is bound, so later calls keep the first record but still
        /// refresh the bubble and pick a new destination.
        /// </summary>
        public void VisitorGoInShop(Visitor visitor)
        {
            if(_visitor == null)
            {
                _visitor = visitor;
                _visitor.onTransactionSucceed += OnTransactionSucceed;
                _visitor.callbackContext.onChanges += OnVisitorChanges;
                _uid = (string)_visitor.Uid;

                if(_bubble != null)
                {
                    // Removing the handler before adding it keeps repeated binds from stacking
                    // click handlers.
                    _bubble.OnClick -= OnInputMouseUpAsButton;
                    _bubble.OnClick += OnInputMouseUpAsButton;
                }
            }
            
            if(_bubble != null)
            {
                // The icon name is the requested uid followed by "_icon"; sellers get a yellow
                // bubble, everyone else white (255/255 gives 1 on each channel).
                _bubble.UpdateInnerImage(string.Format("{0}_icon", _visitor.RequestedUid), true);
                if(_visitor.Type == "seller")
                {
                    _bubble.bubbleImage.color = new Color(1.0f, 0.945f, 0.5f);                
                }
                else
                {
                    _bubble.bubbleImage.color = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f); 
                }
                
            }
            
            // Cleared so that OnEnable treats this trip as an arrival rather than a leave.
            _destroyWhenOnTarget = false;
            NavMeshNode navNode = floor.GetFreeNavNode(eFloorId.eShop, this);
            
            // OnArrivedAtTarget runs before teleport is cleared, so a teleported arrival pops its
            // bubble in. Arrival handling is skipped while visiting, and clearing the flag makes
            // later trips walk.
            if(teleport)
            {
                Teleport(navNode.isoPosition);
            
                if(!Game.instance.visiting)
                {
                    OnArrivedAtTarget();
                }
                PlayAnimation(IDLE_ANIM, true);
                teleport = false;
            }
            else
            {
                this.currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), navNode.isoPosition, this);
            }
        }
        
        /// <summary>
        /// If the object is re-enabled with a path still set, the walk is not resumed: a visitor
        /// marked to be destroyed on arrival is destroyed, and any other is placed idle on the
        /// path's last node, with arrival handling skipped for pass-by visitors.
        /// </summary>
        void OnEnable()
        {
            if(currentPath != null)
            {
                if(_destroyWhenOnTarget)
                {
                    Game.instance.DestroyObject(gameObject);
                }
                else
                {
                    Teleport(currentPath.Last.Value.isoPosition);
                    if(!passBy)
                    {
                        OnArrivedAtTarget();
                    }
                    SetFrontVisible();
                    PlayAnimation(IDLE_ANIM, true);
                }
            }
        }
        
        protected override void Destroying()
        {
            if(_visitorReactionBubbleControl != null)
            {
                Control.Destroy(_visitorReactionBubbleControl);
            }
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if(_visitor != null)
            {
                _visitor.callbackContext.onChanges -= OnVisitorChanges;
                _visitor.onTransactionSucceed -= OnTransactionSucceed;
            }

            if(_bubble != null)
            {
                _bubble.OnClick -= OnInputMouseUpAsButton;
            }
        }

        /// <summary>
        /// Dropping the path stops the visitor where it stands.
        /// </summary>
        void OnTransactionSucceed()
        {
            currentPath = null;
            _forceIdle = true;
            StartCoroutine (FistPumpCountDown());       
        }
        
        /// <summary>
        /// Waits 0.5 seconds, plays the fist pump once on the front skeleton and fades the reaction
        /// bubble in; when the fist pump finishes, the visitor is sent out.
        /// </summary>
        IEnumerator FistPumpCountDown()
        {
            yield return new WaitForSeconds(0.5f);
            PlayAnimationOnce(FISTPUMP_ANIM, eSkeletonType.eFront, OnFistPumpFinish);
            _visitorReactionBubbleControl.FadeIn(true);

        }

        /// <summary>
        /// Unhooks and forgets the visitor before walking out so that later record changes no
        /// longer reach this AI; with no visitor bound, it only clears _forceIdle.
        /// </summary>
        void VisitorGoOutAndDestroy()
        {
            if(_visitor != null)
            {
                _visitor.onTransactionSucceed -= OnTransactionSucceed;
                _visitor.callbackContext.onChanges -= OnVisitorChanges;
                _visitor = null;
                GoOutAndDestroy(goOutPos);
            }
            _forceIdle = false;
        }
        
        void OnFistPumpFinish()
        {
            VisitorGoOutAndDestroy();
        }
        
        /// <summary>
        /// A mismatch means no bound visitor, a null uid, or a uid that differs from the one stored
        /// at bind time. In that case the bubble hides and, unless a fist pump is pending, the
        /// visitor leaves and its reaction bubble fades out. A matching change only refreshes the
        /// request icon.
        /// </summary>
        void OnVisitorChanges(object sender, CallbackArgs e)
        {
            if(_visitor == null || _visitor.Uid.value == null || _visitor.Uid.value != _uid)
            {
                _canClick = false;
                if(_bubble == null || _bubble.gameObject == null)
                {
                    UnityEngine.Debug.Log ("Invalid bubble");
                }
                else
                {
                	_bubble.ScaleOut();
                }
                if(!_forceIdle)
                {
                    VisitorGoOutAndDestroy();
                    if(_visitorReactionBubbleControl != null)
                    {
                        _visitorReactionBubbleControl.FadeIn(false);
                    }
                }
            }
            else
            {
                if(_bubble != null)
                {
                	_bubble.UpdateInnerImage(string.Format("{0}_icon", _visitor.RequestedUid), true);
                }
            }
        }
        /// <summary>
        /// A click needs both this AI's arrival flag and BaseAI's CanClick.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            if(_canClick == false || !CanClick())
            {
                return;
            }

            ViewDialog view = Game.instance.views.ViewCreate<ViewDialog>();
            view.visitor = _visitor;
            view.ViewShow();
        }

        /// <summary>
        /// Bubble setup is skipped when there is no request or while visiting. If the user cannot
        /// speak to visitors yet, showing waits for OnUpdate and listeners are told; otherwise
        /// teleported arrivals use PopIn and walked arrivals use ScaleIn.
        /// </summary>
        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();
            _canClick = true;
            if(_visitor.RequestedUid != null && !Game.instance.visiting)
            {   
                if(!Game.instance.user.CanSpeakToVisitor())
                {
                    _checkScaleIn = true;
                    if(onAiArrivedInShop != null)
                    {
                        onAiArrivedInShop();
                    }
                }
                else if(teleport)
                {
                    _bubble.PopIn();
                }
                else
                {
                    _bubble.ScaleIn();
                }

                // The reaction bubble is parented with its local transform kept and tagged with
                // the visitor's uid.
                _visitorReactionBubbleControl = Control.Clone<VisitorReactionBubbleControl>(visitorReactionBubblePrefab, true);
                _visitorReactionBubbleControl.gameObject.transform.SetParent(transform, false);
                if(visitor != null)
                {
                    _visitorReactionBubbleControl.visitorUid = visitor.Uid;
                }
            }
        }
        
        protected override void OnUpdate()
        {
            // Polls every frame until speaking is allowed, then scales the bubble in once and
            // stops polling.
            if(_checkScaleIn && visitor != null)
            {
                if(Game.instance.user.CanSpeakToVisitor())
                {
                    _bubble.ScaleIn();
                    _checkScaleIn = false;
                }
            }
            base.OnUpdate();
        }

        /// <summary>
        /// Children of both skeletons show only at an alpha of exactly 1, so any fade hides them.
        /// </summary>
        protected override void OnColorChange(Color c)
        {
            foreach (Transform child in _frontAnimation.transform)
            {
                child.gameObject.SetActive(c.a == 1.0f);
            }
            foreach (Transform child in _backAnimation.transform)
            {
                child.gameObject.SetActive(c.a == 1.0f);
            }
            if(_visitorReactionBubbleControl != null)
            {
                _visitorReactionBubbleControl.SetColor(c);
            }
        }
    }
}
