using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// What a shot strikes on the ground. Each terrain's layers are matched once to the surfaces
    /// that list them (a layer listed nowhere is Dirt) and read into a <see cref="TerrainSurface"/>;
    /// below the water level everything is Water.
    /// </summary>
    public class SurfaceMap
    {
        private const float leastDrop = 0.0001f;

        private readonly TerrainData[] grounds;
        private readonly TerrainSurface[] maps;

        public float WaterLevel { get; }

        private SurfaceMap(TerrainData[] grounds, TerrainSurface[] maps, float waterLevel)
        {
            this.grounds = grounds;
            this.maps = maps;
            WaterLevel = waterLevel;
        }

        public static SurfaceMap Build(Terrain[] terrains, SurfaceImpactData[] surfaces, float waterLevel)
        {
            var grounds = new TerrainData[terrains.Length];
            var maps = new TerrainSurface[terrains.Length];
            for (int i = 0; i < terrains.Length; i++)
            {
                TerrainData data = terrains[i].terrainData;
                Vector3 origin = terrains[i].transform.position;
                var size = new Vector2(data.size.x, data.size.z);
                byte[] layerKinds = LayerKinds(data.terrainLayers, surfaces);

                // Ground of one kind throughout is never read.
                grounds[i] = data;
                maps[i] = OneKind(layerKinds, out SurfaceKind kind)
                    ? new TerrainSurface(origin, size, 1, 1, null, kind)
                    : TerrainSurface.FromTerrainData(origin, size, data, layerKinds);
            }

            return new SurfaceMap(grounds, maps, waterLevel);
        }

        /// <summary>
        /// Water below the water level; on a mapped terrain, the kind of its ground at the point;
        /// anything else strikes as Dirt, as an unlisted layer does.
        /// </summary>
        public SurfaceKind Classify(Collider collider, Vector3 point)
        {
            if (point.y < WaterLevel)
                return SurfaceKind.Water;

            if (collider is TerrainCollider ground)
                for (int i = 0; i < maps.Length; i++)
                    if (grounds[i] == ground.terrainData && maps[i].TryKind(point, out SurfaceKind kind))
                        return kind;

            return SurfaceKind.Dirt;
        }

        /// <summary>
        /// Where the shot's line crossed the water on its way down to a point under it; a point
        /// above the water is its own.
        /// </summary>
        public static Vector3 WaterSurfacePoint(Vector3 point, Vector3 direction, float waterLevel)
        {
            if (point.y >= waterLevel)
                return point;

            if (direction.y > -leastDrop)
            {
                point.y = waterLevel;
                return point;
            }

            return point + direction * ((waterLevel - point.y) / direction.y);
        }

        // The first surface that lists a layer gives its kind.
        private static byte[] LayerKinds(TerrainLayer[] layers, SurfaceImpactData[] surfaces)
        {
            var kinds = new byte[layers.Length];
            for (int i = 0; i < layers.Length; i++)
            {
                foreach (SurfaceImpactData surface in surfaces)
                {
                    if (surface == null || surface.terrainLayers == null || layers[i] == null
                        || System.Array.IndexOf(surface.terrainLayers, layers[i]) < 0)
                        continue;

                    kinds[i] = (byte)surface.kind;
                    break;
                }
            }

            return kinds;
        }

        private static bool OneKind(byte[] kinds, out SurfaceKind kind)
        {
            kind = kinds.Length > 0 ? (SurfaceKind)kinds[0] : SurfaceKind.Dirt;
            foreach (byte each in kinds)
                if (each != (byte)kind)
                    return false;
            return true;
        }
    }
}
