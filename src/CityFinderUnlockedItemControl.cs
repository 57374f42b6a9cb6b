/*
 * Holds the image slot for one unlocked icon in a city row.
 */
using UnityEngine;

namespace Bellanor
{
    public class CityFinderUnlockedItemControl : Control
    {
        public ImageLoader image;
    }
}
