using UnityEngine;
using UnityEngine.Rendering;

namespace ChainmailAndLead
{
    // A background crowd that is not simulated. Each block of the crowd data
    // is laid out as ranks and files of soldiers, set on the terrain once
    // when the component is enabled, and the whole crowd is drawn with a
    // single instanced call that reads the soldiers from a GPU buffer.
    public class FakeCrowd : MonoBehaviour
    {
        [SerializeField] CrowdData data;
        [SerializeField] Terrain terrain;

        // Random numbers reserved per soldier for its jitter and colour.
        private const int drawsPerSoldier = 7;

        GraphicsBuffer soldiers;
        RenderParams renderParams;
        int count;
        Soldier[] buffer;
        float[] draws;
        int nextDraw;
        MaterialPropertyBlock props;

        // The GPU reads these records in the layout defined in the shader.
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct Soldier
        {
            public Vector4 home;   // xyz home, w facing in radians
            public Vector4 march;  // x distance to cover, y pace, z march length, w random seed
            public Vector4 look;   // rgb base colour, a slope when marching, stack height otherwise
        }

        // ---- setup ---------------------------------------------------------

        void OnEnable()
        {
            // Reset first, so an early return leaves no stale count.
            count = 0;
            if (data == null || data.blocks == null 
                || data.mesh == null || data.material == null)
                return;

            foreach (CrowdData.Block block in data.blocks)
            {
                count += block.columns * block.rows; 
            }
              
            if (count == 0) return;

            // The table is only rebuilt when the soldier count changes. It uses a fixed seed, so
            // rebuilding still gives the same numbers.
            if (buffer == null || buffer.Length != count)
            {
                buffer = new Soldier[count];
                draws = new float[count * drawsPerSoldier];

                // Deterministic: every run, every machine, the same crowd.
                System.Random random = new System.Random(1066);
                for (int i = 0; i < draws.Length; i++)
                    draws[i] = (float)random.NextDouble();
            }
            // Every enable replays the draws from the start, so it lays out the same crowd again.
            nextDraw = 0;

            Terrain ground = terrain != null ? terrain : Terrain.activeTerrain;
            // The bounds start as a point at the component itself, so that point is always inside
            // them.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);

            int index = 0;

            // Each block faces its own way: forward is the way its soldiers
            // look, right runs along the rank.
            foreach (CrowdData.Block block in data.blocks)
            {
                Quaternion model = transform.rotation * Quaternion.Euler(0f, block.facing, 0f);
                Vector3 direction = model * Vector3.forward;
                Vector3 side = model * Vector3.right;
                Vector3 center = transform.TransformPoint(block.center);
                // The combined facing in radians, stored in home.w for the shader.
                float facing = model.eulerAngles.y * Mathf.Deg2Rad;
                bool march = block.motion == CrowdData.Motion.March;

                // How deep the ranks stand, and how far a marching block
                // travels: at least its own depth plus one step.
                float depth = (block.rows - 1) * block.spacing;
                // For example, 5 rows at spacing 2 stand 8 deep, so a marchLength of 6 is raised
                // to 10. A standing block stores 1 here and never uses it as a divisor.
                float length = march ? Mathf.Max(block.marchLength, depth + block.spacing) : 1f;
                Color colour = block.viking ? data.vikingColor : data.englishColor;

                for (int row = 0; row < block.rows; row++)
                {
                    for (int column = 0; column < block.columns; column++)
                    {
                        // Centres the columns on the block. With 4 columns at spacing 1 they sit
                        // at -1.5, -0.5, 0.5 and 1.5.
                        float across = (column - (block.columns - 1) * 0.5f) * block.spacing;
                        // The first three rows of a Clash block jostle by up to 0.45 of a spacing,
                        // and everyone else by up to 0.25.
                        float rock = block.spacing * (block.motion == CrowdData.Motion.Clash && row < 3 ? 0.45f : 0.25f);
                        across += Range(-rock, rock);
                        float deep = row * block.spacing + Range(-rock, rock);
                        // A marching soldier's slot is put on the back rank's line. How far ahead
                        // his own rank stands goes into march.x instead, as depth - deep.
                        Vector3 slot = march
                            ? center - direction * depth + side * across
                            : center - direction * deep + side * across;

                        // Set the soldier on the ground. A marching soldier
                        // also gets the slope of the ground along his march,
                        // measured at the end of the march, for the shader.
                        float rake = 0f;
                        if (ground != null)
                        {
                            float terrainY = ground.transform.position.y;
                            // SampleHeight is relative to the terrain, so the terrain's own height
                            // is added back.
                            slot.y = ground.SampleHeight(slot) + terrainY;
                            if (march)
                            {
                                // Rise over run. Ground 2 units higher at the end of a 10-unit
                                // march gives 0.2.
                                rake = (ground.SampleHeight(slot + direction * length) + terrainY - slot.y) / length;
                            }
                        }

                        // With a colorVariation of 0.1, the tint lies between 0.9 and 1.1.
                        float tint = 1f + Range(-data.colorVariation, data.colorVariation);
                        bool stacked = block.motion == CrowdData.Motion.Clash && row < 3;
                        // The stack shrinks with the row: row 0 gets about 0.9, row 1 about 0.45
                        // and row 2 about 0.3, each plus up to 0.2.
                        float stack = stacked ? 0.9f / (1 + row) + Range(0f, 0.2f) : 0f;

                        // The order of the Range calls decides which draw feeds which value.
                        // Reordering them changes the crowd.
                        buffer[index] = new Soldier
                        {
                            home = new Vector4(slot.x, slot.y, slot.z, facing),
                            march = new Vector4(
                                 march ? depth - deep : 0f,
                                 march ? block.marchSpeed : 0f,
                                 length,
                                 draws[nextDraw++]),
                            look = new Vector4(
                                 colour.r * tint * Range(0.9f, 1.1f),
                                 colour.g * tint,
                                 colour.b * tint * Range(0.9f, 1.1f),
                                 march ? rake : stack),
                        };

                        bounds.Encapsulate(slot);
                        if (march)
                            bounds.Encapsulate(slot + (direction + Vector3.up * rake) * length);
                         index++;
                    }
                }
            }
             // Raise the top of the bounds by the mesh's height, with some
            // room to spare, so the crowd is not culled while on screen.
            bounds.SetMinMax(bounds.min, bounds.max + Vector3.up * (data.mesh.bounds.max.y * 1.2f));
            // Expand adds 4 to each size, which is 2 on every side.
            bounds.Expand(4f);

            // The stride of 12 floats is three Vector4s, and it must match Soldier and the
            // shader's layout. A new buffer is made on every enable and released on disable.
            soldiers = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 12 * sizeof(float));
            soldiers.SetData(buffer);
            if (props == null) props = new MaterialPropertyBlock();
            // This name must match the buffer's name in the shader.
            props.SetBuffer("_Soldiers", soldiers);

            renderParams = new RenderParams(data.material)
            {
                worldBounds = bounds,
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                layer = gameObject.layer,
            };
        }

        void OnDisable()
        {
            // Frees the GPU memory, and the null stops Update from drawing.
            soldiers?.Release();
            soldiers = null;
        }

        void Update()
        {
            if (soldiers == null) return;
            Graphics.RenderMeshPrimitives(ref renderParams, data.mesh, 0, count);
        }

        float Range(float min, float max)
        {
            // Each call consumes one draw from the table.
            return min + draws[nextDraw++] * (max - min);
        }
    }
}
