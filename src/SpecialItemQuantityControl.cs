/*
 * Shows one special item's icon and total quantity, tweening the number toward each new value and
 * switching the font material to mark whether the stack has reached the user's storage capacity. A
 * default instance only registers the shared FX target name and skips all item handling. Otherwise
 * the item's Uid names the FX target and the icon, and the item's change callbacks drive the tween
 * and material.
 */
using UnityEngine;
using TMPro;
using I2.Loc;

namespace Bellanor {
public class SpecialItemQuantityControl : ObjectControl {

    public const string DEFAULT_TARGET = "DEFAULT_TARGET_SI";

    public ImageLoader specialItemImage;
    public TextMeshProUGUI specialItemQuantity;
    public Material specialItemRecharging;
    public Material specialItemFull;
    public FxTarget fxTarget;

    TextTweener _tweener;

    public bool isDefault = false;

    /// <summary>
    /// Null when data isn't an InventoryItem; a non-default instance needs its data set before
    /// Start runs.
    /// </summary>
    private InventoryItem specialItem { get { return data as InventoryItem; } }

    protected override void Start() {
        base.Start();

        if (isDefault)
        {
            fxTarget.SetTargetName(DEFAULT_TARGET);
        }
        else {
            specialItem.callbackContext.onChanges += OnspecialItemChange;

            fxTarget.SetTargetName(specialItem.Uid);

            // The tweener starts at the current total, so the first TweenTo has no distance to
            // animate.
            _tweener = new TextTweener(specialItemQuantity, specialItem.TotalQuantity(), "{0}");

            specialItemImage.LoadAsync(specialItem.Uid + "_icon");
            _tweener.TweenTo(specialItem.TotalQuantity(), 0.5);
            specialItemQuantity.fontSharedMaterial = specialItem.TotalQuantity() >= Game.instance.user.StorageCapacity ? specialItemFull : specialItemRecharging;
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        if (!isDefault)
        {
            specialItem.callbackContext.onChanges -= OnspecialItemChange;
        }

    }

    protected override void OnUpdateUI()
    {

    }

    void OnspecialItemChange(object sender, CallbackArgs e){

        // The material drops to "recharging" at once when the total falls below capacity, but
        // switching to "full" waits for the tween to end.
        specialItemQuantity.fontSharedMaterial = specialItem.TotalQuantity() < Game.instance.user.StorageCapacity ? specialItemRecharging : specialItemQuantity.fontSharedMaterial;

        _tweener.TweenTo(specialItem.TotalQuantity(), 0.5, TweenerEasing.Linear, () => {
            // The text may be destroyed before the tween completes, so the callback checks it
            // first.
            if (specialItemQuantity != null)
            {
                long stackQty = specialItem.TotalQuantity();
                // Shows "full" only if the stack is at capacity and the tween has reached that
                // value; e.g. with capacity 5, a total of 5 with the tween at 5 shows full, while
                // a tween still heading elsewhere keeps "recharging".
                specialItemQuantity.fontSharedMaterial = stackQty >= Game.instance.user.StorageCapacity && stackQty == _tweener.Current ? specialItemFull : specialItemRecharging;
            }
        }, 0);

    }

}

}
