// Stand-in for UnityEngine.Camera: holds its settings and maps points with a plain orthographic
// projection (camera position and orthographicSize; rotation is ignored). Nothing is rendered.
namespace UnityEngine
{
	public class Camera : Behaviour
	{
		[field: SerializeField] public float orthographicSize { get; set; } = 5f;
		[field: SerializeField] public bool orthographic { get; set; } = true;
		/// <summary>Viewport rectangle, in fractions of the screen.</summary>
		[field: SerializeField] public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		[field: SerializeField] public float depth { get; set; }
		[field: SerializeField] public int cullingMask { get; set; } = -1;
		[field: SerializeField] public RenderTexture targetTexture { get; set; }

		public int pixelWidth
		{
			get { return targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width); }
		}

		public int pixelHeight
		{
			get { return targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height); }
		}

		public Rect pixelRect
		{
			get
			{
				float x = targetTexture != null ? 0f : Screen.width * rect.x;
				float y = targetTexture != null ? 0f : Screen.height * rect.y;
				return new Rect(x, y, pixelWidth, pixelHeight);
			}
		}

		public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

		Vector3 Position { get { return transform != null ? transform.position : Vector3.zero; } }

		/// <summary>
		/// This stub never reads orthographic: points are always mapped with the orthographic
		/// formula, whereas Unity uses a perspective projection, by field of view and distance,
		/// when orthographic is false.
		/// </summary>
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 d = position - Position;
			float h = 2f * orthographicSize;
			return new Vector3(d.x / (h * aspect) + 0.5f, d.y / h + 0.5f, d.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float h = 2f * orthographicSize;
			Vector3 c = Position;
			return new Vector3(c.x + (position.x - 0.5f) * h * aspect, c.y + (position.y - 0.5f) * h, c.z + position.z);
		}

		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			Rect p = pixelRect;
			return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			Rect p = pixelRect;
			return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
		public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

		/// <summary>A ray from the screen point on the camera's plane, looking down +z.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)), Vector3.forward);
		}
	}
}
