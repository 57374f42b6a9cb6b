/*
 * One building slot in the city list, bound to an ImprovementData. It subscribes to city changes
 * in Initialize and unsubscribes in Shutdown, so a recycled item keeps a single subscription. Each
 * change redraws the mayor-pick marker, the building icon and a progress bar for the current
 * level. Selecting the slot opens a detail view.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class CitySlotControl : SelectableObjectControl
    {
        public ImageLoader buildingImage;
        public Slider levelProgress;
        public SpriteRenderer mayorPickSprite;

        public ButtonController selectionButton;

        public ImprovementData improvementData { get { return data as ImprovementData; } }

        // Called by ListItem on Initialization, Instantiate, Destroy, Recycle
        protected override void Initialize()
        {
            base.Initialize();

            selectionButton.onClick.AddListener(OnSelection);

            Game.instance.user.City.callbackContext.onChanges += OnCityChange;
        }

        // Called by ListItem on Initialization, Instantiate, Destroy, Recycle
        protected override void Shutdown()
        {
            base.Shutdown();

            selectionButton.onClick.RemoveListener(OnSelection);

            Game.instance.user.City.callbackContext.onChanges -= OnCityChange;
        }

        void OnSelection()
        {
            var views = Game.instance.views;

            var detail = views.ViewCreate<ViewDetail>();
            // The view is marked maxed when this improvement's uid is not among the city's next
            // improvements.
            detail.isMaxed = !Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid);
            detail.building = improvementData;
            detail.ViewShow();
        }

        void OnCityChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (improvementData != null)
            {
                bool isMayorPick = improvementData.family == Game.instance.user.City.mayorPick;
                if (isMayorPick)
                {
                    mayorPickSprite.sprite = Game.instance.assets.GetTexture("icon_mayor");
                }
                else
                {
                    // A slot that is not the mayor's pick gets an invisible sprite rather than a
                    // cleared one.
                    mayorPickSprite.sprite = Game.instance.assets.GetInvisibleTexture();
                }

                buildingImage.LoadAsync("icon_building_" + improvementData.family);

                var previousData = Game.instance.user.City.GetPreviousImprovementData(improvementData);

                levelProgress.minValue = 0f;
                // The bar covers only this level. For example, with a previous level at 100 and
                // this one at 250, the max is 150.
                levelProgress.maxValue = previousData == null ? improvementData.amount : improvementData.amount - previousData.amount;

                if (previousData != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family))
                {
                    // Investment is counted from the previous level; for example, 180 invested
                    // gives 80 of 150.
                    levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family) - previousData.amount;
                }
                else if (Game.instance.user.City.investments.ContainInvestment(improvementData.family))
                {
                    // Without a previous level, the whole investment counts toward this one.
                    levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family);
                }
                else
                {
                    // If this family has no recorded investment, the bar stays empty.
                    levelProgress.value = 0f;
                }

                // Whether the slot can be clicked depends only on the user's permission and is
                // refreshed on every city change.
                selectionButton.interactable = Game.instance.user.CanViewBuildings();
            }
        }
    }
}
