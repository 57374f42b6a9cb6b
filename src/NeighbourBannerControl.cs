/*
 * Fills a banner with the user's city name, a localized players label and the city's population
 * over its cap, for example 4/8. Name and label are set once in Start, while only the population
 * line is rewritten on each city change.
 */
using TMPro;
using UnityEngine;

namespace Bellanor
{
    public class NeighbourBannerControl : Control
    {
        public TextMeshProUGUI topText;
        public TextMeshProUGUI descText1;
        public TextMeshProControl descText2;

        protected override void Start()
        {
            base.Start();
            this.topText.text = Game.instance.user.City.GetName();
            this.descText1.text = string.Format("{0}:", Game.instance.text.GetText("players", true));
            Game.instance.user.City.callbackContext.onChanges += OnCityChanges;
            this.UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Game.instance.user.City.callbackContext.onChanges -= OnCityChanges;
        }

        private void OnCityChanges(object sender, CallbackArgs e)
        {
            this.UpdateUI();
        }

        private void UpdateUI()
        {
            this.descText2.text = string.Format("{0}/{1}", Game.instance.user.City.pop.ToString(), Game.instance.user.City.cap.ToString());
        }
    }
}
