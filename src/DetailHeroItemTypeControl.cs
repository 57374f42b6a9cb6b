/*
 * Holds the image loader for one proficiency item-type icon.
 */
namespace Bellanor
{
    public class DetailHeroItemTypeControl : Control
    {
        public ImageLoader image;
    }
}
