/*
 * Gives the Image on this object its own material using the stroke shader and fills it with the
 * color, sampling offset and sprite texture size. The material is created in Start and created
 * again if the Image component changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
    [RequireComponent(typeof(Image))]
    public class UIStroke : MonoBehaviour {

        Image _image;
        Shader _shader;

        public Color color = Color.white;
        public int samplingOffset = 2;

        void Start () {
            _shader = Shader.Find("Bellanor/Stroke");
            _image = GetComponent<Image>();
            _image.material = new Material(_shader);
            UpdateShaderParams();
        }

        void Update () {
            // Comparing with GetComponent catches the Image being replaced; the new one gets a
            // fresh stroke material and parameters.
            if(_image != GetComponent<Image>() ) {
                _image = GetComponent<Image>();
                _image.material = new Material(_shader);
                UpdateShaderParams();
            }
        }

        public void UpdateShaderParams() {
            // Parameters are pushed only when called, such as from Start or after a swap, so later
            // changes to color or samplingOffset require calling this again.
            if(enabled && _image != null) {
                _image.material.SetColor("_Color", color); // replace to preserve sprite alphas
                _image.material.SetFloat("_SamplingOffset", samplingOffset);
                _image.material.SetFloat("_TextureWidth", _image.sprite.texture.width);
                _image.material.SetFloat("_TextureHeight", _image.sprite.texture.height);
            }
        }
    }
}
