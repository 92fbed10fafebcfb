using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A map laid under world positions: the kind of ground at each point. The terrain's layer
    /// weights are read once, in strips, into a byte per cell holding the dominant layer's kind,
    /// so no query touches the terrain again.
    /// </summary>
    public class TerrainSurface
    {
        private const int maxStripFloats = 0x4000;

        private readonly Vector3 origin;
        private readonly Vector2 size;
        private readonly int width;
        private readonly int height;

        /// <summary>Kind per cell over the whole map; null when it is one kind throughout.</summary>
        private readonly byte[] kinds;
        private readonly SurfaceKind uniform;

        public TerrainSurface(Vector3 origin, Vector2 size, int width, int height,
            byte[] kinds, SurfaceKind uniform)
        {
            this.origin = origin;
            this.size = size;
            this.width = width;
            this.height = height;
            this.kinds = kinds;
            this.uniform = uniform;
        }

        public static TerrainSurface FromTerrainData(Vector3 origin, Vector2 size,
            TerrainData data, byte[] layerKinds)
        {
            int w = data.alphamapWidth;
            int h = data.alphamapHeight;
            // Rows per strip are 16384 / (width × layers), at least 1. For example, 512 wide with
            // 4 layers gives 8 rows.
            int strip = Mathf.Max(1, maxStripFloats / (w * Mathf.Max(1, data.alphamapLayers)));

            var kinds = new byte[w * h];
            for (int z0 = 0; z0 < h; z0 += strip)
                Fill(data.GetAlphamaps(0, z0, w, Mathf.Min(strip, h - z0)), z0, kinds, layerKinds);

            // kinds is never null here, so the uniform Dirt is not read for points on the map.
            return new TerrainSurface(origin, size, w, h, kinds, SurfaceKind.Dirt);
        }

        /// <summary>
        /// The same matching over float[z,x,layer] weights already at hand.
        /// </summary>
        public static TerrainSurface FromWeights(Vector3 origin, Vector2 size,
            float[,,] weights, byte[] layerKinds)
        {
            int h = weights.GetLength(0);
            int w = weights.GetLength(1);
            var kinds = new byte[w * h];
            Fill(weights, 0, kinds, layerKinds);
            return new TerrainSurface(origin, size, w, h, kinds, SurfaceKind.Dirt);
        }

        private static void Fill(float[,,] weights, int z0, byte[] kinds, byte[] layerKinds)
        {
            int strip = weights.GetLength(0);
            int w = weights.GetLength(1);
            int layers = weights.GetLength(2);
            for (int z = 0; z < strip; z++)
            for (int x = 0; x < w; x++)
            {
                int winner = 0;
                // On a tie the lower layer keeps the cell, so equal weights give layer 0.
                for (int layer = 1; layer < layers; layer++)
                    if (weights[z, x, layer] > weights[z, x, winner])
                        winner = layer;
                // layerKinds needs an entry for every layer index.
                kinds[(z0 + z) * w + x] = layerKinds[winner];
            }
        }

        /// <summary>The kind under a world point; false outside the map.</summary>
        public bool TryKind(Vector3 point, out SurfaceKind kind)
        {
            // size.y is the extent along world z.
            float u = (point.x - origin.x) / size.x;
            float v = (point.z - origin.z) / size.y;
            if (u < 0f || u > 1f || v < 0f || v > 1f)
            {
                kind = SurfaceKind.Dirt;
                return false;
            }

            if (kinds == null)
            {
                kind = uniform;
                return true;
            }

            // A point exactly on the far edge (u = 1) would index past the end, so it is clamped
            // into the last cell.
            int x = Mathf.Min((int)(u * width), width - 1);
            int z = Mathf.Min((int)(v * height), height - 1);
            kind = (SurfaceKind)kinds[z * width + x];
            return true;
        }
    }
}
