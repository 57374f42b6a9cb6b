/*
 * Shows a tooltip with tooltipDescription, anchored to this control, when its button is tapped.
 */
using UnityEngine;

namespace Bellanor
{
    public class DetailHeroSkillTooltipControl : Control
    {
        public ImageLoader image;
        public ButtonController tooltipButton;
        public TooltipControl tooltipPrefab;

        public string tooltipDescription { get; set; }

        protected override void Start()
        {
            tooltipButton.onClick.AddListener(OnTooltip);
        }

        protected override void OnDestroy()
        {
            tooltipButton.onClick.RemoveListener(OnTooltip);
        }

        private void OnTooltip()
        {
            // Nothing appears for a null or empty description; each tap clones a new tooltip from
            // the prefab.
            if (!string.IsNullOrEmpty(tooltipDescription))
            {
                TooltipControl tooltip = Clone<TooltipControl>(tooltipPrefab, false);
                tooltip.Init(this.rectTransform, tooltipDescription);
            }

        }
    }
}
