/*
 * Builds the stage's point battle and its dressing from the Library's data, handing each new
 * component its references through Set. MakeBattle makes the PointBattle root, one site per battle
 * point with its company banners, a hill and thrower camp for the first two sites, the English
 * banners and the village houses. MakeSound and MakeDressing both read Battle, so they rely on
 * MakeBattle having run first. MakeDressing adds the relief marker and dust only when Battle is
 * set; it always adds the quality control, the two crowds, the stage zones and the backdrop.
 */
using UnityEngine;
using UnityEngine.Audio;
using static ChainmailAndLead.Host.Wiring;

namespace ChainmailAndLead.Host
{
    // The stage's point battle and what dresses it: three points up the middle of the ground, each
    // facing south at the English; hills for the throwers east of the first two; the village west of
    // the ford; the sound, the dust, the crowds, the banners and the backdrop.
    public sealed partial class StageScene
    {
        /// <summary>
        /// MakeBattle cycles through these three, and MakeDressing puts zone markers on the first
        /// and last. All are given at height 0 and lifted with OnGround where used.
        /// </summary>
        public static readonly Vector3[] PointAnchors =
        {
            new Vector3(200f, 0f, 165f), new Vector3(200f, 0f, 270f), new Vector3(200f, 0f, 350f),
        };

        /// <summary>
        /// One banner per English unit, kept here after MakeBattle hands the same array to the
        /// battle.
        /// </summary>
        GameObject[] englishBanners;

        void MakeBattle()
        {
            GameObject go = scene.Root("Point Battle", Vector3.zero);
            Battle = go.AddComponent<PointBattle>();
            Set(Battle, "director", Director);
            Set(Battle, "data", library.Battle);
            Set(Battle, "player", Player.transform);

            BattleData.Point[] points = library.Battle.points;
            var sites = new PointBattle.Site[points.Length];
            Vector3[] hills = { hill, knoll };
            Vector3[] campsAt = { new Vector3(262f, 0f, 198f), new Vector3(275f, 0f, 305f) };
            for (int i = 0; i < sites.Length; i++)
            {
                // Point i takes anchor i mod 3 and moves 30 m along +z for each full pass through
                // the anchors, by integer division: point 3 sits at (200, 195) and point 4 at
                // (200, 300). The three points the Library defines use the anchors as they stand.
                Vector3 at = OnGround(PointAnchors[i % PointAnchors.Length] + Vector3.forward * (i / PointAnchors.Length * 30f));
                // Commands.Near looks for this "Point N name" form, a digit right after "Point ",
                // to list battle points.
                GameObject anchor = scene.Root("Point " + i + " " + points[i].displayName, at, 180f);
                var banners = new GameObject[points[i].companies.Length];
                // One banner per company, named after its troops and standing at the point's
                // anchor.
                for (int c = 0; c < banners.Length; c++)
                    banners[c] = Banner(points[i].companies[c].troops.displayName + " Banner", at);
                sites[i] = new PointBattle.Site { anchor = anchor.transform, banners = banners };
                // hills and campsAt hold two entries, so only the first two sites get a hill and a
                // thrower camp; any later site leaves both unset.
                if (i < hills.Length)
                {
                    sites[i].hill = scene.Root("Hill " + i, OnGround(hills[i])).transform;
                    sites[i].camp = scene.Root("Thrower Camp " + i, OnGround(campsAt[i])).transform;
                }
            }
            Set(Battle, "sites", sites);

            // Sized by the battle data's englishUnits, and every one starts at the player's start.
            englishBanners = new GameObject[library.Battle.englishUnits];
            for (int i = 0; i < englishBanners.Length; i++)
                englishBanners[i] = Banner("English Banner " + (i + 1), PlayerStart);
            Set(Battle, "englishBanners", englishBanners);

            // The village: a block of houses with its gates on the south and east sides.
            for (int i = 0; i < 4; i++)
            {
                // i picks a corner, with even i taking x −12 and i below 2 taking z −12. The four
                // houses sit at (−12, −12), (12, −12), (−12, 12) and (12, 12) from VillageAt, at
                // its height rather than the ground's.
                Vector3 at = VillageAt + new Vector3(i % 2 == 0 ? -12f : 12f, 0f, i < 2 ? -12f : 12f);
                GameObject house = scene.Root("House", at);
                Box(house, new Vector3(0f, 2f, 0f), new Vector3(6f, 4f, 8f));
            }
        }

