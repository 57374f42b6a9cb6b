/*
 * Builds a four-corner quad from the sibling BoxCollider2D's rectangle and sends it to the sibling
 * CanvasRenderer. The quad is drawn with a copy of the base material, textured by the sibling
 * SpriteRenderer's sprite. Start, OnEnable and Update all route into CreateVertices. Update
 * rebuilds only when zoom or offset differ from the values recorded at the end of the last
 * rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class BoxColliderToCanvas : MonoBehaviour
	{
		public Material baseMaterial;
		public Vector2 zoom = Vector2.one;
		public Vector2 offset = Vector2.zero;
	
		/// <summary>
		/// Zoom and offset as of the last rebuild; Update compares against them so the quad is not
		/// rebuilt every frame.
		/// </summary>
		private Vector2 _lastFrameScale;
		private Vector2 _lastFrameOffset;
	
		private void Start()
		{
			CreateVertices();
		}

		void Update()
		{
			// Only zoom and offset are watched here, so a change to the collider's size or to the
			// sprite does not trigger a rebuild by itself.
			if (_lastFrameOffset != offset || _lastFrameScale != zoom) {
				CreateVertices();
			}
		}
	
		void OnEnable()
		{
			CreateVertices();
		}
	
		private void CreateVertices()
		{
			BoxCollider2D collider = GetComponent<BoxCollider2D>();
			if (collider == null)
				return;
		
			List <UIVertex> vertices = new List <UIVertex>();
			Vector2 [] polyUV = new Vector2 [4];
		
			float halfWidth = collider.size.x / 2.0f;
			float halfHeight = collider.size.y / 2.0f;
		
			// Corners run top-right, bottom-right, bottom-left, top-left around the collider's
			// center; e.g. size (2,1) at center (0,0) gives (1,0.5), (1,-0.5), (-1,-0.5),
			// (-1,0.5).
			Vector2 [] poly = new Vector2 [4];
			poly[0] = collider.center + new Vector2(+halfWidth, +halfHeight);
			poly[1] = collider.center + new Vector2(+halfWidth, -halfHeight);
			poly[2] = collider.center + new Vector2(-halfWidth, -halfHeight);
			poly[3] = collider.center + new Vector2(-halfWidth, +halfHeight);
		
			// UVs follow the same corner order and span 0 to zoom, so zoom (2,2) covers the
			// texture twice along each axis when the texture wraps.
			polyUV [0] = new Vector2 (zoom.x, zoom.y);
			polyUV [1] = new Vector2 (zoom.x, 0f);
			polyUV [2] = new Vector2 (   0f,    0f);
			polyUV [3] = new Vector2 (   0f, zoom.y);
		
			SpriteRendererLoader loader = GetComponent<SpriteRendererLoader>();
			// Runs before render.sprite is read below, whose texture and rect the material and UVs
			// depend on.
			loader.LoadImmediate();
		
			SpriteRenderer render = GetComponent<SpriteRenderer>();

			// A new material copy is made on every rebuild, so setting mainTexture does not change
			// baseMaterial itself.
			Material finalMaterial = Material.Instantiate(baseMaterial) as Material;
			finalMaterial.mainTexture = render.sprite.texture;
		
			for (int i = 0; i < 4; i++) {
				UIVertex vertex;
				vertex = new UIVertex();
				vertex.position = poly[i];
			
				if (render.sprite.packed) {
					// For an atlas-packed sprite the UVs are squeezed into its sub-rectangle: a
					// 64x32 rect at (128,0) in a 256x256 texture gives bounds (0.25,0.125) and
					// base offset (0.5,0), so corner UV (1,1) maps to (0.75,0.125).
					Vector2 atlasUVBounds = new Vector2(render.sprite.textureRect.width / render.sprite.texture.width,
					                                    render.sprite.textureRect.height / render.sprite.texture.height);
				
					Vector2 baseOffset = new Vector2(render.sprite.textureRect.x / render.sprite.texture.width, 
					                                 render.sprite.textureRect.y / render.sprite.texture.height);
				
					Vector2 localUV = Vector2.Scale(polyUV[i], atlasUVBounds) + baseOffset;
				
					// The offset is scaled by the same bounds, so an offset of 1 moves by one
					// whole sprite width inside the atlas.
					vertex.uv0 = localUV + Vector2.Scale(offset, atlasUVBounds);
				} else {
					vertex.uv0 = polyUV[i] + offset;
				}
				
				vertices.Add(vertex);
			}
		
			CanvasRenderer canvasRenderer = GetComponent<CanvasRenderer>();
			canvasRenderer.Clear();
			canvasRenderer.SetVertices(vertices);
			canvasRenderer.SetMaterial(finalMaterial, null);
		
			// Recorded only after a full rebuild; the early return on a missing collider leaves
			// these unchanged, so Update keeps calling in while they differ.
			_lastFrameScale = zoom;
			_lastFrameOffset = offset;
		}
	}
}
