/*
 * Drives the clickable bubble that shows a module's collectable resource. Assigning module
 * resolves the resource and the module's bin by id, then subscribes to their quantity changes.
 * Those changes, and changes to the user's modifier, feed QuantityOnChange, which fades the bubble
 * in or out, sets its transparency and plays a store effect when the bin shrinks. A click sends a
 * StoreResource server command for the whole bin, and visibility toggles the collider and the
 * first child together.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class ModuleResourceBubble : InputBehaviour
    {
    	/// <summary>
    	/// Alpha used while a bin holds something but is below capacity; a full bin is drawn
    	/// opaque.
    	/// </summary>
    	const float _transparancy = .35f;
        BoxCollider2D _collider;
        private bool _isVisible =false;
        private ServerCommand _command;
        /// <summary>
        /// Quantity seen at the last change, used to measure how much has left the bin.
        /// </summary>
        private long _lastQuantity;
        private Resource _resource;
        private string _fadeInAnim = "BubbleResourceIn";
        private string _idleAnim = "BubbleResourceIdle";
        private string _fadeOutAnim = "BubbleResourceOut";
        Animation _animation;
        Bin _bin;
        private SpriteRenderer _bubbleSprite;
        private Module _module;
        private SpriteRenderer _resourceImage;

        public Action onStoreResource;


        public Module module
        {
            get { return _module; }
            set
            {
                // Unsubscribes from the previous module's bin and resource before switching, so
                // the old handlers stop firing.
                if (_module != null)
                {
                    if (_bin != null)
                    {
                        _bin.Quantity.onChange -= QuantityOnChange;
                    }

                    if (_resource != null)
                    {
                        _resource.Stored.onChange -= QuantityOnChange;
                    }
                }

                _module = value;

                if (_module != null) 
                {
                    // The resource is looked up only once, and later modules reuse it.
                    if (_resource == null)
                    {
                        _resource = Game.instance.user.FindResourceByUid(module.Data.resource);
                    }
        
                    // An empty module id means no bin, and then nothing is subscribed.
                    // SingleOrDefault throws if more than one bin shares the id.
                    _bin = module.Id != string.Empty ? _resource.Bins.SingleOrDefault(x => x.Id == module.Id) : null;

                    if (_bin != null)
                    {
                        _resource.Stored.onChange += QuantityOnChange;
                        _bin.Quantity.onChange += QuantityOnChange;
                    }
                }
            }
        }


        protected override void Start()
        {
            base.Start();

            // Child 0 is the resource icon; isVisible and the store effect also depend on it.
            _resourceImage = transform.GetChild(0).GetComponent<SpriteRenderer>();

            _resourceImage.sprite = Game.instance.assets.GetTexture(module.Data.resource);

            _resourceImage.transform.localScale = new Vector3(1, 1, 1);
            _animation = GetComponent<Animation>();
            _command = new ServerCommand();
            _collider = GetComponent<BoxCollider2D>();
            transform.localScale = new Vector3(0, 0, 1);
        	// This must run after _collider is fetched, because the isVisible setter enables or
        	// disables the collider.
        	isVisible = false;
            Game.instance.user.Modifier.onChange += OnModifierChange;
            _bubbleSprite = GetComponent<SpriteRenderer>();

            // Shows the bubble at once if the bin already holds something.
            InitBin ();
        }


        public void InitBin()
        {
            if (_resource == null || _bin == null)
            {
                return;
            }

            if (_bin.Quantity > 0 && _resource.CanStore())
            {
                FadeIn();
                if (_bin.Quantity != module.Data.capacity)
                {
                    _bubbleSprite.color = new Color (_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, _transparancy);
                    _resourceImage.color = new Color (_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, _transparancy);
                }
            }

            // Baseline for detecting later decreases in QuantityOnChange.
            _lastQuantity = _bin.Quantity.value;
        }
        

        void OnDestroy ()
        {
            // Setting module to null removes both quantity handlers.
            module = null;
            Game.instance.user.Modifier.onChange -= OnModifierChange;
        }


        void OnEnable()
        {
            // Re-evaluates the bubble on re-enable, because QuantityOnChange ignores changes that
            // arrive while the object is inactive.
            if (_resource != null)
            {
                QuantityOnChange(null, null);
            }
        }


        public void FadeIn()
        {
            // When the user cannot collect, there is no fade-in at all and isVisible stays false.
            if(!Game.instance.user.CanCollectResources()){
                return;
            }

            transform.GetChild(0).gameObject.SetActive(true);
            // Coroutines can only start on an active object, so an inactive bubble becomes visible
            // without the fade animation.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(_animation.PlayWithOptions(_fadeInAnim, () =>
                    {
                        _animation.Play(_idleAnim, PlayMode.StopAll);
                    }
                ));
            }

            isVisible = true;
        }


        private void OnModifierChange(object sender, CallbackArg e)
        {
            QuantityOnChange(null, null);
        }


        void QuantityOnChange(object sender, CallbackArg e)
        {
            // Changes are ignored while the object is inactive or has no bin; OnEnable replays
            // this check.
            if (gameObject.activeInHierarchy && _bin != null)
            {
                if (_bin.Quantity > 0 && _resource.CanStore())
                {
                    if (!isVisible)
                    {
                        FadeIn();
                    }
                    else
                    {
                        // If the bubble is already visible, the idle loop just restarts.
                        _animation.Play(_idleAnim, PlayMode.StopAll);
                    }

                    // With capacity 10, a quantity of 4 gives alpha 0.35 and a quantity of 10
                    // gives alpha 1.
                    if (_bin.Quantity != module.Data.capacity)
                    {
                        _bubbleSprite.color = new Color(_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, _transparancy);
                        _resourceImage.color = new Color(_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, _transparancy);
                    }
                    else
                    {
                        _bubbleSprite.color = new Color(_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, 1);
                        _resourceImage.color = new Color(_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, 1);
                    }
                }
                else if (isVisible)
                {
                    if (_bin.Quantity == 0 || !_resource.CanStore())
                    {
                        FadeOut();
                    }
                }

                // A drop from 7 to 0 after storing plays a store effect for 7 units, starting from
                // the icon.
                if (_lastQuantity > _bin.Quantity)
                {
                    Game.instance.fxManager.StoreResource(_resource, transform.GetChild(0), _lastQuantity - _bin.Quantity);
                }

                _lastQuantity = _bin.Quantity.value;
            }
        }


        protected override void OnInputMouseUpAsButton()
        {
            if (_resource.CanStore())
            {
                StoreResource();
            }
        }


        public void StoreResource()
        {
            if(!Game.instance.user.CanCollectResources()){
                return;
            }
            // Skips the request while a previous one is still in flight.
            if (!_command.isInCall)
            {
                // Requests the bin's full current quantity.
                _command.Send(new object[] { "command", "StoreResource", "resource", _resource.Uid, "moduleId", module.Id, "amount", _bin.Quantity.value });

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect, _resource.Uid, eSoundId.eSFX_GenericItemSelect);

                if (onStoreResource != null)
                {
                    Utils.Fire(onStoreResource); 
                }
            }
        }


        public void FadeOut()
        {
            // Setting isVisible to false disables the collider and hides the icon at once, while
            // the fade-out plays on the bubble itself.
            isVisible = false;

            _animation.Play(_fadeOutAnim, PlayMode.StopAll);

            Debug.Assert(transform.childCount > 0, "Resource Bubble broken");

            if (_bubbleSprite != null)
            {
                _bubbleSprite.enabled = true;
            }
        }


        public bool isVisible
        {
            get { return _isVisible; }
            // Needs the collider and child 0 to exist, so it cannot be set before Start has
            // fetched _collider.
            internal set
            {
                _collider.enabled = value;
                transform.GetChild(0).gameObject.SetActive(value);
                _isVisible = value;
            }
        }
    }
}
