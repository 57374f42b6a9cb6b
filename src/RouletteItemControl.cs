/*
 * Shows one wheel slot: its reward icon, its quantity, its quality glow and the animator states
 * driven by mode. Setting mode to Won or Lost fires the matching trigger, while None or Skip plays
 * the reverse animation and redraws the reward. When the reward was replaced, None first plays a
 * particle effect and waits half a second through a small state machine.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class RouletteItemControl : Control
	{
		public enum Mode
		{
			None,
			Skip,
			Won,
			Lost
		}

		public ImageLoader rewardItemImage;
		public ImageLoader rewardOtherImage;
		public TMPro.TextMeshPro rewardQuantity;
		public Image rewardRecipe;
		public Transform fxLocation;
		public ParticleSystem effect;
		public UIGlow glowEffect;
		public ItemControl itemPrefab;
		public Animator animator;
		
		readonly string WON = "Won";
		readonly string LOST = "Lost";
		readonly string WON_REVERSE = "Won Reverse";
		readonly string LOST_REVERSE = "Lost Reverse";
		
		private Machine _animMachine;
		private Mode _mode;
		private RouletteItemData _reward;
		
		public bool isPlaying
		{
			get
			{
				return _animMachine != null && _animMachine.started;
			}
		}

		public Mode mode
		{
			get
			{
				return _mode;
			}
			set
			{
				switch (value)
				{
					case Mode.Won:
						animator.SetTrigger(WON);
						break;
					case Mode.Lost:
						animator.SetTrigger(LOST);
						break;
					case Mode.None:
						// Leaving Won or Lost plays the reverse animation; coming from None or
						// Skip, no trigger fires.
						if (_mode == Mode.Lost)
						{
							animator.SetTrigger(LOST_REVERSE);
						}
						else if (_mode == Mode.Won)
						{
							animator.SetTrigger(WON_REVERSE);
						}

						// A replaced reward is redrawn by RewardChanged after its effect. The flag
						// is cleared first, so the next None does not replay the effect.
						if (rewardChanged)
						{
							rewardChanged = false;
							_animMachine.TransitionTo(new RewardChanged(this));
						}
						else
						{
							UpdateUI();
						}

						break;
					// Skip redraws at once without the effect and leaves rewardChanged untouched.
					case Mode.Skip:
						if (_mode == Mode.Lost)
						{
							animator.SetTrigger(LOST_REVERSE);
						}
						else if (_mode == Mode.Won)
						{
							animator.SetTrigger(WON_REVERSE);
						}
						
						UpdateUI();
						break;
				}
				_mode = value;
			}
		}

		public bool rewardChanged { get; set; }
		public RouletteItemData reward
		{
			get
			{
				return _reward;
			}
			set
			{
				// rewardChanged is raised only when one non-null reward replaces a different
				// non-null one; the first assignment from null and clearing to null leave it as it
				// was.
				if (_reward != value)
				{
					if (_reward != null && value != null)
					{
						rewardChanged = true;
					}
					_reward = value;
				}
			}
		}
			
		protected override void Start()
		{
			base.Start();
			_animMachine = new Machine("rewardAnim");
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Ui);
			UpdateUI();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

		void UpdateFsm()
		{
			if (_animMachine.started)
			{
				_animMachine.Update();
			}
		}

		/// <summary>
		/// Does nothing when reward is null. Otherwise it stops any running RewardChanged state,
		/// resets all visuals and shows the icon for the type. Item, Si and key rewards glow in
		/// their quality colour when quality is above 0, and the quantity shows only when it is
		/// above 1.
		/// </summary>
		void UpdateUI()
		{
			if (reward != null)
			{
				if (_animMachine.started)
				{
					_animMachine.Stop();
				}

				glowEffect.enabled = false;
				rewardRecipe.gameObject.SetActive(false);
				rewardOtherImage.gameObject.SetActive(false);
				rewardItemImage.gameObject.SetActive(false);
				rewardOtherImage.SetColor(Color.white);
				rewardItemImage.SetColor(Color.white);

				glowEffect.alpha = 1;

				switch (reward.type)
				{
					case RouletteLevelData.Item.Type.Spin:
						rewardOtherImage.gameObject.SetActive(true);
						rewardOtherImage.LoadAsync("icon_free_spin");
						break;
					case RouletteLevelData.Item.Type.Gold:
						rewardOtherImage.gameObject.SetActive(true);
						rewardOtherImage.LoadAsync("icon_coin");
						break;
					case RouletteLevelData.Item.Type.Gems:
						rewardOtherImage.gameObject.SetActive(true);
						rewardOtherImage.LoadAsync("icon_gem");
						break;
					case RouletteLevelData.Item.Type.Item:
					case RouletteLevelData.Item.Type.Si:
					case RouletteLevelData.Item.Type.Key:
						rewardItemImage.gameObject.SetActive(true);
						rewardItemImage.LoadAsync(reward.uid);

						if (reward.quality > 0)
						{
							glowEffect.enabled = true;
							glowEffect.color = itemPrefab.qualitiesColor[Convert.ToInt32(reward.quality)];
						}
						break;
				}
				rewardQuantity.text = reward.quantity > 1 ? string.Format("x{0}", Utils.abreviateNumber(reward.quantity, 1)) : string.Empty;

			}
		}

		/// <summary>
		/// Spawns the slot's particle effect under fxLocation, then after at least 0.5 s redraws
		/// the slot and stops.
		/// </summary>
		class RewardChanged : State
		{
			private RouletteItemControl _ri;
			private float _waitFor = 0.5f;
			private float _waitedFor;

			public RewardChanged(RouletteItemControl ri)
			{
				_ri = ri;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				var effect = Instantiate(_ri.effect) as ParticleSystem;
				effect.transform.SetParent(_ri.fxLocation, false);
			}

			protected override Result Update()
			{
				if (_waitedFor >= _waitFor)
				{
					_ri.UpdateUI();
					return Result.Stop;
				}
				_waitedFor += Time.deltaTime;
				return Result.Continue;
			}
		}
	}
}
