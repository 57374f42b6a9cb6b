/*
 * Reuses all of ViewShop's behaviour and only changes poolView to false.
 */
using UnityEngine;

namespace Bellanor
{
    public class ViewShopVisit : ViewShop
    {
        public override bool   poolView { get { return false; } }
    }
}