        /// <summary>
        /// Keeps x and z and takes y from HeightAt, so anchors given at height 0 land on the
        /// ground.
        /// </summary>
        static Vector3 OnGround(Vector3 at) => new Vector3(at.x, HeightAt(at.x, at.z, true), at.z);

        // A unit banner: a pole, and its cloth.
        GameObject Banner(string name, Vector3 at)
        {
            GameObject banner = scene.Root(name, at);
            // The cloth hangs 3.2 m above the pole's root, and its material is looked up by the
            // banner's name.
            GameObject cloth = Child(banner.transform, "Cloth", new Vector3(0f, 3.2f, 0f));
            cloth.AddComponent<Flag>();
            cloth.GetComponent<MeshRenderer>().sharedMaterial = Wiring.Material(name);
            return banner;
        }

        void MakeSound()
        {
            GameObject go = scene.Root("Voice Bank", Vector3.zero);
            var voices = go.AddComponent<VoiceBank>();
            Set(voices, "data", library.Voices);
            // The voices' mixer group is a new group named Voices, made here.
            Set(voices, "output", new AudioMixerGroup { name = "Voices" });
            Set(voices, "director", Director);
            Set(voices, "battle", Battle);
        }

        void MakeDressing()
        {
            GameObject quality = scene.Root("Scene Quality", Vector3.zero);
            var sceneQuality = quality.AddComponent<SceneQuality>();
            Set(sceneQuality, "gameCamera", Camera);
            Set(sceneQuality, "terrain", Terrain);

            // The relief marker and the battle dust both point at Battle, so they are made only
            // when there is one.
            if (Battle != null)
            {
                GameObject relief = scene.Root("Relief Marker", Vector3.zero);
                var marker = relief.AddComponent<ReliefMarker>();
                Set(marker, "battle", Battle);
                Set(marker, "ringMaterial", library.ReliefRing);

                GameObject dust = scene.Root("Battle Dust", Vector3.zero);
                var battleDust = dust.AddComponent<BattleDust>();
                Set(battleDust, "battle", Battle);
                Set(battleDust, "puffs", Child(dust.transform, "Puffs", Vector3.zero).AddComponent<ParticleSystem>());
            }

            GameObject far = Crowd("Far Crowd", library.FarCrowds);
            GameObject near = Crowd("Near Crowd", library.NearCrowds);
            GameObject zonesObject = scene.Root("Stage Zones", Vector3.zero);
            var zones = zonesObject.AddComponent<StageZones>();
            Set(zones, "player", Player.transform);
            // Three zone markers, indexed 0 to 2: the player's start, the first point anchor and
            // the third.
            Set(zones, "zones", new[]
            {
                new StageZones.Zone { marker = scene.Root("Zone 0", PlayerStart).transform },
                new StageZones.Zone { marker = scene.Root("Zone 1", OnGround(PointAnchors[0])).transform },
                new StageZones.Zone { marker = scene.Root("Zone 2", OnGround(PointAnchors[2])).transform },
            });
            // Each crowd phase names a pair of indices into the zones above: the far crowd from 0
            // to 1, the near crowd from 1 to 2.
            Set(zones, "crowds", new[]
            {
                new StageZones.CrowdPhase { crowd = far, fromZone = 0, toZone = 1 },
                new StageZones.CrowdPhase { crowd = near, fromZone = 1, toZone = 2 },
            });

            GameObject backdrop = scene.Root("Backdrop", Vector3.zero);
            // The backdrop is given the player as its target.
            Set(backdrop.AddComponent<Backdrop>(), "target", Player.transform);
            Child(backdrop.transform, "Backdrop Ground", Vector3.zero);
        }

        GameObject Crowd(string name, CrowdData data)
        {
            // Each crowd root gets a FakeCrowd fed the given data and the scene's terrain.
            GameObject go = scene.Root(name, Vector3.zero);
            var crowd = go.AddComponent<FakeCrowd>();
            Set(crowd, "data", data);
            Set(crowd, "terrain", Terrain);
            return go;
        }
    }
}
