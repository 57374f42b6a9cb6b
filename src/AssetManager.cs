using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Bellanor
{
    public class AssetManager : MonoBehaviour
    {
        public static readonly string TextureInvisible = "invisible";
        /// <summary>
        /// Both names hold "invisible", so invalid and invisible lookups return the same sprite.
        /// </summary>
        public static readonly string TextureInvalid = "invisible";
        static readonly string TexturePath = "Textures/";

        /// <summary>
        /// Queued requests run on the main thread in arrival order once their bundle load is done.
        /// </summary>
        public abstract class LoadRequest
        {
            protected AssetBundleRequest _request;

            bool _isCancelled;
            public abstract void Execute();

            public LoadRequest(AssetBundleRequest request)
            {
                _request = request;
            }

            public bool IsCancelled
            {
                get
                {
                    return _isCancelled;
                }
            }

            // Mark that this request has been cancelled. 
            public void Cancel()
            {
                _isCancelled = true;
            }

            /// <summary>
            /// True if the request is ready to be executed.  
            /// False if the asynchronous request is not yet finished. 
            /// </summary>
            /// <returns></returns>
            public bool IsReady()
            {
                return _request.isDone;
            }
        }
        public class ImageLoadRequest : LoadRequest
        {
            protected UnityEngine.UI.Image _image;

            public ImageLoadRequest(AssetBundleRequest request, UnityEngine.UI.Image image)
                : base(request)
            {
                _image = image;
            }

            public override void Execute()
            {
                // The image may have been destroyed while loading; the sprite is set only if it
                // still exists.
                if (!_image.IsDestroyed())
                {
                    _image.sprite = _request.asset as Sprite;
                }
            }
        }

        Queue<LoadRequest> loadRequests = new Queue<LoadRequest>();

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {

        }

        void Update()
        {
            // Requests finish in queue order: an unfinished head blocks later ones even if they
            // are done.
            while (loadRequests.Count != 0)
            {
                LoadRequest newRequest = loadRequests.Peek();

                if (!newRequest.IsReady())
                {
                    // not ready.  wait some more.
                    break;
                }

                // request is ready
                if (!newRequest.IsCancelled)
                {
                    newRequest.Execute();
                }
                loadRequests.Dequeue();
            }
        }

        public Sprite GetTexture(string name)
        {
            return GetTexture(name, TextureInvalid);
        }

        /// <summary>
        /// Lookup order is bundle by name, bundle default, Resources by name, then Resources
        /// default; null only if all four miss.
        /// </summary>
        public Sprite GetTexture(string name, string defaultName)
        {
            Sprite obj = null;

            obj = LoadAsset(name, typeof(Sprite)) as Sprite;
            if (obj != null)
            {
                return obj;
            }

            obj = LoadAsset(defaultName, typeof(Sprite)) as Sprite;
            if (obj != null)
            {
                return obj;
            }

            obj = Resources.Load<Sprite>(TexturePath + name);
            if (obj != null)
            {
                return obj;
            }

            return Resources.Load<Sprite>(TexturePath + defaultName);
        }


        UnityEngine.Object LoadAsset(string name, Type type)
        {
            LoadingReference reference = new LoadingReference();
            reference.LoadImmediate(name, type);
            if (reference.isValid)
            {
                UnityEngine.Object obj = reference.asset;
                // The reference is disposed after taking the asset and the object is still
                // returned.
                reference.Dispose();
                return obj;
            }
            return null;
        }

        public void SetTextureFromSprite(string name, Material matToChange)
        {
            Sprite sprite = null;
            sprite = LoadAsset(name, typeof(Sprite)) as Sprite;

            if (sprite == null)
            {
                sprite = Resources.Load<Sprite>(TexturePath + name);
            }
            SetTextureFromSprite(sprite, matToChange);
        }

        public void SetTextureFromSprite(Sprite s, Material matToChange)
        {
            if (s != null)
            {
                matToChange.mainTexture = s.texture;
                // A packed sprite is part of an atlas, so offset and scale map the material to its
                // rectangle, e.g. a 64x64 rect at (128,0) in a 256x256 texture gives offset
                // (0.5,0) and scale (0.25,0.25).
                if (s.packed)
                {
                    matToChange.mainTextureOffset = new Vector2(s.textureRect.x / s.texture.width, s.textureRect.y / s.texture.height);
                    matToChange.mainTextureScale = new Vector2(s.textureRect.width / s.texture.width, s.textureRect.height / s.texture.height);
                }
            }
            else
                matToChange.mainTexture = Resources.Load<Sprite>(TexturePath + TextureInvalid).texture;
        }

        public Sprite GetInvalidTexture()
        {
            return GetTexture(TextureInvalid);
        }

        public Sprite GetInvisibleTexture()
        {
            return GetTexture(TextureInvisible);
        }

        public TextAsset LoadTextAsset(string name)
        {
            LoadingReference reference = new LoadingReference();
            reference.LoadImmediate(name, typeof(TextAsset));
            TextAsset asset = reference.asset as TextAsset;
            // Unload comes after taking the asset; the text asset is returned in either case.
            reference.Unload();
            return asset;
        }

        public GameObject LoadGameObject(string name)
        {
            return LoadAsset(name, typeof(GameObject)) as GameObject;
        }

        public GameObject CloneGameObject(string name)
        {
            GameObject go = LoadGameObject(name);
            if (go != null)
            {
                return Instantiate(go) as GameObject;
            }
            return null;
        }

        public T CloneGameObject<T>(string name) where T : Component
        {
            GameObject go = LoadGameObject(name);
            if (go != null)
            {
                T component = go.GetComponent<T>();
                // The prefab is checked for the component first, so nothing is instantiated when
                // it lacks one.
                if (component != null)
                {
                    GameObject cGo = Instantiate(go) as GameObject;
                    return cGo.GetComponent<T>();
                }
            }
            return default(T);
        }
    }
}
