/*
 * Shows either the local user's profile or another city member's profile in one detail panel, and
 * switches layout, buttons and data source by mode. Assigning cMember sets the mode, so it has to
 * be set before Start runs. In member mode, Start builds a level-sorted list of the city's members
 * and finds the shown member in it, so next/prev can cycle through them. UpdateUI fills the name,
 * level and XP bar from the source the mode selects, and tab toggles and member navigation call it
 * again. Update refreshes the roulette countdown every frame in user mode.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
	public class DetailShopkeeperControl : Control 
	{
		public enum Mode
		{
			User,
			CityMember
		}

		/// <summary>
		/// Backing field for cMember, whose setter also decides the mode.
		/// </summary>
		private CityMember _cMember;

		public Mode mode { get; set; }
		public CityMember cMember
		{
			get { return _cMember; }
			// A null member means the panel shows the local user, and any member means member
			// mode. The mode is set before the field so the two never disagree.
			set
			{
				if (value != null)
				{
					mode = Mode.CityMember;
				}
				else 
				{
					mode = Mode.User;
				}
				_cMember = value;
			}
		}
		public ViewDetail view { get; set; }

		public TMPro.TextMeshProUGUI playerName;
		public TMPro.TextMeshProUGUI playerNameTag;

		public Slider levelSlider;
		public TMPro.TextMeshProUGUI progressText;
		public TMPro.TextMeshProUGUI userLevel;
		public TMPro.TextMeshProUGUI playerStatText;
		public Image mayorIcon;

		public Button exitButton;
		public ButtonController rouletteButton;
		public ButtonController promotionsButton;
		public PromotionsControl promotionsPrefab;

        public ButtonsToggleController toggles;
        public ButtonToggleController infoTabButton;
        public ButtonToggleController achievementsTabButton;
        public ButtonToggleController avatarTabButton;
        public ButtonToggleController mayorTabButton;

		public RectTransform userPanel;
		public RectTransform cityMemberPanel;
		public DetailShopkeeperCustomizationsControl skCustomizationsControl;
		public DetailShopkeeperCityMemberControl skCityMemberControl;

		public ButtonController nextCityMember;
		public ButtonController prevCityMember;
        
        public RectTransform infoTab;
        public RectTransform achievementTab;
        public RectTransform avatarTab;
        public RectTransform mayorTab;

        /// <summary>
        /// Filled only in member mode. An index of -1 means there is nothing to navigate, and Start
        /// hides the next/prev buttons in that case.
        /// </summary>
        CityMember[] _neighbours;
        int _currentIndex = -1;

        
		/// <summary>
		/// One command object is reused for every info request. OnServerCommand is subscribed per
		/// request and unsubscribed when the response arrives.
		/// </summary>
		private ServerCommand _command = new ServerCommand();

		protected override void Start()
		{
			base.Start();

			exitButton.onClick.AddListener(OnExit);
			nextCityMember.onClick.AddListener(OnNext);
			prevCityMember.onClick.AddListener(OnPrev);

			infoTabButton.onToggled += OnTabToggled;
			achievementsTabButton.onToggled += OnTabToggled;
			avatarTabButton.onToggled += OnTabToggled;
            mayorTabButton.onToggled += OnTabToggled;
            
            infoTabButton.text = Game.instance.text.GetText("shopkeeper_info");
            achievementsTabButton.text = Game.instance.text.GetText("shopkeeper_achievements");
            avatarTabButton.text = Game.instance.text.GetText("shopkeeper_avatar");
            mayorTabButton.text = Game.instance.text.GetText("shopkeeper_mayor");
            playerStatText.text = Game.instance.text.GetText("shopkeeper_player_stat");

			rouletteButton.onClick.AddListener(OnRoulette);
			promotionsButton.onClick.AddListener(OnPromotions);

            // Runs before UpdateUI so the tab panels are shown according to the tab picked here.
            ToggleTab();

			if (mode == Mode.CityMember)
			{
				// Sorting by level makes next/prev step through members in level order. If cMember
				// is not found, IndexOf returns -1 and both arrows stay hidden.
				_neighbours = Game.instance.user.City.members.ToArray<CityMember>();
				Utils.Quicksort(_neighbours, SortingUtils.SortByCityMemberLevel);
				_currentIndex = System.Array.IndexOf(_neighbours, cMember);
			}
			nextCityMember.gameObject.SetActive(!(_currentIndex == -1));
			prevCityMember.gameObject.SetActive(!(_currentIndex == -1));

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

			UpdateUI();
		}

        /// <summary>
        /// Opens the achievements tab as soon as one visible, unclaimed achievement exists.
        /// Otherwise it falls back to the info tab. For example, one hidden unclaimed achievement
        /// and one visible claimed one still leads to the info tab.
        /// </summary>
        void ToggleTab()
        {
            foreach (Achievement achievement in Game.instance.user.Achievements)
            {
                if(achievement.data.hidden == false && !achievement.claimed)
                {
                    achievementsTabButton.isToggled = true;
                    return;
                }
            }

            infoTabButton.isToggled = true;
        }

		protected override void OnDestroy()
		{
			base.OnDestroy();

			nextCityMember.onClick.RemoveListener(OnNext);
			prevCityMember.onClick.RemoveListener(OnPrev);
			exitButton.onClick.RemoveListener(OnExit);
			rouletteButton.onClick.RemoveListener(OnRoulette);
			promotionsButton.onClick.RemoveListener(OnPromotions);

			infoTabButton.onToggled -= OnTabToggled;
			achievementsTabButton.onToggled -= OnTabToggled;
			avatarTabButton.onToggled -= OnTabToggled;

			// Marks the view as destroyed before closing it, so the view can tell that this
			// control is already gone.
			if (view != null)
			{
				view.hasBeenDestroyed = true;
				view.ViewClose();
			}
		}

		/// <summary>
		/// Picks the name, tag, level and XP from the city member or the local user, then shows
		/// them. The XP bar's range comes from the XP required by the next fame level.
		/// </summary>
		void UpdateUI()
		{
			long level = 0;
            long xp = 0;
            var name = string.Empty; 
			var playerNameTag = string.Empty;

			string mayorid = Game.instance.user.City.mayorId;
			// Roulette and promotions are offered only when the panel shows the local user.
			rouletteButton.gameObject.SetActive(mode == Mode.User && Game.instance.user.CanRoulette());
			promotionsButton.gameObject.SetActive(mode == Mode.User && Game.instance.user.CanSeeNews);

			if (mode == Mode.CityMember)
            {
                userPanel.gameObject.SetActive(false);
                cityMemberPanel.gameObject.SetActive(true);
				mayorIcon.gameObject.SetActive(mayorid == cMember.id);

				name = cMember.name;
				playerNameTag = cMember.playername;
                level = cMember.currentLevel;
                xp = cMember.currentXp;

				// Viewing someone else requests their info from the server. Next/prev stay
				// disabled until the response re-enables them, so one request is in flight per
				// navigation step.
				if (Game.instance.user.Id != cMember.id)
				{
					nextCityMember.interactable = false;
					prevCityMember.interactable = false;

					_command.onServerResponseEvent += OnServerCommand;
					_command.Send("command", "GetUserInfo", "playername", cMember.playername);
				}

				skCityMemberControl.data = cMember;
				skCustomizationsControl.UpdateUI();
			}
            else
			{
                userPanel.gameObject.SetActive(true);
                cityMemberPanel.gameObject.SetActive(false);

				infoTab.gameObject.SetActive(infoTabButton.isToggled);
				achievementTab.gameObject.SetActive(achievementsTabButton.isToggled);
				avatarTab.gameObject.SetActive(avatarTabButton.isToggled);
				mayorTab.gameObject.SetActive(mayorTabButton.isToggled);

				mayorTabButton.interactable = (mayorid == Game.instance.user.Id) && Game.instance.user.CanGoInCity();
				mayorIcon.gameObject.SetActive(mayorid == Game.instance.user.Id);

				name = Game.instance.user.Name;
				playerNameTag = Game.instance.user.PlayerName;
				level = Game.instance.user.Level;
				xp = Game.instance.user.Xp;
			}
                
            this.playerName.text = name;
            this.playerNameTag.text = playerNameTag;

            // At the maximum fame level the bar is forced full (1 of 1) and shows the max-level
            // text instead of numbers.
            if (level == Game.instance.data.Constants.maximumFameLevel)
            {
                levelSlider.minValue = 0;
                levelSlider.maxValue = 1;
                levelSlider.value = 1;
                progressText.text = Game.instance.text.GetText("max_level");
            }
			else {
                
				// The bar runs up to the next level's XP requirement. For example, at level 4 with
				// 350 XP, where level 5 needs 1000, the bar is 350 of 1000 and the text reads both
				// numbers, with the total coloured.
				var fame = Game.instance.data.GetFameLevel(level + 1);

                levelSlider.minValue = 0;
                levelSlider.maxValue = fame.xp;
                levelSlider.value = xp;

                progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(levelSlider.value), Utils.FormatNumber(levelSlider.maxValue));
            }

            userLevel.text = Utils.FormatNumber(level);
		}


		/// <summary>
		/// Closes this panel first, then enters the roulette state only if the game machine is not
		/// already in it.
		/// </summary>
		void OnRoulette()
		{
			OnExit();
			if (Game.instance.gameMachine.InIn<StateRoulette>() == false)
			{
				Game.instance.gameMachine.TransitionTo<StateRoulette>();
			}
		}

		void OnPromotions()
		{
			// Falls back to an empty queue when no chat exists, so the promotions window still
			// opens.
			var queue = Game.instance.chat != null ? Game.instance.chat.GetBroadcasts(Chat.Target.Notification) :
												   new System.Collections.Generic.Queue<Chat.Broadcast>();
			
			var pc = WindowManager.instance.PopupsControls;
			var control = Control.Clone(pc.promotionsPrefab);
			control.loginNotificationControl.isReverse = false;
			control.loginNotificationControl.data = queue;
			WindowManager.instance.SetFullScreenWindow(control);
		}

		void OnTabToggled()
		{
			UpdateUI();
		}

		void OnExit()
		{
			if (view != null)
			{
				view.ViewClose();
			}
		}
	
		/// <summary>
		/// Wraps around the end of the list. With 3 members, index 2 goes back to 0. Reassigning
		/// cMember keeps member mode because the array holds members.
		/// </summary>
		void OnNext()
		{
			_currentIndex ++;
			if (_currentIndex >= _neighbours.Length)
			{
				_currentIndex = 0;
			}
			cMember = _neighbours[_currentIndex];

			UpdateUI();
		}
		

		/// <summary>
		/// Wraps below zero to the last member. With 3 members, index 0 goes to 2.
		/// </summary>
		void OnPrev()
		{
			_currentIndex --;
			if (_currentIndex < 0)
			{
				_currentIndex = _neighbours.Length-1;
			}
			cMember = _neighbours[_currentIndex];

			UpdateUI();
		}

		void OnServerCommand()
		{
			// Unsubscribes first so each subscription handles exactly one response. The null
			// checks cover buttons that may already be destroyed when the response arrives.
			_command.onServerResponseEvent -= OnServerCommand;
			if (mode == Mode.CityMember && nextCityMember != null && prevCityMember != null)
			{
				nextCityMember.interactable = true;
				prevCityMember.interactable = true;
			}
		}

		private void Update()
		{
			if (mode == Mode.User)
			{
				// Shows the time left until the next roulette while it is in the future. Once it
				// passes, the button shows the free text.
				TimeSpan delta = (Game.instance.user.Roulette.LocalNextAt - DateTime.Now);
				if (delta.TotalMilliseconds > 0)
				{
					rouletteButton.text = Utils.FormatTimeSpan(delta);
				}
				else
				{
					rouletteButton.text = Game.instance.text.GetText("free");
				}
			}
		}
	}
}
