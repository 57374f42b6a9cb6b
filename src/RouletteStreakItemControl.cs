/*
 * Draws one step of the roulette streak ladder from a RouletteStreakData value. The streak setter
 * redraws the whole item at once. useArrow is read during that redraw, so it has to be set before
 * streak. The item compares the user's current roulette streak with the step's requirement.
 * Reached steps draw in white and unreached ones in the transparent color. The streak type picks
 * which icon is used: a corner icon with a number, or a centered icon without one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class RouletteStreakItemControl : Control
    {
        public Image arrowNext;

        public ImageLoader streakReward;
        public ImageLoader streakCenteredReward;

        public TMPro.TextMeshProUGUI streakRewardText;
        public TMPro.TextMeshProUGUI streakRequirement;

        /// <summary>
        /// Tint for the icons and reward text of a step not yet reached. It is also the color of
        /// the per-item material copy.
        /// </summary>
        public Color transparent;

        public Material desaturate;
        /// <summary>
        /// Per-item copy of desaturate, made on the first UpdateUI so the shared material asset is
        /// not changed. OnDestroy clears the reference.
        /// </summary>
        private Material _desaturate;

        RouletteStreakData _streak;
        /// <summary>
        /// Assigning a value redraws right away. Assigning null hides the arrow and both icons and
        /// empties the texts.
        /// </summary>
        public RouletteStreakData streak
        {
            get
            {
                return _streak;
            }
            set
            {
                _streak = value;

                UpdateUI();
            }
        }
        public bool useArrow { get; set; }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _desaturate = null;
        }

        void UpdateUI()
        {
            // The copy is made only once. Later redraws reuse it.
            if (_desaturate == null)
            {
                _desaturate = Instantiate(desaturate) as Material;
                _desaturate.color = transparent;
            }
            if (streak != null)
            { 
                arrowNext.gameObject.SetActive(useArrow);
                // Only gems, gold multiplier and free spins have a number to show, so they use the
                // corner icon. All other types fall through to the centered icon on the next line.
                streakReward.gameObject.SetActive(streak.streakType == RouletteStreakData.StreakType.GemsAdd || streak.streakType == RouletteStreakData.StreakType.GoldMultiplier || streak.streakType == RouletteStreakData.StreakType.SpinQuantity);
                // activeSelf ignores the parents' state, so exactly one icon is active even on a
                // hidden item.
                streakCenteredReward.gameObject.SetActive(!streakReward.gameObject.activeSelf);
                streakRequirement.text = Utils.FormatNumber(streak.streak, ',');

                // A step counts as reached when the user's streak is at or above its requirement.
                // Example: a user streak of 4 against a requirement of 5 is tinted transparent,
                // and a streak of 5 is white. Items drawn with an arrow are always white.
                if (Game.instance.user.Roulette.Streak >= streak.streak || useArrow)
                {
                    streakReward.SetColor(Color.white);
                    streakReward.GetComponent<Image>().color = Color.white;

                    streakCenteredReward.SetColor(Color.white);
                    streakCenteredReward.GetComponent<Image>().color = Color.white;

                    streakRewardText.color = Color.white;
                }
                else
                {
                    streakReward.SetColor(transparent);
                    streakReward.GetComponent<Image>().color = transparent;

                    streakCenteredReward.SetColor(transparent);
                    streakCenteredReward.GetComponent<Image>().color = transparent;

                    streakRewardText.color = transparent;
                }

                switch (streak.streakType)
                {
                    case RouletteStreakData.StreakType.GemsAdd:
                        {
                            streakReward.LoadAsync("icon_gem");
                            streakRewardText.text = string.Format("+{0}", Utils.FormatNumber(streak.add, ','));
                        }
                        break;
                    case RouletteStreakData.StreakType.GoldMultiplier:
                        {
                            streakReward.LoadAsync("icon_coin");
                            // The multiplier is shown as a percent bonus. Example: mult 1.25 gives
                            // (1.25 − 1) × 100 = 25, which is rounded and formatted with a leading
                            // "+" and a trailing "%".
                            streakRewardText.text = string.Format("+{0}%", Utils.FormatNumber(Utils.RealRound((streak.mult - 1.0f) * 100.0f), ','));
                        }
                        break;
                    case RouletteStreakData.StreakType.ItemQuality:
                        {
                            streakCenteredReward.LoadAsync("icon_item_quality");
                            // Centered-icon types clear the text, because that text would
                            // otherwise keep the number from a previous assignment.
                            streakRewardText.text = string.Empty;
                        }
                        break;
                    case RouletteStreakData.StreakType.ItemQuantity:
                        {
                            streakCenteredReward.LoadAsync("icon_item_quantity");
                            streakRewardText.text = string.Empty;
                        }
                        break;
                    case RouletteStreakData.StreakType.SiQuantity:
                        {
                            streakCenteredReward.LoadAsync("icon_si_quantity");
                            streakRewardText.text = string.Empty;
                        }
                        break;
                    case RouletteStreakData.StreakType.SpinQuantity:
                        {
                            streakReward.LoadAsync("icon_free_spin");
                            // Free spins show the step's max value without a sign.
                            streakRewardText.text = string.Format("{0}", Utils.FormatNumber(streak.max, ','));
                        }
                        break;
                    case RouletteStreakData.StreakType.KeyQuantity:
                        {
                            streakCenteredReward.LoadAsync("icon_key_quantity");
                            streakRewardText.text = string.Empty;
                        }
                        break;
                }
            }
            else
            {
                arrowNext.gameObject.SetActive(false);
                streakReward.gameObject.SetActive(false);
                streakCenteredReward.gameObject.SetActive(false);
                streakRewardText.text = string.Empty;
                streakRequirement.text = string.Empty;
            }
        }
    }
}
