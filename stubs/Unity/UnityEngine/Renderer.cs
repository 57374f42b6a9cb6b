// Stand-in for UnityEngine.Renderer and its kinds (SpriteRenderer, MeshRenderer, ParticleSystemRenderer).
// They hold their materials, sprite, colour and sorting; there is no renderer. [SerializeField] marks what
// Instantiate copies, as Unity would.
namespace UnityEngine
{
	public class Renderer : Component
	{
		[SerializeField] Material[] _materials = new Material[0];
		bool _instanced;

		[field: SerializeField] public bool enabled { get; set; } = true;
		[field: SerializeField] public int sortingOrder { get; set; }
		[field: SerializeField] public string sortingLayerName { get; set; } = "Default";

		public Material sharedMaterial
		{
			get { return _materials.Length > 0 ? _materials[0] : null; }
			set { _materials = new Material[] { value }; _instanced = false; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])_materials.Clone(); }
			set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; _instanced = false; }
		}

		/// <summary>
		/// This renderer's own material: on first read, a copy of the shared one (a blank one when
		/// there is none), which then becomes the shared one, as Unity does.
		/// </summary>
		public Material material
		{
			get
			{
				if (!_instanced)
				{
					Material shared = sharedMaterial;
					Material own = shared != null ? new Material(shared) : new Material();
					if (shared != null) own.name = shared.name + " (Instance)";
					if (_materials.Length == 0) _materials = new Material[1];
					_materials[0] = own;
					_instanced = true;
				}
				return _materials[0];
			}
			set { sharedMaterial = value; _instanced = true; }
		}
	}

	public class SpriteRenderer : Renderer
	{
		[field: SerializeField] public Sprite sprite { get; set; }
		[field: SerializeField] public Color color { get; set; } = Color.white;
	}

	public class MeshRenderer : Renderer
	{
	}

	public class ParticleSystemRenderer : Renderer
	{
	}
}
