/*
 * Shows one resource's stored amount as an icon and a number. Pressing on it, or entering it with
 * the left button held, sends a StoreResource command for the resource's total amount. Resource
 * changes tween the number over half a second. The text material switches between full and
 * recharging depending on stored against storage.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Bellanor
{
    public class ResourceQuantityControl : ObjectControl
    {
        public Image resourceImage;
        public TextMeshProUGUI resourceQuantity;

        public Button button;

        public Material resourceRecharging;
        public Material resourceFull;
        
        public FxTarget fxTarget;

        private ServerCommand _command;
        private TextTweener _tweener;

        /// <summary>
        /// The bound data viewed as a Resource, or null if it is of another type.
        /// </summary>
        private Resource _resource
        {
            get { return data as Resource; }
        }
        
        protected override void Start()
        {
            base.Start();

            _command = new ServerCommand();

            fxTarget.SetTargetName(_resource.Uid);
            
            _resource.callbackContext.onChanges += OnResourceChange;
            _tweener = new TextTweener(resourceQuantity, (long)_resource.Stored, "{0}");
            
            resourceImage.sprite = Game.instance.assets.GetTexture(_resource.Uid);
            // Initial material is full when the stored amount is at or above storage.
            resourceQuantity.fontSharedMaterial = (long)_resource.Stored >= _resource.Storage ? resourceFull : resourceRecharging;
        }
        
        public void OnMouseDown()
        {
            if (IsoCamera.currentIsoCam != null)
            {
                // Locks the iso camera, if any, before collecting.
                IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
            }
            
            StoreResource();
        }

        public void OnMouseEnter()
        {
            // Lets the player collect several resources by dragging across them with the left
            // button held.
            if (Input.GetMouseButton(0)) // left mouse
            {
                StoreResource();
            }
        }
        
        public void StoreResource()
        {
            if (!Game.instance.user.CanCollectResources())
            {
                return;
            }

            long amount = _resource.TotalAmount;

            // Sends only when no store command is in flight, the resource can store, and there is
            // a positive amount.
            if (!_command.isInCall && _resource.CanStore() && amount > 0)
            {
                _command.Send(
                    "command", "StoreResource",
                    "resource", _resource.Uid,
                    "amount", amount
                );
                
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect, 
                    _resource.Uid, eSoundId.eSFX_GenericItemSelect);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _resource.callbackContext.onChanges -= OnResourceChange;
        }

        protected override void OnUpdateUI()
        {

        }

        private void OnResourceChange(object sender, CallbackArgs e)
        {
            // Switches to recharging at once when below storage; otherwise keeps the current
            // material until the tween ends.
            resourceQuantity.fontSharedMaterial = (long) _resource.Stored < _resource.Storage ? resourceRecharging : resourceQuantity.fontSharedMaterial;

            _tweener.TweenTo((long)_resource.Stored, 0.5, TweenerEasing.Linear, () =>
            {
                if (resourceQuantity != null) // sometimes after tweener has stopped, this object may have been destroyed already
                {
                    // Full is applied only when the stored amount reaches storage and the tween
                    // has landed on it.
                    resourceQuantity.fontSharedMaterial = (long) _resource.Stored >= _resource.Storage &&
                                                          (long) _resource.Stored == _tweener.Current
                        ? resourceFull
                        : resourceRecharging;                    
                }
            });
        }

        protected override void OnEnable()
        {
            // Resets the icon scale to one each time the control is enabled.
            resourceImage.transform.localScale = Vector3.one;
            base.OnEnable();
        }
    }
}
