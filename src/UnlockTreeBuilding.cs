/*
 * One building card in the unlock tree. It shows the building, adds hero and worker head icons
 * beneath it, and can grey itself out. It can also show an arrow to the next building, optionally
 * labelled with a level.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class UnlockTreeBuilding : MonoBehaviour 
	{
		public TextMeshProUGUI buildingName;
		public Image image;
		public GameObject heroPrefab;
		public GameObject workerPrefab;
		public GameObject unlockTreeArrow;
		public GameObject arrowLevelRoot;
		public TextMeshProUGUI arrowLevelText;
		
		/// <summary>
		/// Heroes and workers share this counter, so each new icon of either kind is shifted 0.5
		/// units further along x than the last. For example, the third icon moves 1.0.
		/// </summary>
		int _numHeroUnlock = 0;

		public void AddUnlockHero(string headName, string name, bool locked)
		{
			AddUnlockInternal(heroPrefab, headName, name, locked);
		}

		public void AddUnlockWorker(string headName, string name, bool locked)
		{
			AddUnlockInternal(workerPrefab, headName, name, locked);
		}

		void AddUnlockInternal(GameObject objectPrefab, string headName, string name, bool locked)
		{
			// The prefab must carry an UnlockTreeHero component.
			UnlockTreeHero unlockTreeHero = (Instantiate(objectPrefab) as GameObject).GetComponent<UnlockTreeHero>();
			unlockTreeHero.transform.SetParent(transform, false);
			unlockTreeHero.heroHeadImage.sprite = Game.instance.assets.GetTexture(headName + "_head");
			unlockTreeHero.gameObject.SetActive(true);

			unlockTreeHero.transform.Translate(0.5f * _numHeroUnlock++, 0, 0);

			unlockTreeHero.bubbleText.text = name;
			if(locked)
			{
				unlockTreeHero.Grayout();
			}
		}

		public void Grayout()
		{
			// Clones the material first so that desaturating this card does not change every image
			// sharing that material.
			image.material = Instantiate(image.material) as Material;
			image.material.shader = Shader.Find("Custom/UiDesaturate");
			image.material.SetFloat("_Amount", 1);
			image.material.SetFloat("_Contrast", 0.5f);

			buildingName.gameObject.SetActive(false);
		}

		public void SetArrowEnbale(int level = -1)
		{
			unlockTreeArrow.SetActive(true);
			// A level of -1 shows the arrow without a level label.
			if(level != -1)
			{
				arrowLevelRoot.SetActive(true);
				arrowLevelText.text = level.ToString();
			}
		}

	}

}
