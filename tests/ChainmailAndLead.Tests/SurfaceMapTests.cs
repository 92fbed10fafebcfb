/*
 * Builds a 100 m terrain and an ImpactEffects whose private fields are wired by reflection, then
 * calls HitWorld at chosen points and reads the puff, chip and drop emitters' emitted counts to
 * see which surface each hit was taken as. The counts only grow, so each assertion holds the
 * running totals.
 */
using System.Reflection;
using ChainmailAndLead;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // What a shot strikes on the ground: the burst a surface gives, the layer each counts as, and
    // where a shot meets the water.
    public class SurfaceMapTests
    {
        /// <summary>
        /// Only rock is listed on a surface (stone); grass and planks belong to none.
        /// </summary>
        static readonly TerrainLayer grass = new TerrainLayer(), rock = new TerrainLayer(), planks = new TerrainLayer();

        // A 100 m square at the origin: grass in the west half, rock in the north-east, planks in the south-east.
        static TerrainCollider Ground()
        {
            // Sixteen alphamap cells over 100 m make each cell 6.25 m square.
            var data = new TerrainData { alphamapResolution = 16, size = new Vector3(100f, 50f, 100f) };
            data.terrainLayers = new[] { grass, rock, planks };
            // Indexed [row along z, column along x, layer]: rows 0 to 7 (z below 50 m) weigh
            // planks fully, rows 8 to 15 weigh rock.
            var east = new float[16, 8, 3];
            for (int z = 0; z < 16; z++)
                for (int x = 0; x < 8; x++)
                    east[z, x, z < 8 ? 2 : 1] = 1f;
            // Written from column 8, so it covers only x from 50 m; the west half is left as the
            // new terrain holds it.
            data.SetAlphamaps(8, 0, east);

            var go = new GameObject("Ground");
            go.AddComponent<Terrain>().terrainData = data;
            var collider = go.AddComponent<TerrainCollider>();
            collider.terrainData = data;
            return collider;
        }

        static SurfaceImpactData Surface(SurfaceKind kind, params TerrainLayer[] layers)
        {
            var surface = ScriptableObject.CreateInstance<SurfaceImpactData>();
            surface.kind = kind;
            surface.terrainLayers = layers;
            return surface;
        }

        /// <summary>
        /// Reads a non-public instance field, first setting it when a value is given; a null value
        /// cannot be written through this.
        /// </summary>
        static object Field(object owner, string name, object value = null)
        {
            FieldInfo field = owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (value != null) field.SetValue(owner, value);
            return field.GetValue(owner);
        }

        static T Asset<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            PlayerLoop.MarkAsset(go);
            return go.AddComponent<T>();
        }

        [Fact]
        public void ShotsOnStoneOnAnUnlistedLayerAndUnderWaterBurstAsThatSurface()
        {
            PlayerLoop.DestroyAll();
            TerrainCollider ground = Ground();
            var emitters = Asset<SurfaceEmitters>("Emitters");
            foreach (string part in new[] { "puffs", "chips", "drops" })
            {
                var system = new GameObject(part).AddComponent<ParticleSystem>();
                system.transform.SetParent(emitters.transform, false);
                Field(emitters, part, system);
            }

            var dirt = Surface(SurfaceKind.Dirt);
            var stone = Surface(SurfaceKind.Stone, rock);
            var water = Surface(SurfaceKind.Water);
            dirt.puffCount = 5;
            stone.chipCount = 7;
            water.dropCount = 3;

            var holder = new GameObject("Effects");
            // Kept inactive while its fields are wired, so ImpactEffects wakes only once they are
            // in place.
            holder.SetActive(false);
            var effects = holder.AddComponent<ImpactEffects>();
            Field(effects, "sparkPrefab", Asset<PooledEffect>("Spark"));
            Field(effects, "bloodPrefab", Asset<PooledEffect>("Blood"));
            Field(effects, "surfaceEmittersPrefab", emitters);
            Field(effects, "dirtSurface", dirt);
            Field(effects, "stoneSurface", stone);
            Field(effects, "waterSurface", water);
            Field(effects, "waterLevel", -1f);
            holder.SetActive(true);
            PlayerLoop.Step(0.02f);

            // The emitters ImpactEffects holds once running, read back rather than the prefab
            // handed to it.
            object scene = Field(effects, "surfaceEmitters");
            ParticleSystem puffs = (ParticleSystem)Field(scene, "puffs"), chips = (ParticleSystem)Field(scene, "chips"), drops = (ParticleSystem)Field(scene, "drops");
            // x 75 and z 80 fall in column 12 and row 12, a rock cell, so stone's 7 chips.
            effects.HitWorld(ground, new Vector3(75f, 0f, 80f), Vector3.up, Vector3.down);
            Assert.Equal((0, 7, 0), (puffs.emitted, chips.emitted, drops.emitted));
            // x 25 is in the west half, on no listed layer, so dirt's 5 puffs.
            effects.HitWorld(ground, new Vector3(25f, 0f, 50f), Vector3.up, Vector3.down);
            Assert.Equal((5, 7, 0), (puffs.emitted, chips.emitted, drops.emitted));
            // Off the terrain, or on anything else, is dirt.
            effects.HitWorld(ground, new Vector3(175f, 0f, 80f), Vector3.up, Vector3.down);
            effects.HitWorld(new GameObject("Wall").AddComponent<BoxCollider>(), new Vector3(75f, 0f, 80f), Vector3.up, Vector3.down);
            Assert.Equal((15, 7, 0), (puffs.emitted, chips.emitted, drops.emitted));

            // Under the water: the splash is where the shot crossed the level; a flat shot's straight above.
            effects.HitWorld(ground, new Vector3(50f, -2f, 50f), Vector3.up, new Vector3(0.6f, -0.8f, 0f));
            // Below the water level of -1, water's 3 drops replace the ground's burst.
            Assert.Equal((15, 7, 3), (puffs.emitted, chips.emitted, drops.emitted));
            // Travelling back along (0.6, -0.8, 0) to climb 1 m takes 1 / 0.8 = 1.25 of the
            // direction, 0.75 m less in x: 50 - 0.75 = 49.25.
            Assert.True((drops.transform.position - new Vector3(49.25f, -1f, 50f)).magnitude < 1e-4f);
            effects.HitWorld(ground, new Vector3(50f, -2f, 50f), Vector3.up, Vector3.right);
            // With no vertical travel the crossing cannot be traced back, so the splash goes
            // straight above, at the level.
            Assert.Equal(new Vector3(50f, -1f, 50f), drops.transform.position);
        }
    }
}
