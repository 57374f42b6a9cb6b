/*
 * Sets the banner's top label once, at start, to the localized "heroes" text formatted as a title.
 */
using UnityEngine;
using I2.Loc;

namespace Bellanor {
public class HeroBannerControl :  Control {

    public TMPro.TextMeshProUGUI topText;

    protected override void Start() {
        base.Start();

        topText.text = Utils.FormatTitle(Game.instance.text.GetText("heroes", true));

    }
    
}

}
