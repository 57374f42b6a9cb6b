/*
 * Shows a "level up" bubble over a worker; clicking it opens the worker's detail view. The
 * _visible flag tracks whether the bubble should be shown, separately from whether its object is
 * active.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class WorkerLevelUpControl : Control
    {
        public TextMeshProUGUI contextText;
		public Button contextButton;
        public Image shieldImage;
		public Image bubbleImage;

		/// <summary>
		/// Set by FadeIn and PopIn and cleared by FadeOut. Start and OnEnable read it to decide
		/// whether to hide the bubble or restore it.
		/// </summary>
		bool _visible = false;

		public Worker worker { get; set; }

		Animator _animation;
        private Animator anim 
        {
            get
            {
                if (_animation == null)
                {
                    _animation = GetComponent<Animator>();
                }
                return _animation;
            }
        }

		protected override void Start()
		{
			base.Start();

			contextText.text = Game.instance.text.GetText("level_up");
			contextButton.onClick.AddListener(OnLevelUpClick);

			// The bubble hides itself at Start unless it was already shown earlier.
			if (!_visible)
			{

				gameObject.SetActive(false);
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			// Re-enabling a visible bubble plays the idle animation instead of scaling in again.
			if(_visible)
				PopInInternal();

		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			contextButton.onClick.RemoveListener(OnLevelUpClick);
		}

		void OnLevelUpClick()
		{	
			ViewDetail view = Game.instance.views.ViewCreate< ViewDetail >();
			view.worker = worker;
			view.ViewShow();
		}

		public void FadeIn()
		{
			// FadeIn and PopIn do nothing unless the user can speak to a visitor.
			if (!Game.instance.user.CanSpeakToVisitor())
			{
				return;
			}

			if (_visible)
				return;

			gameObject.SetActive(true);
			_visible = true;
			anim.SetTrigger("scaleIn");

			if (Game.instance.views.IsIdle())
            {
            	// The sound plays only while the views are idle.
            	Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
            }

		}

		void PopInInternal()
		{
			gameObject.SetActive(true);
			_visible = true;
			anim.SetTrigger("idle");
		}

		public void PopIn()
		{
			if (!Game.instance.user.CanSpeakToVisitor())
			{
				return;
			}

			if(_visible)
				return;

			PopInInternal();
		}

        public void FadeOut()
        {

			if (!_visible)
				return;

			// FadeOut only triggers the scale-out animation and leaves the game object active.
			_visible = false;

            if (anim!=null)
                anim.SetTrigger("scaleOut");
        }

		public void SetColor(Color c)
		{
            // The text is hidden unless the color's alpha is above 0.9.
            contextText.gameObject.SetActive(c.a>0.9f);
			shieldImage.color=c;
			bubbleImage.color=c;
		}


    }
}
