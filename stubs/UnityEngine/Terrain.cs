// Stand-in for Unity's terrain (Terrain, TerrainData, TerrainLayer): a height field with its texture
// layer weights (alphamaps), standing at its transform's position.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// This class has no members here, while Unity's TerrainLayer holds the layer's textures and
    /// tiling settings.
    /// </summary>
    public class TerrainLayer : Object
    {
    }

    public class TerrainData : Object
    {
        int heightRes = 513, alphaRes = 512;
        float[,] heights = new float[513, 513];
        float[,,] alphas;
        TerrainLayer[] layers = new TerrainLayer[0];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        // Unity's resolutions are 2^n + 1, from 33 to 4097; a new resolution starts flat.
        public int heightmapResolution
        {
            get => heightRes;
            set
            {
                // The value is only clamped here, not rounded, so 100 stays 100 and the heightmap
                // becomes 100 by 100 samples, while Unity keeps the resolution at 2^n + 1.
                heightRes = Math.Clamp(value, 33, 4097);
                heights = new float[heightRes, heightRes];
            }
        }

        public int alphamapResolution
        {
            get => alphaRes;
            set
            {
                alphaRes = Math.Clamp(value, 16, 2048);
                alphas = null;
            }
        }

        public int alphamapWidth => alphaRes;
        public int alphamapHeight => alphaRes;
        public int alphamapLayers => layers.Length;

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])layers.Clone();
            set
            {
                layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                alphas = null;
            }
        }

        // Heights 0..1 (of size.y), indexed [y, x] from the corner at (xBase, yBase).
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    this.heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }

        // The height in metres at normalized coordinates (0..1 across x and z), bilinear over the heightmap.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (heightRes - 1), fy = Mathf.Clamp01(y) * (heightRes - 1);
            int x0 = Math.Min((int)fx, heightRes - 2), y0 = Math.Min((int)fy, heightRes - 2);
            float u = fx - x0, v = fy - y0;
            float low = heights[y0, x0] + (heights[y0, x0 + 1] - heights[y0, x0]) * u;
            float high = heights[y0 + 1, x0] + (heights[y0 + 1, x0 + 1] - heights[y0 + 1, x0]) * u;
            return (low + (high - low) * v) * size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float ex = 1f / (heightRes - 1), ey = ex;
            float dx = (GetInterpolatedHeight(x + ex, y) - GetInterpolatedHeight(x - ex, y)) / (2f * ex * size.x);
            float dz = (GetInterpolatedHeight(x, y + ey) - GetInterpolatedHeight(x, y - ey)) / (2f * ey * size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // Weights start all on the first layer, as a new Unity terrain's.
        float[,,] Alphas()
        {
            if (alphas == null)
            {
                alphas = new float[alphaRes, alphaRes, layers.Length];
                if (layers.Length > 0)
                    for (int y = 0; y < alphaRes; y++)
                        for (int x = 0; x < alphaRes; x++)
                            alphas[y, x, 0] = 1f;
            }
            return alphas;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            float[,,] all = Alphas(), map = new float[height, width, layers.Length];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int k = 0; k < layers.Length; k++)
                        map[j, i, k] = all[y + j, x + i, k];
            return map;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            float[,,] all = Alphas();
            if (map.GetLength(2) != layers.Length) throw new ArgumentException("X or Y or layer count doesn't match the terrain's layers");
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int k = 0; k < layers.Length; k++)
                        all[y + j, x + i, k] = map[j, i, k];
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;

        // The first of the active terrains.
        public static Terrain activeTerrain
        {
            get
            {
                foreach (Terrain terrain in PlayerLoop.All<Terrain>())
                    if (terrain.enabled && terrain.terrainData != null) return terrain;
                return null;
            }
        }

        public static Terrain[] activeTerrains
        {
            get
            {
                var list = new List<Terrain>();
                foreach (Terrain terrain in PlayerLoop.All<Terrain>())
                    if (terrain.enabled && terrain.terrainData != null) list.Add(terrain);
                return list.ToArray();
            }
        }

        public Vector3 GetPosition() => transform.position;

        // The ground's height at a world position, relative to the terrain's own height (as Unity's).
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 p = transform.position, size = terrainData.size;
            return terrainData.GetInterpolatedHeight((worldPosition.x - p.x) / size.x, (worldPosition.z - p.z) / size.z);
        }

        // Stand-in only: whether the point stands over the terrain's rectangle, and the ground's world point there.
        internal bool Covers(Vector3 point)
        {
            Vector3 p = transform.position, size = terrainData.size;
            return point.x >= p.x && point.x <= p.x + size.x && point.z >= p.z && point.z <= p.z + size.z;
        }

        internal Vector3 GroundAt(Vector3 point)
        {
            Vector3 p = transform.position, size = terrainData.size;
            point.x = Mathf.Clamp(point.x, p.x, p.x + size.x);
            point.z = Mathf.Clamp(point.z, p.z, p.z + size.z);
            point.y = p.y + SampleHeight(point);
            return point;
        }
    }
}
