/*
 * Two HUD widgets that mirror user stats. EnergyControl shows current energy against the
 * energy_capacity modifier as a tweened bar and tweened text. FameControl shows the fame level,
 * with a bar of progress toward the next level. Each one subscribes in Start to the onChange
 * events of the user values it reads and removes them in OnDestroy. Whenever any of those events
 * fires, it recomputes its display from the current user values.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor {
	public class EnergyControl : Control {
		public Slider energyBar;
		public TextMeshProUGUI energyText;

		private SliderTweener _energySliderTweener;
		private TextTweener _energyTextTweener;

		#region Control specialization

		protected override void Start () {
			base.Start();

			Game.instance.user.Energy.onChange += OnEnergyChange;
			Game.instance.user.Modifier.onChange += OnModifierChange;

			energyBar.minValue = 0f;
			energyBar.maxValue = 1f;
			long energy = Game.instance.user.Energy;
			long maximum = (long)Game.instance.user.Modifier.value["energy_capacity"];
			// The bar runs from 0 to 1, so it takes the energy ratio; 30 energy out of 120 starts
			// it at 0.25.
			_energySliderTweener = new SliderTweener(energyBar, (double)energy / maximum);
			_energyTextTweener = new TextTweener(energyText, energy, "{0}<#B6B6B4><size=-10>/" + maximum.ToString(), null);
		}

		protected override void OnDestroy () {
			base.OnDestroy();
			Game.instance.user.Energy.onChange -= OnEnergyChange;
			Game.instance.user.Modifier.onChange -= OnModifierChange;
		}

		void OnEnergyChange (object sender, CallbackArg e) {
			UpdateUI();
		}

		void OnModifierChange (object sender, CallbackArg e) {
			UpdateUI();
		}

		void UpdateUI () {
			long energy = Game.instance.user.Energy;
			long maximum = (long)Game.instance.user.Modifier.value["energy_capacity"];
			
			_energySliderTweener.TweenTo((float)energy / maximum, 0.5, TweenerEasing.ExpoInOut);
			// The format is set before TweenTo because the capacity in its suffix can change with
			// the modifier, while the tweened number is only the energy.
			_energyTextTweener.format = "{0}<#B6B6B4><size=-10>/" + maximum.ToString();
			_energyTextTweener.TweenTo(energy, 0.5, TweenerEasing.ExpoInOut);
		}

		#endregion
	}

	public class FameControl : Control {
		public Slider fameProgress;
		public TextMeshProUGUI fameLevel;

		#region Control specialization

		protected override void Start () {
			base.Start();

			Game.instance.user.Xp.onChange += OnUserUpdate;
			Game.instance.user.Level.onChange += OnLevelUpdate;

			UpdateUI();
		}

		protected override void OnDestroy () {
			base.OnDestroy();
			Game.instance.user.Xp.onChange -= OnUserUpdate;
			Game.instance.user.Level.onChange -= OnLevelUpdate;
		}

		void OnUserUpdate (object sender, CallbackArg e) {
			UpdateUI();
		}

		void OnLevelUpdate (object sender, CallbackArg e) {
			UpdateUI();
		}

		void UpdateUI () {
			long level = Game.instance.user.Level;
			fameLevel.text = level.ToString();

			// At the maximum level there is no next level to look up, so the bar is forced full.
			if(Game.instance.user.Level == Game.instance.data.Constants.maximumFameLevel) {
				fameProgress.minValue = 0f;
				fameProgress.maxValue = 1f;
				fameProgress.value = 1f;
			} else {
				// Otherwise the bar spans 0 to the xp of level + 1 and holds the current Xp; with
				// 250 Xp toward a 1000 xp level it is a quarter full.
				var maxFameLevelData = Game.instance.data.GetFameLevel(level + 1);
				fameProgress.minValue = 0f;
				fameProgress.maxValue = maxFameLevelData.xp;
				fameProgress.value = Game.instance.user.Xp.value;
			}
		}

		#endregion
	}
}
