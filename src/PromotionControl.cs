/*
 * A list entry that, whenever its UI refreshes with data, swaps in a fresh clone of the
 * promotion's named template and hands that clone the promotion.
 */
using UnityEngine;

namespace Bellanor
{
    public class PromotionControl : SelectableObjectControl
    {
        Promotion promotion { get { return data as Promotion; } }

        GameObject _template;

        protected override void OnUpdateUI() 
		{
            if (data != null)
            {
                // Each UI update clones the template again, in place of the one before.
                if (_template != null) Destroy(_template);
                // The asset name is "PromotionTemplate" plus the promotion's name; if no asset is
                // found, _template stays null and nothing is shown.
                GameObject newOne = Game.instance.assets.CloneGameObject("PromotionTemplate" + promotion.name);
                _template = newOne;
                if (newOne != null)
                {
                    var template = newOne.GetComponent<PromotionTemplateData>();
                    // Setting this fires the template's onChange, which drives the template's own
                    // UI update.
                    template.promotion = promotion;
                    newOne.transform.SetParent(this.rectTransform, false);
                }
            }
                
        }

    }
}
