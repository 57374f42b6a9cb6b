/*
 * Lists the active city boosts in a HUD panel, one CityBoostControl for each collective entry. The
 * panel is rebuilt from scratch on every city or boost change, up to maxDisplayedBoost entries,
 * and is hidden when there is nothing to show.
 */
using System.Linq;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class CityBoostsControl : Control
	{
        public CityBoostControl cityBoostPrefab;
		public RectTransform content;
        public TextMeshProUGUI title;
        public int maxDisplayedBoost = 10;

        protected override void Start()
        {
            base.Start();

            Game.instance.user.City.onChange += OnCityChange;
            Game.instance.user.City.boosts.onChange += OnCityChange;

            title.text = Game.instance.text.GetText("boost_hud_title");

            UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Game.instance.user.City.onChange -= OnCityChange;
            Game.instance.user.City.boosts.onChange -= OnCityChange;
        }

        private void OnCityChange(object sender, System.EventArgs e)
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
            Utils.DestroyChildren(content);
            // Only active boosts that have improvement data are kept. They are ordered by
            // ascending improvement amount, so the cap below drops entries from the highest
            // amounts first.
            var activeCityBoosts = Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null).OrderBy(x => x.improvementData.amount).ToList();

            int displayed = 0;
            foreach (var cBoost in activeCityBoosts)
            {
                if (cBoost.improvementData != null && cBoost.improvementData.collectives.Count > 0)
                {
                    foreach (var bData in cBoost.improvementData.collectives)
                    {
                        if (bData.collectiveBoostType == BoostData.CollectiveBoostType.DisciplineCapacity)
                        {
                            // Ignore no longer used buffs
                            continue;
                        }

                        var control = Control.Clone(this.cityBoostPrefab, false);

                        control.data = new CityBoostControl.BoostInfo(cBoost, bData);
                        control.SetParent(this.content);

                        ++displayed;
                        // The cap counts controls, not boosts. For example, with a cap of 10 and
                        // three boosts of four entries each, building stops after the second entry
                        // of the third boost. Because the check follows the increment, a cap of 0
                        // or less still shows one entry.
                        if (displayed >= maxDisplayedBoost)
                        {
                            content.gameObject.SetActive(true);
                            title.gameObject.SetActive(true);
                            return;
                        }
                    }
                }
            }

            // Visibility depends on how many boosts are active, not on how many controls were
            // built. A boost whose only entries are skipped still shows the panel and title.
            content.gameObject.SetActive(activeCityBoosts.Count > 0);
            title.gameObject.SetActive(activeCityBoosts.Count > 0);
        }
	}
}
