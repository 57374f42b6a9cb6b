/*
 * A hero or worker head icon in the unlock tree, with a speech bubble; only one bubble is open
 * across all icons at a time.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class UnlockTreeHero : MonoBehaviour 
	{
		public Image heroHeadImage;
		public GameObject bubble;
		public TextMeshProUGUI bubbleText;

		/// <summary>
		/// Static, so every icon shares it; ShowBubble closes the previous icon's bubble before
		/// opening this one.
		/// </summary>
		static UnlockTreeHero _currentSelectedHero = null;
		public void ShowBubble()
		{
			if(_currentSelectedHero != null)
			{
				_currentSelectedHero.bubble.SetActive(false);
			}
			bubble.SetActive(true);
			_currentSelectedHero = this;
		}

		public void Grayout()
		{
			// Clones the material so only this icon is desaturated, and hides the name as ???.
			heroHeadImage.material = Instantiate(heroHeadImage.material) as Material;
			heroHeadImage.material.shader = Shader.Find("Custom/UiDesaturate");
			heroHeadImage.material.SetFloat("_Amount", 1);
			heroHeadImage.material.SetFloat("_Contrast", 0.5f);

			bubbleText.text = "???";
		}
			
	}

}
