using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// List entry that builds a prefab named "PromotionTemplate" plus the promotion name and passes
    /// the promotion to it.
    /// </summary>
    public class PromotionControl : SelectableObjectControl
    {
        Promotion promotion { get { return data as Promotion; } }

        protected override void OnUpdateUI() 
		{
            if (data != null)
            {
                // Each UI update clones another template, so repeated updates stack copies.
                GameObject newOne = Game.instance.assets.CloneGameObject("PromotionTemplate" + promotion.name);
                if (newOne != null)
                {
                    var template = newOne.GetComponent<PromotionTemplateData>();
                    template.promotion = promotion;
                    // worldPositionStays is false, so the template keeps its local layout inside
                    // the entry.
                    newOne.transform.SetParent(this.rectTransform, false);
                }
            }
                
        }

    }
}
