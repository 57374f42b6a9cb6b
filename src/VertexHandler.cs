/*
 * Edit-mode tool that turns the parent's PolygonCollider2D outline into a filled mesh with
 * draggable handles. OnEnable creates one handle object per polygon point plus one at the centre,
 * then builds a triangle fan from the centre, outward normals and UVs. Every frame, Update copies
 * the handle positions back into the vertices and pushes the rim out along the stored normals, and
 * OnDisable destroys the handles. Handles and vertices share indices, so both must keep the order
 * in which they were created.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

[ExecuteInEditMode]
public class VertexHandler : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] verts;
    private GameObject[] handles;
    void OnEnable()
    {
        mesh = new Mesh();

        Vector2[] points = GetComponentInParent<PolygonCollider2D>().points;

        int vc = points.Length;

        // The extra vertex is for the centre point
        verts = new Vector3[vc + 1];
        handles = new GameObject[vc + 1];
        Vector3 origin;
        origin = new Vector3();
        
        int temp = 0;
        foreach (Vector2 t in points)
        {
            var handleObj = new GameObject("handle");
            handleObj.transform.parent = this.transform;
            handleObj.transform.localPosition = t;
            handleObj.tag = "handle";
            handles[temp] = handleObj;

            verts[temp++] = new Vector3(t.x, t.y);
            origin += verts[temp - 1];
        }

        // The centre is the plain average of the polygon points.
        origin /= points.Length;

        int index = points.Length;
        verts[index] = origin;

        var orignObj = new GameObject("handle");
        orignObj.transform.parent = this.transform;
        orignObj.transform.localPosition = origin;
        orignObj.tag = "handle";
        handles[index] = orignObj;

        // Create a new list of ints to contain the triangle data
        List<int> tris = new List<int>();

        // Starting from origin create triangles for each remaining gap in the circle

        temp = 0;
        // With 4 points, index is 4 and this loop gives the triangles (4,1,0), (4,2,1) and
        // (4,3,2); the closing triangle (4,0,3) is added below.
        while (temp < index-1)
        {
            tris.Add(index);
            tris.Add(temp + 1);
            tris.Add(temp);

            temp++;
        }

        tris.Add(index);
        tris.Add(0);
        tris.Add(index - 1);


        // Update the mesh

        GetComponent<MeshFilter>().mesh = mesh;
        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();

        // For each vertex, get its position normalized, then add and normalize the average
        Vector3[] norms = new Vector3[index + 1];

        temp = 0;
        while (temp < index)
        {
            Vector3 before, after;

            if (temp == 0)
            {
                // The first and last rim points wrap around and use each other as neighbours.
                before = (verts[index-1] - verts[0]).normalized;
                after = (verts[temp + 1] - verts[0]).normalized;
            }

            else if (temp == index - 1)
            {
                before = (verts[temp - 1] - verts[temp]).normalized;
                after = (verts[0] - verts[temp]).normalized;
            }

            else
            {
                before = (verts[temp - 1] - verts[temp]).normalized;
                after = (verts[temp + 1] - verts[temp]).normalized;
            }

            // Averaging the directions to both neighbours gives the corner bisector; it is zero if
            // the neighbours lie exactly opposite each other.
            Vector3 normal = (before + after) / 2;
            normal = normal.normalized;

            Vector3 direction = verts[temp] - origin;
            // At a convex corner the bisector points inward, so it is flipped to face away from
            // the centre.
            bool invert = Vector3.Dot(normal, direction) < 0;
            if (invert)
            {
                normal.Scale(new Vector3(-1, -1, -1));
            }

            // The centre vertex's normal is never set and stays zero.
            norms[temp] = normal;
            temp++;
        }

        // Update normals in mesh
        mesh.normals = norms;

        // UV
        Vector2[] uvs = new Vector2[index + 1];
        uvs[index] = (new Vector2(0.5f, 0.5f));

        temp = 0;
        while (temp < index)
        {
            Vector2 uvDirection = new Vector2((verts[temp].x*10), (verts[temp].y*10));
            uvs[temp] = uvDirection + uvs[index];
            uvs[temp].x = Mathf.Clamp(uvs[temp].x,0,1);
            uvs[temp].y = Mathf.Clamp(uvs[temp].y,0,1);
            // Maps the local position around (0.5, 0.5) with a scale of 0.396, so a point at (1,
            // 0) gets UV (0.896, 0.5).
            Vector3 mapping = verts[temp]*(0.33f + 0.066f) + (new Vector3(0.5f, 0.5f, 0.5f));
            uvs[temp] = mapping;
            temp++;
        }

        mesh.uv = uvs;
    }

    void OnDisable()
    {
        foreach (GameObject i in handles)
        {
            // DestroyImmediate is used because the component also runs in edit mode.
            DestroyImmediate(i);
        }
    }

    void Update()
    {
        // Handles are matched to vertices by the order in which they were created in OnEnable.
        for (int i = 0; i < verts.Length; i++)
        {
            // Reloading the vertices from the handles every frame stops the rim offset below from
            // building up.
            verts[i] = handles[i].transform.localPosition;
        }

        mesh.vertices = verts;
        mesh.RecalculateBounds();

        // Rim vertices, but not the centre, are pushed 0.05 along the normals set in OnEnable,
        // which are never recalculated.
        for (int i = 0; i < verts.Length-1; i++)
        {
            verts[i] += mesh.normals[i] * 0.05f;
        }

        mesh.vertices = verts;
        mesh.RecalculateBounds();
    }
}
