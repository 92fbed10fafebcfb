/*
 * Builds a banner mesh once on Awake: a grid of vertices in the XY plane, with its top edge at the
 * pivot running right to width and hanging down to minus height, stitched into two triangles per
 * cell, given bounds padded in depth, and handed to the MeshFilter. OnDestroy frees the mesh.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    // A unit banner's cloth: a flat grid of 10 x 4 cells hanging down from
    // its top edge, built once per banner.
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class Flag : MonoBehaviour
    {
        private const int columns = 10;
        private const int rows = 4;
        private const float waveSize = 0.15f;
        private const float waveLength = 1.6f;

        [SerializeField] private float width = 1.6f;
        [SerializeField] private float height = 1f;

        private Mesh mesh;

        private void Awake()
        {
            // There is one more vertex than cells each way, so 11 x 5 = 55 vertices for the 10 x 4
            // cells, and six triangle indices per cell.
            Vector3[] vertices = new Vector3[(rows + 1) * (columns + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[columns * rows * 6];

            for (int row = 0, i = 0; row <= rows; row++)
            
                for (int column = 0; column <= columns; column++, i++)
                {
                    // Vertices are filled row by row from the top, so row 0 gets v = 1 and the
                    // bottom row gets v = 0. The position takes its x from u, so column 5 of 10
                    // sits at half the width.
                    uvs[i] = new Vector2((float)column / columns, 1 - (float)row / rows);
                    vertices[i] = new Vector3(uvs[i].x * width, -(float)row / rows * height, 0);
                }
            

            for (int row = 0, t = 0; row < rows; row++)
            
                for (int column = 0; column < columns; column++, t += 6)
                {
                    // This is the cell's top-left vertex; adding columns + 1 steps one row down.
                    int i = row * (columns + 1) + column;
                    triangles[t] = i;
                    triangles[t + 1] = i + 1;
                    triangles[t + 2] = i + columns + 1;
                    triangles[t + 3] = i + 1;
                    triangles[t + 4] = i + columns + 2;
                    triangles[t + 5] = i + columns + 1;
                }
            

            mesh = new Mesh
            {
                name = "Flag",
                vertices = vertices,
                uv = uvs,
                triangles = triangles
            };

            mesh.RecalculateNormals();

            // The bounds leave room for the wave's depth, or the culler
            // will throw banners away at the frustum's edge.
            mesh.bounds = new Bounds(
                new Vector3(width * 0.5f, -height * 0.5f, 0),
                new Vector3(width, height, waveSize * width / waveLength * 4f));

            mesh.UploadMeshData(true);
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        private void OnDestroy()
        {
            Destroy(mesh);
        }
    }
}
