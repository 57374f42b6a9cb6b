/*
 * Holds a discipline's icon and level text, and clears the sprite on shutdown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class WorkerDisciplineControl : Control
    {
        public Image disciplineImage;
        public TextMeshProUGUI disciplineLevel;

		// Lifecycle

		protected override void Initialize()
		{
            base.Initialize();
        }

		protected override void Shutdown()
		{
            base.Shutdown();

            disciplineImage.sprite = null;
		}
	}
}
