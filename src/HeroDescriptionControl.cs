/*
 * Shows a hero's detail panel. Assigning hero fills in the name, the localized class, the
 * description, one tooltip per power and one icon per weapon proficiency, and it starts an async
 * load of the hero's figure. The figure walks while the intro clip plays. Update then switches it
 * to idle and, at random intervals, plays idle2 once before going back to idle. Closing plays the
 * outro clip; once that clip ends, Update removes the figure, hides the panel and fires onClosing.
 * The HUD's shortMenu counter is raised in Start and lowered only when OnExit accepts a close.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Spine;
using Spine.Unity;
using TMPro;

namespace Bellanor
{
	public class HeroDescriptionControl : Control
	{
		public RectTransform heroDescriptionPanel;
		public RectTransform powersContent;
		public RectTransform proficienciesContent;
		public DetailHeroSkillTooltipControl powerPrefab;
		public DetailHeroItemTypeControl proficiencyPrefab;
		public TextMeshProUGUI heroName;
		public TextMeshProUGUI heroClassType;
		public TextMeshProUGUI heroDescription;
		public TextMeshProUGUI heroPowersText;
		public TextMeshProUGUI proficiencyText;

		public Color profiencyAColor;
		public Color profiencyBColor;
		public Color profiencyCColor;

		public RectTransform heroPrefabHolder;
		public ButtonController exitButton;
		public ButtonController clickCatcher;

		public UnityEngine.Animation descriptionAnimation;
		public AnimationClip descriptionIn;
		public AnimationClip descriptionOut;
		public Action onClosing;
		private Customer _hero;
		private SkeletonAnimation _skeletonAnim;
		/// <summary>
		/// Seconds of idle before the next idle2. It starts as a whole number from 5 to 9 and is
		/// redrawn from 8 to 14 after each idle2, because the integer Random.Range excludes its
		/// upper bound.
		/// </summary>
		private float _randomAnimTimerInterval;
		private float _idleTimerAnim = 0.0f;
		private bool _closeDescription = false;
		/// <summary>
		/// Starts true, so OnExit refuses to close until Update has moved the figure to idle or the
		/// body load has failed.
		/// </summary>
		private bool _chibiIsWalking = true;
		private LoadingReference _bodyReference;

		public Customer hero
		{
			get { return _hero; }

			// Runs the four builders in order against the new value; each reads hero, so the value
			// must carry data, PowersInfo and proficiencies.
			set
			{
				_hero = value;
				UpdateHeroDescription();
				UpdateHeroPowers();
				UpdateHeroProficiencies();
				UpdateHeroChibi();
			}
		}

		protected override void Start()
		{
			base.Start();
			_randomAnimTimerInterval = UnityEngine.Random.Range(5, 10);

			clickCatcher.onClick.AddListener(OnExit);
			exitButton.onClick.AddListener(OnExit);
			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			UnloadBody();
			clickCatcher.onClick.RemoveListener(OnExit);
			exitButton.onClick.RemoveListener(OnExit);
		}

		void Update()
		{
			// Nothing below runs while the intro or outro clip plays. The figure keeps walking
			// through the intro, and teardown waits for the outro to finish.
			if (descriptionAnimation.isPlaying == true) return;
			if (_closeDescription && !descriptionAnimation.isPlaying)
			{				
				// Teardown after the outro. Clearing _skeletonAnim stops the idle timer below from
				// driving the destroyed figure.
				Utils.DestroyChildren(heroPrefabHolder);
				_skeletonAnim = null;
				heroDescriptionPanel.gameObject.SetActive(false);
				Utils.Fire(onClosing);
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen, null);
				return;
			}
			else if (_skeletonAnim != null && _chibiIsWalking)
			{
				// First frame after the intro with a loaded figure: the walk becomes idle, and
				// clearing the flag unblocks OnExit.
				_chibiIsWalking = false;
				_skeletonAnim.AnimationName = "idle";
				_skeletonAnim.Reset();
			}

			if (_skeletonAnim != null)
			{
				_idleTimerAnim += Time.deltaTime;

				// Past the interval, idle2 starts once and AnimComplete returns the figure to
				// idle. The name check keeps later frames from restarting idle2 or adding a second
				// Complete handler while it plays.
				if (_idleTimerAnim > _randomAnimTimerInterval)
				{
					if (_skeletonAnim.AnimationName != "idle2")
					{
						_skeletonAnim.AnimationName = "idle2";
						_skeletonAnim.Reset();
						_skeletonAnim.state.Complete += AnimComplete;
						_randomAnimTimerInterval = UnityEngine.Random.Range(8, 15);
						_idleTimerAnim = 0;
					}
				}
			}
		}

		void UpdateHeroDescription()
		{
			heroName.text = hero.data.name;
			heroClassType.text = (string)hero.Type;

			// Maps the data class key to a localized label; any other value shows the
			// invalid_class text.
			switch (hero.data.classtype)
			{
				case "rogue":
					heroClassType.text = Game.instance.text.GetText("class_rogue", true);
					break;
				case "fighter":
					heroClassType.text = Game.instance.text.GetText("class_fighter", true);
					break;
				case "magic":
					heroClassType.text = Game.instance.text.GetText("class_magic", true);
					break;
				default:
					heroClassType.text = Game.instance.text.GetText("invalid_class", true);
					break;
			}

			heroDescription.text = Game.instance.data.GetDialog((string)hero.Uid + "_description", true);
		}

		void UpdateHeroPowers()
		{
			heroPowersText.text = Game.instance.text.GetText("powers", true);

			foreach (Customer.PowerInfo pi in hero.PowersInfo)
			{
				DetailHeroSkillTooltipControl powerControl = Clone<DetailHeroSkillTooltipControl>(powerPrefab);
				powerControl.SetParent(powersContent);
				string powerBaseDescription = string.Format("{0}\n{1}", Game.instance.text.GetPowerName(pi.power),
				                                            Game.instance.text.GetPowerDescription(pi.power));
				// A "%" in the text marks the modifier as a fraction shown as a whole percent. For
				// example, -0.25 becomes 25, rounded and made positive. Otherwise the raw value
				// fills {0}.
				bool percent = Utils.FastIndexOf(powerBaseDescription, "%") >= 0;
				powerControl.tooltipDescription = string.Format(powerBaseDescription,
				                                     percent ? Mathf.Abs((Mathf.RoundToInt((float)pi.power.modifierValue * 100.0f))).ToString() : pi.power.modifierValue.ToString());
				if (pi.power.condition == "leader")
				{
					powerControl.tooltipDescription += " " + Game.instance.text.GetText("power_condition_leader", true);
				}
				// If the uid ends in a digit, the icon of the variant ending in 1 is loaded; for
				// example, "xyz3" loads "xyz1". Otherwise the uid itself is used.
				string elementType = pi.power.uid.Substring(pi.power.uid.Length - 1);
				int parsed = 0;
				bool success = Int32.TryParse(elementType, out parsed);
				powerControl.image.LoadAsync(success ? pi.power.uid.Substring(0, pi.power.uid.Length - 1) + "1" : pi.power.uid);
			}
		}

		void UpdateHeroProficiencies()
		{
			proficiencyText.text = Game.instance.text.GetText("proficiency_title", true);

			foreach (string cData in Customer.PROFICIENCIES)
			{
				var itm_types = hero.GetWeaponsProficiencies(cData);
				foreach (string itm_type in itm_types)
				{
					DetailHeroItemTypeControl proficiencyControl = Clone<DetailHeroItemTypeControl>(proficiencyPrefab);
					proficiencyControl.SetParent(proficienciesContent);

					// The tier picks the tint. A, B and C each have their own color; any other
					// tier keeps the prefab's color.
					switch (cData)
					{
						case "A":
							proficiencyControl.image.SetColor(profiencyAColor);
							break;
						case "B":
							proficiencyControl.image.SetColor(profiencyBColor);
							break;
						case "C":
							proficiencyControl.image.SetColor(profiencyCColor);
							break;
					}

					proficiencyControl.image.LoadAsync("itemtype_" + itm_type);
				}
			}
		}

		void UpdateHeroChibi()
		{
			string assetName = hero.data.miniAsset + "DetailCard";
			_bodyReference = new LoadingReference();
			_bodyReference.OnAsyncResult += OnLoadBody;
			_bodyReference.LoadAsync(assetName, typeof(GameObject));
		}

		/// <summary>
		/// On failure the walk flag is cleared so the panel can still close. On success the figure
		/// starts walking and is parented under heroPrefabHolder with worldPositionStays false, so
		/// it takes the holder's layout.
		/// </summary>
		void OnLoadBody(LoadResult result)
		{
			if (result == LoadResult.SUCCESS)
			{
				GameObject body = _bodyReference.Instanciate<GameObject>();
				_skeletonAnim = body.GetComponentInChildren<SkeletonAnimation>();
				
				if (body != null)
				{
					if (_skeletonAnim != null)
					{
						_skeletonAnim.AnimationName = "walking";
					}
					
					body.transform.SetParent(heroPrefabHolder.transform, false);
					body.name = _bodyReference.name;
				}
			}
			else
			{
				_chibiIsWalking = false;
			}
		}

		/// <summary>
		/// Unsubscribes itself, so the handler runs once for each idle2 that Update starts.
		/// </summary>
		void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
		{
			_skeletonAnim.AnimationName = "idle";
			_skeletonAnim.Reset();
			state.Complete -= AnimComplete;
		}

		/// <summary>
		/// Detaches OnLoadBody before unloading, so this reference no longer reports results to the
		/// panel.
		/// </summary>
		void UnloadBody()
		{
			if (_bodyReference != null)
			{
				_bodyReference.OnAsyncResult -= OnLoadBody;
				_bodyReference.Unload();
				_bodyReference = null;
			}
		}

		void OnExit()
		{
			// Closing is blocked during the intro and while the figure is still in its walk. A
			// failed figure load ends the walk, so the panel can still close.
			if (!descriptionAnimation.isPlaying && !_chibiIsWalking)
			{
				descriptionAnimation.Play(descriptionOut.name);
				_closeDescription = true;
				Game.instance.playerHud.shortMenu--;
			}
		}
	}
}
