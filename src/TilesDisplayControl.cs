/*
 * Lays out an isometric grid of tiles under root. It places currentSize.x by currentSize.y
 * currentTile instances, then nextTile instances for cells that lie inside nextSize but outside
 * the current area. Cell (x, y) steps down-right per x and down-left per y, shifted by a common
 * offset. Tiles accumulate across calls because nothing is cleared.
 */
using UnityEngine;

namespace Bellanor
{
  [ExecuteInEditMode]
  public class TilesDisplayControl : Control
  {
    public GameObject currentTile;
    public GameObject nextTile;
    public RectTransform root;
    public float tileHalfWidth;
    public float tileHalfHeight;

    public Vector2i currentSize { get; set; }
    public Vector2i nextSize { get; set; }

    protected override void Start()
    {
      base.Start();
    }

    public void SpawnTiles()
    {
      Vector3 offsetA = new Vector3(tileHalfWidth, -tileHalfHeight);
      Vector3 offsetB = new Vector3(-tileHalfWidth, -tileHalfHeight);

      // If next is smaller on either axis, it is replaced by current: current (3,3) with next
      // (4,2) produces no next tiles.
      if (nextSize.x < currentSize.x || nextSize.y < currentSize.y)
      {
        nextSize = currentSize;
      }

      float nextXWidth = -(nextSize.y * tileHalfWidth);
      float nextYHeight = -(nextSize.y * tileHalfHeight);
      float nextBXWidth = nextSize.x * tileHalfWidth;
      float nextBYHeight = -(nextSize.x * tileHalfHeight);
      float nextWidth = Mathf.Abs(Mathf.Abs(nextXWidth) - Mathf.Abs(nextBXWidth));
      float nextHeight = Mathf.Abs(Mathf.Abs(nextYHeight) - Mathf.Abs(nextBYHeight));
      float nextCenterHeight = nextYHeight + nextBYHeight;

      // With half sizes 50 and 25 and next (4,2): widths 100 and 200 give 100, heights 50 and 100
      // give 50, the centre height is -150, and the offset is (25, -37.5).
      Vector3 offset = new Vector3(nextWidth - nextHeight - tileHalfWidth / 2, -Mathf.Abs(nextCenterHeight / 4));

      for (int x = 0; x < currentSize.x; x++)
      {
        for (int y = 0; y < currentSize.y; y++)
        {
          GameObject tile = Instantiate(currentTile) as GameObject;
          tile.transform.SetParent(root);
          // The offset is subtracted twice; with the offset above, cell (1,0) lands at (0, 50).
          tile.transform.localPosition = (offsetA * x - offset) + (offsetB * y - offset);
          tile.transform.localScale = Vector3.one;
        }
      }

      for (int x = 0; x < nextSize.x; x++)
      {
        // Columns inside the current width skip rows already covered by current tiles. Current
        // (2,2) with next (3,3) adds y=2 for x=0 and x=1, then y=0..2 for x=2, giving 5 tiles.
        for (int y = (x >= currentSize.x ? 0 : currentSize.y); y < nextSize.y; y++)
        {
          GameObject tile = Instantiate(nextTile) as GameObject;
          tile.transform.SetParent(root);
          tile.transform.localPosition = (offsetA * x - offset) + (offsetB * y - offset);
          tile.transform.localScale = Vector3.one;
        }
      }
    }
  }
}
