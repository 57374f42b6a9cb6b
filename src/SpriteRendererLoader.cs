/*
 * Applies the sprites and materials SpriteLoader chooses to the SpriteRenderer on the same
 * GameObject. RequireComponent adds that renderer alongside this component.
 */
using UnityEngine;
using System;

namespace Bellanor
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class SpriteRendererLoader : SpriteLoader
    {
        /// <summary>
        /// Invoked with the new sprite after it has been assigned to the renderer.
        /// </summary>
        public Action<Sprite> onSetSprite;

        public SpriteRendererLoader()
            : base()
        {
        }

        override public Sprite GetTargetSprite()
        {
            // The renderer is looked up on every call. If it is missing, this returns null, and
            // the setters below do nothing.
            SpriteRenderer sr = this.GetComponent<SpriteRenderer>();

            if (sr != null)
            {
                return sr.sprite;
            }
            else
            {
                return null;
            }
        }

        override protected void SetTargetSprite(Sprite sprite)
        {
            SpriteRenderer sr = this.GetComponent<SpriteRenderer>();

            if (sr != null)
            {
                sr.sprite = sprite;
                // Fired only when a renderer was found and the sprite was actually assigned.
                Utils.Fire(onSetSprite, sprite);
            }
        }

        override protected void SetTargetMaterial(Material material)
        {
            SpriteRenderer sr = this.GetComponent<SpriteRenderer>();

            if (sr != null)
            {
                sr.material = material;
            }
        }
    }
}
