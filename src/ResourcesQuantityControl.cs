/*
 * Builds one ResourceQuantityControl for each resource in StaticData.RESOURCES that the user has
 * with capacity above zero. The row is rebuilt on Start and on every user modifier change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Bellanor
{
    public class ResourcesQuantityControl : Control
    {
        public ResourceQuantityControl resourcePrefab;
        public RectTransform content;

        protected override void Start()
        {
            base.Start();

            Game.instance.user.Modifier.onChange += OnModifierChange;

            UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Game.instance.user.Modifier.onChange -= OnModifierChange;
        }

        private void UpdateUI()
        {
            // While inactive, nothing is rebuilt until the next Start or modifier change.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            
            // Old rows are destroyed before the new set is cloned in.
            Utils.DestroyChildren(content);

            foreach (string uid in StaticData.RESOURCES)
            {
                Resource resource = Game.instance.user.FindResourceByUid(uid);
                if (resource != null && resource.Capacity > 0)
                {
                    ResourceQuantityControl r = Clone(resourcePrefab);
                    r.gameObject.name = resource.GetQuantityUiName();
                    r.data = resource;
                    r.SetParent(content);
                }
            }
        }

        private void OnModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }
    }
}
