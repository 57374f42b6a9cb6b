/*
 * Applies a glow shader to a UI Image or a SpriteRenderer on the same object, in play mode and in
 * the editor. The sampling type picks one of four shared shaders. UpdateShader replaces the
 * material this component owns. UpdateShaderParams pushes the public settings into that material
 * on every frame. Update rebuilds the material only when the displayed sprite or the sampling type
 * changes. Enabling or disabling the component releases the owned material and clears the cached
 * sprite, so the next Update rebuilds it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Bellanor {
    [ExecuteInEditMode]
    public class UIGlow : MonoBehaviour {

        /// <summary>
        /// Re-fetched in OnDisable and UpdateShader; when both components exist, the Image is
        /// preferred by the material and sprite properties.
        /// </summary>
        Image _image;
        SpriteRenderer _spriteRenderer;
        /// <summary>
        /// The sprite the current material was built for; Update compares it with the live sprite
        /// to detect a change.
        /// </summary>
        Sprite _sprite;

        public Color color = Color.white;

        [Range(1, 10)] public float samplingOffset = 2;
        [Range(0, 10)] public float intensity = 1;
        [Range(-1, 1)] public float brightness = 0;
        [Range(-1, 3)] public float saturation = 0;
        [Range(-1, 3)] public float contrast = 0;
        [Range(0, 1)] public float alpha = 1;

        public enum SamplingType {None, Cross, _3x3, _5x5};
        public SamplingType samplingType = SamplingType.Cross;

        public bool innerGlow = true;
        public bool outerGlow = true;

        /// <summary>
        /// The sampling type the current material was built for, so Update can tell when the
        /// inspector value changes.
        /// </summary>
        SamplingType _oldSamplingType;

        /// <summary>
        /// The only material this component creates and destroys; any other material assigned to
        /// the renderer is never destroyed here.
        /// </summary>
        Material _createdMaterial;

        public bool overlay = false;

        public bool cached = false;

        /// <summary>
        /// Multiplies the sprite texture size sent to the shader, e.g. a 256-pixel-wide texture
        /// with scale 2 gives _TextureWidth 512; setting it pushes parameters at once.
        /// </summary>
        float _scale = -1;

        public float scale {
            get {
                return _scale;
            }
            set {
                _scale = value;
                UpdateShaderParams();
            }
        }

        /// <summary>
        /// Built lazily on first access and shared by every UIGlow instance, so Shader.Find runs
        /// once per shader name.
        /// </summary>
        static Dictionary<string, Shader> _shaders;
        public static Dictionary<string, Shader> shaders {
            get {
                if(_shaders == null) {
                    _shaders = new Dictionary<string, Shader>();

                    _shaders.Add("Sprites/Default", Shader.Find("Sprites/Default"));
                    _shaders.Add("Bellanor/Glow_cross", Shader.Find("Bellanor/Glow_cross"));
                    _shaders.Add("Bellanor/Glow_3x3", Shader.Find("Bellanor/Glow_3x3"));
                    _shaders.Add("Bellanor/Glow_5x5", Shader.Find("Bellanor/Glow_5x5"));
                }

                return _shaders;
            }
        }

        void Start() {
            UpdateShader();
            UpdateShaderParams();
        }

        /// <summary>
        /// Reuses the disable path to reset state: components are re-fetched, the cached sprite is
        /// cleared and the owned material is released.
        /// </summary>
        void OnEnable() {
            OnDisable();
        }

        Material material {
            get {
                if(_image != null) {return _image.material;}
                if(_spriteRenderer != null) {return _spriteRenderer.material;}
                return null;
            }
            set {
                if(_image) {_image.material = value;}
                if(_spriteRenderer) {
                    // A SpriteRenderer gets a fresh default-sprite material that becomes the owned
                    // one, so ReleaseMaterial can destroy it later; an Image just receives null.
                    if(value == null) {
                        _createdMaterial = new Material(shaders["Sprites/Default"]);
                        _spriteRenderer.material = _createdMaterial;
                    } else {
                        _spriteRenderer.material = value;
                    }
                }
            }
        }

        Sprite sprite {
            get {
                if(_image != null) {return _image.sprite;}
                if(_spriteRenderer != null) {return _spriteRenderer.sprite;}
                return null;
            }
        }

        void Update() {

            // Rebuilding only on these changes avoids allocating a new material every frame.
            if(_sprite != sprite || _oldSamplingType != samplingType) {
                UpdateShader();
            }

            UpdateShaderParams();
        }

        void OnDisable() {
            _image = GetComponent<Image>();
            _spriteRenderer = GetComponent<SpriteRenderer>();
            _sprite = null;
            ReleaseMaterial();
            material = null;
        }

        void ReleaseMaterial() {
            if(_createdMaterial != null) {
                // Destroy is deferred and only valid in play mode; under ExecuteInEditMode the
                // editor needs DestroyImmediate.
                if(Application.isPlaying) {
                    Destroy(_createdMaterial);
                } else {
                    DestroyImmediate(_createdMaterial);
                }
                _createdMaterial = null;
            }
        }

        string shaderName {
            get {

                switch(samplingType) {
                    case SamplingType.None: 
                    default: return "Sprites/Default";
                    case SamplingType.Cross: return "Bellanor/Glow_cross";
                    case SamplingType._3x3: return "Bellanor/Glow_3x3";
                    case SamplingType._5x5:
                    // On the macOS players and editor, 5x5 sampling falls back to the 3x3 shader.
                    if(Application.platform == RuntimePlatform.OSXWebPlayer ||
                       Application.platform == RuntimePlatform.OSXPlayer ||
                       Application.platform == RuntimePlatform.OSXEditor
                      ) {
                        return "Bellanor/Glow_3x3";
                    } else {
                        return "Bellanor/Glow_5x5";
                    }
                }
            }
        }

        public void UpdateShader() {
            _image = GetComponent<Image>();
            _spriteRenderer = GetComponent<SpriteRenderer>();
           _sprite = sprite;
            _oldSamplingType = samplingType;

            // The previous owned material is destroyed before the new one is created, so repeated
            // rebuilds do not pile up materials.
            ReleaseMaterial();
            _createdMaterial = new Material(shaders[shaderName]);
            material = _createdMaterial;
        }

        public void UpdateShaderParams() {
            if(material != null && sprite != null) {

                // With no sampling, plain white is used so the default sprite shader draws the
                // sprite untinted.
                if(samplingType == SamplingType.None) {
                    material.SetColor("_Color", Color.white); // replace to preserve sprite alphas
                } else {
                    material.SetColor("_Color", color); // replace to preserve sprite alphas
                }
                material.SetFloat("_Intensity", intensity);
                material.SetFloat("_Brightness", brightness);
                // Contrast and saturation are offset by one, so their inspector ranges of -1 to 3
                // reach the shader as 0 to 4; the default of 0 is sent as 1.
                material.SetFloat("_Contrast", contrast + 1);
                material.SetFloat("_Saturation", saturation + 1);
                material.SetFloat("_Alpha", alpha);

                material.SetFloat("_SamplingOffset", samplingOffset);
                material.SetFloat("_Inner", innerGlow ? 1f : 0f);
                material.SetFloat("_Outer", outerGlow ? 1f : 0f);
                material.SetFloat("_Overlay", overlay ? 1f : 0f);

                material.SetFloat("_TextureWidth", sprite.texture.width * scale);
                material.SetFloat("_TextureHeight", sprite.texture.height * scale);
            }
        }

        public void SetDirty() {
            UpdateShader();
            UpdateShaderParams();
        }

        /// <summary>
        /// Copies appearance settings only, not scale, and does not rebuild; a changed sampling
        /// type is picked up by the next Update.
        /// </summary>
        public void CopyGlow(UIGlow glow) {
            color = glow.color;
            samplingOffset = glow.samplingOffset;
            intensity = glow.intensity;
            brightness  = glow.brightness;
            saturation = glow.saturation;
            contrast = glow.contrast;
            alpha = glow.alpha;
            samplingType = glow.samplingType;
            innerGlow = glow.innerGlow;
            outerGlow = glow.outerGlow;
            overlay = glow.overlay;
            cached = glow.cached;
        }
    }
}
