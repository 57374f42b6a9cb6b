/*
 * Full-screen reward popup that announces a newly unlocked recipe, showing the item in recipe mode
 * with an intro animation and a sound. Init sets the name and the item and stores a callback. The
 * exit panel closes the window only after the animation has stopped and at least one second has
 * passed. The callback runs on exit or, if it is still stored, from OnDestroy.
 */
using UnityEngine;
using System;
using TMPro;
using UnityEngine.UI;
using JsonFx.Json;
using JsonFx.Serialization;
using JsonFx.Serialization.Resolvers;
using Bellanor;

namespace Bellanor
{
    //--------------------------------------------------------------------------
	public class RecipeUnlockPopupControl : Control
	{
		public RectTransform itemContent;
		public ItemControl itemPrefab;
		public TextMeshProUGUI title;
		public TextMeshPro topText;
		public TextMeshPro itemName;
		public Button exitPanel;
		public Animation anim;
		public AnimationClip clip;

		//----------------------------------------------------------------------
		protected override void Start()
		{
			base.Start();

			title.text = Game.instance.text.GetText("item_level_up_reward_recipe_title");
			topText.text = Game.instance.text.GetText("item_level_up_reward_recipe_top_text");
			exitPanel.onClick.AddListener(OnExit);

			anim.Play(clip.name);
		}
		//----------------------------------------------------------------------
		Action _callback;
		public void Init(string iName, object data, Action callback = null)
		{
			// Shown in upper case; a null iName throws here.
			itemName.text = iName.ToUpper();

			ItemControl itemControl = Clone<ItemControl>(itemPrefab, true);
			itemControl.SetParent(itemContent);
			itemControl.mode = ItemControl.Mode.Recipe;
			itemControl.data = data;
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
            _callback = callback;
		}
		//----------------------------------------------------------------------
		protected override void OnDestroy()
		{
			base.OnDestroy();

			exitPanel.onClick.RemoveListener(OnExit);

			Utils.Fire(_callback);
		}
        //----------------------------------------------------------------------
		void OnExit()
		{
			// Both gates must pass, and a tap that comes earlier is ignored, not queued.
			if(!anim.isPlaying)
			{
				if(canClose)
				{
					Utils.Fire(_callback);
					// Cleared so that the later OnDestroy passes null instead of the same callback
					// again.
					_callback = null;
					WindowManager.instance.RemoveCurrentFullScreenWindow();
				}
			}
        }
        //----------------------------------------------------------------------
        bool canClose = false;
		/// <summary>
		/// Counts down by frame time; canClose becomes true once the timer reaches zero and stays
		/// true after that.
		/// </summary>
		float timer = 1f;
		void Update()
		{
			timer -= Time.deltaTime;

			if(timer <= 0)
			{
                canClose = true;
			}
		}
    }
}
