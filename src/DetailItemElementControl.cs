/*
 * One row of the detail panel's resource, discipline and special item grids, with an icon, a left
 * label and a right value, which SetEmpty can turn into a blank placeholder.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailItemElementControl : Control
    {
        public TextMeshPro leftText;
        public TextMeshProUGUI rightText;
        public ImageLoader image;
        public Image background;

        public void SetEmpty()
        {
            image.gameObject.SetActive(false);
            leftText.text = string.Empty;
            rightText.text = string.Empty;
            // Copies the background material before lowering its alpha to 0.35, so other rows that
            // share the original material keep their opacity.
            Material material = UnityEngine.Object.Instantiate(background.material) as Material;
            material.color = new Color(material.color.r, material.color.g, material.color.b, 0.35f);
            background.material = material;
        }
    }
}
