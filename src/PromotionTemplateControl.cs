/*
 * Renders a promotion into a template's images, texts and buttons whenever the
 * PromotionTemplateData on the same object reports a change. Images load from the web and appear
 * only when the load succeeds. Texts come from promotion.getText by index. Each button runs its
 * matching promotion action, which either opens a URL or creates and shows a view.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PromotionTemplateControl : Control
    {
        public RawImage[] images;
        public TMPro.TextMeshProUGUI[] texts;
        public Button[] actions;

        PromotionTemplateData _pTemplateData;

        protected Promotion promotion 
        { 
            get { return _pTemplateData != null ? _pTemplateData.promotion : null; } 
        }


        protected override void Awake()
        {
            base.Awake();
            
            _pTemplateData = GetComponent<PromotionTemplateData>();
            // GetComponent must find a PromotionTemplateData on this object, or the += throws; the
            // handler is removed again in OnDestroy.
            _pTemplateData.onChange += OnPromotionChange;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _pTemplateData.onChange -= OnPromotionChange;
        }

        void OnPromotionChange()
        { 
            UpdateUI();             
        }


        protected virtual void UpdateUI()
        {
            if (promotion != null)
            {
                // The arrays are matched by index, so the promotion needs at least as many images
                // and actions as this template has slots.
                for (int i = 0; i < images.Length; i++)
                {
                    // Copied to a loop-local so that each load callback updates its own image
                    // rather than the one i points to later.
                    RawImage image = images[i];
                    // The image stays hidden until its texture arrives, and a load error leaves it
                    // hidden.
                    image.enabled = false;

                    var assetLoader = new WebAssetLoader();
                    assetLoader.Load(promotion.images[i] as string, (www =>
                    {
                        if (string.IsNullOrEmpty(www.error))
                        {
                            image.enabled = true;
                            image.texture = www.texture;
                        }
                    }));
                }

                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].text = promotion.getText(i);
                }

                for (int i = 0; i < actions.Length; i++)
                {
                    var action = promotion.actions[i];
                    actions[i].onClick.AddListener(() => ExecuteAction(action));
                }
            }
        }

        protected void ExecuteAction(PromotionAction action)
        {
            // action.id is cast to the enum; ids that match neither case do nothing.
            PromotionAction.Action eAction = (PromotionAction.Action) action.id;
            switch (eAction)
            {
                case PromotionAction.Action.OpenWebpage:
                    OpenUrl(action.data);
                    break;

                case PromotionAction.Action.OpenMenu:
                    OpenMenu(action.data);
                    break;
            }
        }

        protected void OpenUrl(string url)
        {
            Application.OpenURL(url);
        }

        void OpenMenu(string data)
        {
            // data is a type name resolved by Type.GetType, and a view of that type is then
            // created and shown.
            View newView = Game.instance.views.ViewCreate(Type.GetType(data));
            newView.ViewShow();
        }
    }
}
