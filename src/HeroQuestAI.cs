/*
 * A visiting hero shown as a walking character with a quest icon bubble. Clicking it or its bubble
 * opens the hero's tavern view. When the hero's quest state shows it is on a quest, the character
 * walks out and removes itself. Clicks are accepted only after it has arrived and isn't questing.
 */
using UnityEngine;

namespace Bellanor
{
    public class HeroQuestAI : BaseAI
    {
        public Customer hero
        {
            get;
            set;
        }

        /// <summary>
        /// Bubble clicks go to the same handler as clicks on the character. Calling
        /// OnArrivedAtTarget here lets a hero spawned in place show its bubble without walking.
        /// </summary>
        protected override void OnStart()
        {
            hero.QuestAt.onChange += OnQuestAtChangeHero;
            _bubble.UpdateInnerImage("icon_quest");
            _bubble.UpdateInnerImageScale(new Vector3(2, 2, 1));

            _bubble.OnClick += OnInputMouseUpAsButton;

            OnArrivedAtTarget();

            PlayAnimation(IDLE_ANIM);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_bubble != null)
            {
                _bubble.OnClick -= OnInputMouseUpAsButton;
            }

            if (hero != null)
            {
                hero.QuestAt.onChange -= OnQuestAtChangeHero;
            }
        }

        protected override void OnInputMouseUpAsButton()
        {
            if (!_canClick)
            {
                return;
            }

            ViewTavernPatron view = Game.instance.views.ViewCreate<ViewTavernPatron>();
            view.hero = hero;
            view.ViewShow();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
        }

        /// <summary>
        /// Joining a quest sends the hero out and blocks further clicks while it leaves.
        /// </summary>
        private void OnQuestAtChangeHero(object sender, CallbackArg e)
        {
            if (hero.InQuest)
            {
                GoOutAndDestroy();
                _canClick = false;
            }
        }

        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();

            // A pending exit takes priority over showing the bubble.
            if (_goOutAfterArrived)
            {
                GoOutAndDestroy();
                return;
            }

            if (hero.InQuest || backFromQuest)
            {
                return;
            }

            _canClick = true;

            // A hero restored through Load pops its bubble; a fresh arrival scales it in.
            if (_loaded)
            {
                _bubble.PopIn();
            }
            else
            {
                _bubble.ScaleIn();
            }
        }

        public eFloorId targetId;

        public bool backFromQuest;

        private bool _canClick;

        private bool _goOutAfterArrived;

        /// <summary>
        /// Only the hero's own state decides clickability; the base tutorial check doesn't apply.
        /// </summary>
        public override bool CanClick()
        {
            return _canClick;
        }
    }
}
