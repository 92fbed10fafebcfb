using UnityEngine;
using UnityEngine.Rendering;

namespace ChainmailAndLead
{
    /// <summary>
    /// A fixed ring of decal quads recycled oldest first, shared by every source that wants
    /// short-lived marks (bullet rings, grenade rings) so placing one allocates nothing. The atlas
    /// splits into four cells of one mesh each, built at construction - switching which mark goes
    /// down is just a <c>MeshFilter.sharedMesh</c> reference swap.
    /// </summary>
    public class DecalRing
    {
        /// <summary>
        /// Lifts each mark off its surface along the normal so the two do not z-fight.
        /// </summary>
        private const float surfaceOffset = 0.02f;

        private readonly MeshRenderer[] quads;
        private readonly MeshFilter[] filters;
        private readonly Mesh[] cells;
        private int next;

        public DecalRing(string name, Material material, int count, Transform parent)
        {
            cells = new Mesh[4];
            for (int i = 0; i < 4; i++)
            {
                // Cell 0 is u 0, v 0.5 (top left). Cell 1 is top right, cell 2 bottom left at v 0,
                // and cell 3 bottom right.
                cells[i] = BuildQuad((i % 2) * 0.5f, i < 2 ? 0.5f : 0f);
            }

            quads = new MeshRenderer[count];
            filters = new MeshFilter[count];
            for (int i = 0; i < count; i++)
            {
                GameObject quad = new GameObject(name);
                quad.transform.SetParent(parent, false);
                filters[i] = quad.AddComponent<MeshFilter>();
                quads[i] = quad.AddComponent<MeshRenderer>();
                quads[i].sharedMaterial = material;
                quads[i].shadowCastingMode = ShadowCastingMode.Off;
                quads[i].receiveShadows = false;
                // Quads start hidden and show only once placed, so a slot never used draws
                // nothing.
                quad.SetActive(false);
            }
            next = 0;
        }

        /// <summary>
        /// cell must be 0 to 3. Once every quad has been used, the oldest mark is moved to the new
        /// spot.
        /// </summary>
        public void Place(Vector3 point, Vector3 normal, float size, int cell)
        {
            Transform quad = quads[next].transform;
            quad.SetPositionAndRotation(
                point + normal * surfaceOffset,
                Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            quad.localScale = new Vector3(size, size, 1f);
            filters[next].sharedMesh = cells[cell];
            quads[next].gameObject.SetActive(true);

            // Wraps after the last quad. With 8 quads, the ninth Place reuses quad 0.
            next = (next + 1) % quads.Length;
        }

        /// <summary>
        /// A unit quad facing -Z whose UVs cover one cell, u..u+0.5 and v..v+0.5; it is rotated and
        /// scaled at placement.
        /// </summary>
        private static Mesh BuildQuad(float u, float v)
        {
            Mesh m = new Mesh { name = "DecalQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f),
                new Vector3(0.5f, -0.5f),
                new Vector3(-0.5f, 0.5f),
                new Vector3(0.5f, 0.5f),
            };
            m.uv = new[]
            {
                new Vector2(u, v),
                new Vector2(u + 0.5f, v),
                new Vector2(u, v + 0.5f),
                new Vector2(u + 0.5f, v + 0.5f),
            };
            // Both triangles run clockwise as seen from -Z, the side Unity draws as the front.
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.RecalculateBounds();
            return m;
        }
    }
}
