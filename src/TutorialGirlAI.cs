/*
 * Controls the tutorial guide character. She walks between free shop nodes, idles 5 to 20 seconds
 * at each one, and shows a question-mark bubble whenever she stands still. The tutorial view
 * drives her through three events: show the bubble, hide it, and leave when there is no tutorial.
 * Clicking her replays help for the current tutorial. OnDestroy removes the subscriptions made in
 * OnStart.
 */
using UnityEngine;

namespace Bellanor
{
    public class TutorialGirlAI : BaseAI
    {
        private const float MIN_TIME_IDLE_IN_SHOP = 5.0f;
        private const float MAX_TIME_IDLE_IN_SHOP = 20.0f;

        float _nextMove;

        /// <summary>
        /// While true, the next bubble show uses PopIn and clears the flag; otherwise ScaleIn is
        /// used.
        /// </summary>
        bool firstSpawn;

        void Awake()
        {
            _hasXpControl = false;
            _resetAnim = false;
        }

        protected override void OnStart()
        {
            PlayAnimation(IDLE_ANIM, true);

            // Treats the spawn point as an arrival, which shows the bubble and starts the idle
            // timer.
            OnArrivedAtTarget();
            _bubble.OnClick += OnInputMouseUpAsButton;

            // If the layout has no tutorial view, no tutorial events are hooked.
            ViewTutorial view = Game.instance.views.GetLayoutView<ViewTutorial>();
            if(view != null)
            {
                view.noTutorialEvent += Despawn;
                view.ScaleOutTutorialBubbleEvent += ScaleOutBubble;
                view.PopTutorialBubbleEvent += PopBubble;
            }

            firstSpawn = true;
        }

        void PopBubble(object sender, System.EventArgs e)
        {       
            PopTutorialBubble();
        }

        void ScaleOutBubble(object sender, System.EventArgs e)
        {
            if(_bubble != null)
            {
                _bubble.ScaleOut();
            }
        }

        void Despawn(object sender, System.EventArgs e)
        {
            GoOutAndDestroy();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_bubble != null)
            {
                _bubble.OnClick -= OnInputMouseUpAsButton;
            }

            ViewTutorial view = Game.instance.views.GetLayoutView<ViewTutorial>();
            if(view != null)
            {
                view.noTutorialEvent -= Despawn;
                view.ScaleOutTutorialBubbleEvent -= ScaleOutBubble;
                view.PopTutorialBubbleEvent -= PopBubble;
            }
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            _nextMove -= Time.deltaTime;
            // A new shop node is chosen only after the idle timer has run out and no path is
            // active.
            if (currentPath == null && _nextMove < 0.0f)
            {
                NavMeshNode navNode = floor.GetFreeNavNode(eFloorId.eShop, this);
                Vector2i currentPos = new Vector2i(_isoX, _isoY);
                currentPath = floor.FindPath(currentPos, navNode.isoPosition, this);
            }
        }

        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();

            PopTutorialBubble();

            _nextMove = Random.Range(MIN_TIME_IDLE_IN_SHOP, MAX_TIME_IDLE_IN_SHOP);
        }
        /// <summary>
        /// Does nothing unless the tutorial view exists and has a current tutorial; otherwise
        /// replays that tutorial's help with the menu-open sound.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            ViewTutorial view = Game.instance.views.GetLayoutView<ViewTutorial>();
            if(view != null && view.currentTutorial != null)
            {
                view.currentTutorial.PlayHelp();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);    
            }
        }

        /// <summary>
        /// No bubble is shown while she is marked to be destroyed on arrival or is still walking;
        /// the next arrival calls this again.
        /// </summary>
        void PopTutorialBubble()
        {
            if(_destroyWhenOnTarget)
            {
                return;
            }

            if(currentPath != null)
            {
                return;
            }
	      
            _bubble.UpdateInnerImage("icon_question", false);
            _bubble.UpdateInnerImageScale(new Vector3(2.0f , 2.0f, 1f));

            if(firstSpawn)
            {
                firstSpawn = false;
                _bubble.PopIn();
            }
            else
            {
                _bubble.ScaleIn();
            }
        
        }
    }
}
