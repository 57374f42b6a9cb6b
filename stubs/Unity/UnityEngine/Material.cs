// Stand-in for UnityEngine.Material and UnityEngine.Shader: they hold their values; nothing is drawn.
using System.Collections.Generic;
using System.Collections.Immutable;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

		public Shader() { }

		/// <summary>The shader of that name (one object per name).</summary>
		public static Shader Find(string name)
		{
			Shader shader;
			if (!s_Found.TryGetValue(name, out shader))
			{
				shader = new Shader();
				shader.name = name;
				s_Found[name] = shader;
			}
			return shader;
		}

		public static void WarmupAllShaders() { }
	}

	public class Material : Object
	{
		// Immutable, so that the shallow copy Instantiate makes of a material never shares changes with it.
		ImmutableDictionary<string, object> _properties = ImmutableDictionary<string, object>.Empty;

		public Shader shader { get; set; }
		public Texture mainTexture { get; set; }
		public Vector2 mainTextureOffset { get; set; }
		public Vector2 mainTextureScale { get; set; } = Vector2.one;

		public Material() { }
		public Material(Shader shader) { this.shader = shader; }

		/// <summary>A copy of the source: shader, name, textures and every property.</summary>
		public Material(Material source)
		{
			name = source.name;
			CopyPropertiesFromMaterial(source);
		}

		/// <summary>The "_Color" property; white until set.</summary>
		public Color color
		{
			get { return HasProperty("_Color") ? GetColor("_Color") : Color.white; }
			set { SetColor("_Color", value); }
		}

		public bool HasProperty(string name) { return _properties.ContainsKey(name); }

		public void SetFloat(string name, float value) { _properties = _properties.SetItem(name, value); }
		public void SetColor(string name, Color value) { _properties = _properties.SetItem(name, value); }
		public void SetVector(string name, Vector4 value) { _properties = _properties.SetItem(name, value); }

		public float GetFloat(string name) { object v; return _properties.TryGetValue(name, out v) && v is float f ? f : 0f; }
		public Color GetColor(string name) { object v; return _properties.TryGetValue(name, out v) && v is Color c ? c : default(Color); }
		public Vector4 GetVector(string name) { object v; return _properties.TryGetValue(name, out v) && v is Vector4 x ? x : default(Vector4); }

		public void CopyPropertiesFromMaterial(Material mat)
		{
			shader = mat.shader;
			mainTexture = mat.mainTexture;
			mainTextureOffset = mat.mainTextureOffset;
			mainTextureScale = mat.mainTextureScale;
			_properties = mat._properties;
		}
	}
}
