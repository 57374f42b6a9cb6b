/*
 * Drives the roulette screen. The buttons start a spin, step through the reward display or leave
 * the screen. A state machine ticked by the game scheduler carries each spin through StartSpin,
 * Spin, ShowReward, WaitForClick, RewardFx and RefreshItems. StartSpin asks the server for a
 * result, and the prize's 1-based slot goes into _rewardIndex, which every later state reads. The
 * HUD's gems, gold and inventory stay locked from the start of a spin until RewardFx or exit, and
 * when the machine stops the labels and streak row are rebuilt from the user's roulette data.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
	public class RouletteControl : Control
	{
		public Camera worldCamera { get; set; }
		public Canvas canvas { get; set; }

		public ButtonController rollButton;
		public RectTransform rollButtonFreeContent;
		public RectTransform rollButtonGemsContent;
		public TMPro.TextMeshProUGUI rollButtonGems;
		public Material purpleButtonTextMat;
		public TMPro.TextMeshProUGUI streakTitle;
		public TMPro.TextMeshProUGUI streakText;
		public RouletteStreakItemControl[] streakItems;
		public TMPro.TextMeshProUGUI freeSpinsTitle;
		public TMPro.TextMeshProUGUI freeSpinsText;
		public TMPro.TextMeshProUGUI nextSpinTitle;
		public TMPro.TextMeshProUGUI nextSpinText;
		public TMPro.TextMeshProUGUI rewardWon;
		public Image rewardArrow;
		public RouletteObjControl rouletteObjControl { get; set; }
		public ButtonController exitButton;
		public Button skipButton;

		public ConfirmGemsPurchaseControl confirmControl;

		/// <summary>
		/// Holds the 1-based slot of the won item in rouletteObjControl.items, where 0 means no
		/// slot matched the server reward; states index items with _rewardIndex - 1.
		/// </summary>
		private int _rewardIndex;
		/// <summary>
		/// Holds the spin state machine, which is advanced only through UpdateFsm; its onStop event
		/// triggers a full UI rebuild.
		/// </summary>
		private Machine _roulette;
		private Roulette roulette
		{
			get
			{
				return Game.instance.user.Roulette;
			}
		}

		protected override void Start()
		{
			base.Start();
			rollButton.onClick.AddListener(OnRoll);
			exitButton.onClick.AddListener(OnExit);
			skipButton.onClick.AddListener(OnSkip);

			// Outside a spin, every change to the user's roulette data reloads the wheel items
			// through OnRouletteChange.
			roulette.onChange += OnRouletteChange;

			UpdateUI();

			_roulette = new Machine("roulette");
			_roulette.onStop += OnRouletteStop;

			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
			Game.instance.playerHud.forceShowInventory = true;
			// shortMenu is a counter, and OnDestroy decrements it to pair with this increment.
			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			rollButton.onClick.RemoveListener(OnRoll);
			exitButton.onClick.RemoveListener(OnExit);
			skipButton.onClick.RemoveListener(OnSkip);

			roulette.onChange -= OnRouletteChange;
			_roulette.onStop -= OnRouletteStop;

			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

			// The locks are released here as well, because a spin sets them and the control can be
			// destroyed before RewardFx clears them.
			Game.instance.playerHud.isGemsLocked = false;
			Game.instance.playerHud.isGoldLocked = false;
			Game.instance.playerHud.inventoryHudControl.isLocked = false;
			Game.instance.playerHud.forceShowInventory = false;
			Game.instance.playerHud.shortMenu--;
		}

		void OnRouletteStop(object sender, Machine.EventArgs e)
		{
			UpdateUI();
		}

		void UpdateFsm()
		{
			if (_roulette.started)
			{
				_roulette.Update();
			}
		}

		/// <summary>
		/// A running spin refreshes the items itself through RefreshItems, so changes that arrive
		/// meanwhile are ignored here; otherwise the items are reloaded with the staggered reveal.
		/// </summary>
		void OnRouletteChange()
		{
			if (_roulette.started)
			{
				return;
			}

			_roulette.TransitionTo(new RefreshItems(this, false));
			UpdateUI();
		}

		/// <summary>
		/// Rewrites the titles, spin count, streak and gem price, and re-enables exit, which
		/// StartSpin disabled.
		/// </summary>
		void UpdateUI()
		{
			exitButton.interactable = true;

			rollButton.text = Game.instance.text.GetText("roulette_spin");
			freeSpinsTitle.text = Game.instance.text.GetText("roulette_spins_left_title");
			freeSpinsText.text = string.Format("x{0}", Utils.FormatNumber(roulette.TotalSpins, ','));
			
			streakTitle.text = Game.instance.text.GetText("roulette_streak");
			streakText.text = Utils.FormatNumber(roulette.Streak, ',');

			nextSpinTitle.text = Game.instance.text.GetText("roulette_next_spin_title");

			rollButtonGems.text = Utils.FormatNumber(roulette.LevelData.priceSpin, ',');

			// Fills the five streak slots around roulette.streaksAt, the next step to reach, which
			// slot 2 shows with the arrow.
			int cpt = 0;
			// For example, streaksAt 1 gives min -1: slot 0 gets null, slots 1 to 4 get streaks 0
			// to 3 where they exist, and streaks[1] sits under the arrow. streakItems needs at
			// least five entries.
			int min = roulette.streaksAt - 2;
			streakItems[2].useArrow = true;
			for (int i = min; i < min + 5; i++)
			{
				if (i < Game.instance.data.rouletteStreaks.Count && i >= 0)
				{
					streakItems[cpt].streak = Game.instance.data.rouletteStreaks[i];
				}
				else
				{
					streakItems[cpt].streak = null;
				}

				cpt++;
			}
		}

		/// <summary>
		/// Each frame outside a spin, switches the roll button between its free content and its gem
		/// price; with no free spins left it also counts down to LocalNextAt.
		/// </summary>
		void Update()
		{
			if (_roulette.started)
			{
				return;
			}

			if (roulette.TotalSpins == 0)
			{
				rollButtonGemsContent.gameObject.SetActive(true);
				rollButtonFreeContent.gameObject.SetActive(false);

				TimeSpan time = (DateTime)roulette.LocalNextAt - DateTime.Now;
				// A time already passed is replaced by a near-zero span, so the countdown never
				// shows a negative value.
				if (time.TotalMilliseconds < 0)
				{
					time = DateTime.Now - DateTime.Now;
				}

				nextSpinText.text = Utils.FormatTimeSpan(time);
			}
			else
			{
				rollButtonGemsContent.gameObject.SetActive(false);
				rollButtonFreeContent.gameObject.SetActive(true);
				nextSpinText.text = Game.instance.text.GetText("roulette_next_spin_available");
			}

		}

		/// <summary>
		/// A free spin starts at once; a gem spin needs enough gems and a confirmation, and only a
		/// Confirm result starts it.
		/// </summary>
		void OnRoll()
		{
			if (roulette.TotalSpins > 0)
			{
				_roulette.TransitionTo(new StartSpin(this, false));
			}
			else
			{
				if (Game.instance.user.Gems >= roulette.LevelData.priceSpin)
				{
					confirmControl.gameObject.SetActive(true);
					confirmControl.Init((result) =>
					                    {
						if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
						{
							Analytics.LogEvent(string.Format("Gems:Purchase:Roulette:{0}", roulette.LevelData.priceSpin));

							// The price text keeps the disabled material during the spin, and
							// RefreshItems.TransitionOut puts purpleButtonTextMat back.
							rollButtonGems.fontSharedMaterial = rollButton.textDisabled;

							_roulette.TransitionTo(new StartSpin(this, true));
						}
					});
				}
				else
				{
					PopupUtils.MissingGemsShow(false);
				}
			}
		}

		/// <summary>
		/// Each press advances one step: WaitForClick goes to RewardFx and RewardFx to
		/// RefreshItems; during RefreshItems it sets skip, so the reveal ends at once with every
		/// item in Skip mode.
		/// </summary>
		void OnSkip()
		{
			if (_roulette.started)
			{
				if (_roulette.InIn<WaitForClick>())
				{
					_roulette.TransitionTo(new RewardFx(this));
				}
				else if (_roulette.InIn<RewardFx>())
				{					
					_roulette.TransitionTo(new RefreshItems(this, false));
				}
				else if (_roulette.InIn<RefreshItems>())
				{
					var refreshItemsState = _roulette.GetState<RefreshItems>();
					if (refreshItemsState != null)
					{
						refreshItemsState.skip = true;
					}
				}
			}
		}

		void OnExit()
		{
			Game.instance.playerHud.isGemsLocked = false;
			Game.instance.playerHud.isGoldLocked = false;
			Game.instance.playerHud.inventoryHudControl.isLocked = false;

			// Returns to the state that matches the layout shown before the roulette, falling back
			// to the workshop for any other layout.
			var prev = Game.instance.views.previousLayout;
			if (prev is LayoutWorkshop)
			{
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
			else if (prev is LayoutCity)
			{
				Game.instance.gameMachine.TransitionTo<StateCity>();
			}
			else if (prev is LayoutTavern)
			{
				Game.instance.gameMachine.TransitionTo<StateTavern>();
			}
			else
			{
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
		}

		/// <summary>
		/// Plays one tick per 30° slot the wheel passes. A tick fires when the angle enters the
		/// window within 2° of a multiple of 30, and the flag blocks repeats until the angle leaves
		/// it. For example, Current 59 (diff 29) ticks, 61 (diff 1) stays silent and 65 (diff 5)
		/// re-arms.
		/// </summary>
		static void PlayRouletteSound(WheelTweener tweener, ref bool hasPlayedTickSound)
		{
			var diff = tweener.Current % 30;
			if (diff > 28 || diff < 2)
			{
				if (!hasPlayedTickSound)
				{
					hasPlayedTickSound = true;
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_RouletteTick);
				}
			}
			else
			{
				hasPlayedTickSound = false;
			}
		}

		/// <summary>
		/// Sends the spin request, keeps the wheel turning while the reply is pending, then hands
		/// over to Spin.
		/// </summary>
		class StartSpin : State
		{
			private bool _canExit;
			private bool _useGems;
			private WheelTweener _tweener;
			private bool _hasTickSoundPlayed;
			private RouletteControl _roulette;

			public StartSpin(RouletteControl roulette, bool useGems)
			{
				_roulette = roulette;
				_useGems = useGems;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				_roulette.rollButton.interactable = false;
				_roulette.exitButton.interactable = false;
				Game.instance.playerHud.isGemsLocked = true;
				Game.instance.playerHud.isGoldLocked = true;
				Game.instance.playerHud.inventoryHudControl.isLocked = true;

				// The reply arrives in OnSpinRouletteEvent, which sets _canExit; Update polls that
				// flag.
				Game.instance.ServerSend(new object[]{"command", "SpinRoulette", "useGems", _useGems});
				Game.instance.serverEventDispatcher.AddListener<SpinRouletteEvent>(OnSpinRouletteEvent, NetworkEventDispatcher.Priority.Normal);

				var initialY = _roulette.rouletteObjControl.rouletteTopPart.transform.localEulerAngles.y;
				// The tweener starts from the wheel's current Y angle, so the spin continues from
				// wherever the last one stopped.
				_tweener = new WheelTweener(_roulette.rouletteObjControl.rouletteTopPart.transform, initialY);
			}

			protected override Result Update()
			{
				if (_canExit)
				{
					// Stopped before Spin builds its own tweener on the same transform, which
					// reads the angle reached here.
					_tweener.Stop();
					return Result.TransitionTo(new Spin(_roulette));
				}
				
				if (!_tweener.IsTweening)
				{
					// Each finished lap queues another linear one-second lap of 360° from the
					// current angle.
					_tweener.TweenTo(_tweener.Current + 360, 1f, TweenerEasing.Linear, null, 0);
				}

				PlayRouletteSound(_tweener, ref _hasTickSoundPlayed);
				return Result.Continue;
			}

			void OnSpinRouletteEvent(object sender, NetworkEventDispatcher.EventArgs e)
			{
				var evt = e.evt as SpinRouletteEvent;

				if (!_useGems)
				{
					// A free spin lowers the displayed count at once by parsing the text after its
					// leading "x"; UpdateUI rewrites it from data later.
					_roulette.freeSpinsText.text = string.Format("x{0}", Convert.ToInt32(_roulette.freeSpinsText.text.Substring(1)) - 1);
				}

				// Matches the server reward against the slots by uid, lower-cased type name,
				// quantity and quality. FindIndex gives -1 when nothing matches, so +1 turns that
				// into 0 and a match into its 1-based slot.
				_roulette._rewardIndex = _roulette.rouletteObjControl.items.FindIndex(x => x.reward.uid == evt.uid &&
					x.reward.type.ToString().ToLower() == evt.type &&
					x.reward.quantity == evt.quantity &&
					x.reward.quality == evt.quality) + 1;

				if (_roulette._rewardIndex == 0)
				{
					// With no match, slot 0 takes the server's reward so the wheel can still land
					// on it. rewardChanged is cleared because the reward setter raises it on this
					// replacement, and mode None would otherwise play the RewardChanged effect.
					RouletteItemData rewardData = new RouletteItemData();
					rewardData.uid = evt.uid;
					rewardData.type = (RouletteLevelData.Item.Type)Enum.Parse(typeof(RouletteLevelData.Item.Type), Utils.FormatTitle(evt.type));
					rewardData.quantity = evt.quantity;
					rewardData.quality = evt.quality;

					var item = _roulette.rouletteObjControl.items[0];
					item.reward = rewardData;
					item.rewardChanged = false;
					item.mode = RouletteItemControl.Mode.None;

					_roulette._rewardIndex = 1;
				}

				_canExit = true;
			}
		}

		class Spin : State
		{
			private RouletteControl _roulette;
			private WheelTweener _tweener;
			private bool _hasTickSoundPlayed;
			
			public Spin(RouletteControl roulette)
			{
				_roulette = roulette;

				// Converting to radians and back leaves angleDegree at 30, one slot's width.
				float angle = 30f * (float)Math.PI / 180;
				float angleDegree = angle * 180 / (float)Math.PI;
				float initialY = _roulette.rouletteObjControl.rouletteTopPart.transform.localEulerAngles.y;

				_tweener = new WheelTweener(_roulette.rouletteObjControl.rouletteTopPart.transform, initialY);

				// Random.Range with int arguments excludes its maximum, so nbRound is always 3.
				float nbRound = UnityEngine.Random.Range(3, 4);
				float endValue = initialY + (nbRound * 360);
				// initialY cancels out, so after three turns the wheel rests at _rewardIndex * 30
				// + 180 minus an offset of 65 to 84 degrees. Example: initialY 10, _rewardIndex 4
				// and offset 70 give 10 + 1080 + 290 - 70 = 1310, which is 230° after three turns.
				endValue += ((_roulette._rewardIndex * angleDegree) - initialY + 180f) - UnityEngine.Random.Range(65, 85);
				// The 8-second cubic ease-out makes the ticks from PlayRouletteSound come slower
				// as the wheel stops.
				_tweener.TweenTo(endValue, 8, TweenerEasing.CubicEaseOut, null, 0);
			}

			protected override Result Update()
			{
				if (_tweener.IsTweening)
				{
					PlayRouletteSound(_tweener, ref _hasTickSoundPlayed);
					return Result.Continue;
				}
				
				return Result.TransitionTo(new ShowReward(_roulette));
			}
			
			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
			}
		}

		class ShowReward : State
		{
			private RouletteControl _roulette;
			private RouletteItemControl _itemWon;
			private bool _hasStateChanged;
			private int _noneStateId = Animator.StringToHash("Base Layer.None");
			
			public ShowReward(RouletteControl roulette)
			{
				_roulette = roulette;
			}

			/// <summary>
			/// Marks the won slot Won and every other slot Lost, hides the arrow and writes the
			/// reward line. For item, Si and key rewards the name comes from the game's item data.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				var items = _roulette.rouletteObjControl.items;
				for (int i = 0; i < items.Count; i++)
				{
					items[i].mode = (i + 1 == _roulette._rewardIndex ? RouletteItemControl.Mode.Won : RouletteItemControl.Mode.Lost);
				}
				_itemWon = items[_roulette._rewardIndex - 1];
				var rewardData = _itemWon.reward;
				
				_roulette.rewardArrow.gameObject.SetActive(false);
				switch (rewardData.type)
				{
					case RouletteLevelData.Item.Type.Item:
					case RouletteLevelData.Item.Type.Si:
					case RouletteLevelData.Item.Type.Key:
						var item = Game.instance.data.Items[rewardData.uid];
						_roulette.rewardWon.text = string.Format(Game.instance.text.GetText("roulette_won_reward"), Utils.abreviateNumber(rewardData.quantity, 1), Utils.FormatTitle(item.name));
						break;
					case RouletteLevelData.Item.Type.Spin:
						_roulette.rewardWon.text = string.Format(Game.instance.text.GetText("roulette_won_reward"), Utils.abreviateNumber(rewardData.quantity, 1), Game.instance.text.GetText("roulette_spins"));
						break;
					case RouletteLevelData.Item.Type.Gems:
						_roulette.rewardWon.text = string.Format(Game.instance.text.GetText("roulette_won_reward"), Utils.abreviateNumber(rewardData.quantity, 1), Game.instance.text.GetText("roulette_gems"));
						break;
					case RouletteLevelData.Item.Type.Gold:
						_roulette.rewardWon.text = string.Format(Game.instance.text.GetText("roulette_won_reward"), Utils.abreviateNumber(rewardData.quantity, 1), Game.instance.text.GetText("roulette_gold"));
						break;
				}

				Game.instance.soundManager.PlaySound(eSoundId.eSFX_Celebration2);
			}
			
			/// <summary>
			/// Waits until layer 0 of the won item's animator is in "Base Layer.None". The first
			/// update that finds it there only sets _hasStateChanged, so the state leaves on the
			/// second such update.
			/// </summary>
			protected override Result Update()
			{
				if (_itemWon.animator.GetCurrentAnimatorStateInfo(0).nameHash != _noneStateId)
				{
					return Result.Continue;
				}
				
				if (!_hasStateChanged)
				{
					_hasStateChanged = true;
					return Result.Continue;
				}
				
				return Result.TransitionTo(new WaitForClick(_roulette));
			}
		}

		/// <summary>
		/// Holds until OnSkip moves it on; entering it re-enables exit and shows the skip button.
		/// </summary>
		class WaitForClick : State
		{
			private RouletteControl _roulette;
			
			public WaitForClick(RouletteControl roulette)
			{
				_roulette = roulette;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				_roulette.exitButton.interactable = true;
				_roulette.skipButton.gameObject.SetActive(true);
			}

			protected override Result Update()
			{
				return Result.Continue;
			}
		}

		class RewardFx : State
		{
			private RouletteControl _roulette;
			
			public RewardFx(RouletteControl roulette)
			{
				_roulette = roulette;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// The HUD locks set by StartSpin are released here, once the reward effects start.
				Game.instance.playerHud.isGemsLocked = false;
				Game.instance.playerHud.isGoldLocked = false;
				Game.instance.playerHud.inventoryHudControl.isLocked = false;

				var item = _roulette.rouletteObjControl.items[_roulette._rewardIndex - 1];
				var rewardData = item.reward;
				// The slot's quantity and icons are cleared before the effect starts from the
				// slot's position.
				item.rewardQuantity.text = string.Empty;
				item.rewardItemImage.gameObject.SetActive(false);
				item.rewardOtherImage.gameObject.SetActive(false);

				switch (rewardData.type)
				{
					case RouletteLevelData.Item.Type.Item:
					case RouletteLevelData.Item.Type.Si:
					case RouletteLevelData.Item.Type.Key:
						Game.instance.fxManager.ItemsFxToStorageTarget(Convert.ToInt32(rewardData.quantity), item.rewardItemImage.GetComponent<Image>().sprite, item.transform.position, _roulette.worldCamera);
						break;
					case RouletteLevelData.Item.Type.Spin:
						Game.instance.fxManager.RouletteFxToRouletteUI(Convert.ToInt32(rewardData.quantity), item.rewardOtherImage.GetComponent<Image>().sprite, item.transform.position, _roulette.worldCamera, _roulette.canvas, () =>
							{
								// Runs when the spin effect finishes, possibly after this control
								// is gone, hence the null and empty checks; each call adds one to
								// the displayed count.
								if (_roulette != null && _roulette.freeSpinsText != null && !string.IsNullOrEmpty(_roulette.freeSpinsText.text))
								{
									var nb = Convert.ToInt32(_roulette.freeSpinsText.text.Substring(1));
									_roulette.freeSpinsText.text = string.Format("x{0}", nb + 1);
								}
							});
						break;
					case RouletteLevelData.Item.Type.Gems:
						Game.instance.fxManager.GemsFxToGemsTarget(Convert.ToInt32(rewardData.quantity), item.transform.position, _roulette.worldCamera);
						break;
					case RouletteLevelData.Item.Type.Gold:
						Game.instance.fxManager.CoinsFxToCoinsTarget(item.transform.position, _roulette.worldCamera);
						break;
				}
			}

			/// <summary>
			/// Lasts a single machine update: the effects run on their own, and the next tick moves
			/// on to RefreshItems.
			/// </summary>
			protected override Result Update()
			{
				return Result.TransitionTo(new RefreshItems(_roulette, false));
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				// Restores the arrow hidden in ShowReward and clears the reward line.
				_roulette.rewardArrow.gameObject.SetActive(true);
				_roulette.rewardWon.text = string.Empty;
			}
		}

		/// <summary>
		/// Reloads item data and resets the slots one at a time, one step every 0.1 s, going round
		/// the wheel from the slot after the won one and ending on the won slot.
		/// </summary>
		class RefreshItems : State
		{
			private const float _delayBetween = 0.1f;

			private float _time;
			private RouletteControl _roulette;
			private int _cpt;
			private bool _skiped;

			public bool skip;

			public RefreshItems(RouletteControl roulette, bool skip = false)
			{
				_roulette = roulette;

				// Before any spin, _rewardIndex is 0, so the walk starts as if slot 1 had won: it
				// begins at index 1 and ends at index 0.
				if (_roulette._rewardIndex == 0)
				{
					_roulette._rewardIndex = 1;
				}

				_cpt = _roulette._rewardIndex;
				this.skip = skip;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Reassigning the rewards flags each slot whose reward changed, and the walk below
				// relies on that flag.
				_roulette.rouletteObjControl.RefreshItems();

				if (skip)
				{
					SkipAll();
				}
			}

			protected override Result Update()
			{
				// With skip set, the state stops on the next update and TransitionOut puts every
				// item in Skip mode.
				if (skip)
				{
					return Result.Stop;
				}
				
				_time += Time.deltaTime;

				if (_time > _delayBetween)
				{
					if (_cpt >= 12)
						_cpt = 0;
					// Unchanged slots are reset to None within the same tick. The loop halts on
					// the next changed slot or on the won slot, and each of those takes its own
					// 0.1 s step; the wheel size of 12 is fixed here.
					while (!_roulette.rouletteObjControl.items[_cpt].rewardChanged && _cpt != _roulette._rewardIndex - 1)
					{
						_roulette.rouletteObjControl.items[_cpt].mode = RouletteItemControl.Mode.None;
						
						_cpt++;
						if (_cpt >= 12)
							_cpt = 0;
					}
					_roulette.rouletteObjControl.items[_cpt].mode = RouletteItemControl.Mode.None;
					
					_time = 0f;
					
					_cpt++;
					// Example: with _rewardIndex 3 the walk covers slots 3 to 11, then 0 and 1,
					// and ends with slot 2, after which _cpt becomes 3 and the state stops. With
					// _rewardIndex 12 the start value wraps to 0, and the final increment reaches
					// 12.
					if (_cpt == _roulette._rewardIndex)
					{
						return Result.Stop;
					}
				}
				
				return Result.Continue;
			}
			
			/// <summary>
			/// Runs on every stop, skipped or not: it hides skip, re-enables roll and restores the
			/// price material changed in OnRoll.
			/// </summary>
			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				_roulette.skipButton.gameObject.SetActive(false);
				if (skip)
				{
					SkipAll();
				}

				_roulette.rollButton.interactable = true;
				_roulette.rollButtonGems.fontSharedMaterial = _roulette.purpleButtonTextMat;
			}
			
			/// <summary>
			/// _skiped stops the Skip pass from running twice when skip is set at entry and again
			/// at exit.
			/// </summary>
			void SkipAll()
			{
				if (!_skiped)
				{
					_skiped = true;
					foreach (var item in _roulette.rouletteObjControl.items)
					{
						item.mode = RouletteItemControl.Mode.Skip;
					}
				}
			}
		}
	}
}
