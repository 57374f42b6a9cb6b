// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Sprite: sizes and rectangles, no pixels.
namespace UnityEngine
{
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D() { }
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public class RenderTexture : Texture
	{
		public int depth { get; set; }

		public RenderTexture() { }
		public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
		{
			return new RenderTexture(width, height, depthBuffer);
		}

		public static void ReleaseTemporary(RenderTexture temp) { }
	}

	public class Sprite : Object
	{
		Texture2D _texture;

		public Rect rect { get; set; }
		public Rect textureRect { get; set; }
		public Vector2 pivot { get; set; }
		/// <summary>True when the sprite sits in an atlas (textureRect is then its place in it).</summary>
		public bool packed { get; set; }

		/// <summary>The texture it is cut from; a blank one of the sprite's size when none was given.</summary>
		public Texture2D texture
		{
			get
			{
				if (_texture == null)
				{
					_texture = new Texture2D((int)rect.width, (int)rect.height);
					_texture.name = name;
				}
				return _texture;
			}
			set { _texture = value; }
		}
	}
}
