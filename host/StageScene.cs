/*
 * Builds the stage's objects into a SceneBuild one part at a time, each Make method storing what
 * it creates in public fields that later Make methods wire in. Order matters: MakeEffects and
 * MakeDirector must run before MakePlayer, which hands Effects and Director to the player's
 * components. MakeGame and MakeUi read PlayerHealth, Weapon, Director and Battle, so they come
 * after the player, camps and battle. HeightAt sets the terrain heights, the ground paint and
 * every placement, so objects land on the ground. FeelLabScene uses the same builder on flat
 * ground.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using static ChainmailAndLead.Host.Wiring;

namespace ChainmailAndLead.Host
{
    // "Stage_Vikings_Greybox": a 400 m square of ground at 10 m, a lake below the water level in
    // the south-east, a rocky hill east of the ford; the player in the south facing north. The
    // camps stand in the west, the point battle up the middle (BattleScene.cs), the village west
    // of the ford.
    public sealed partial class StageScene
    {
        public const string Name = "Stage_Vikings_Greybox";
        public const float Ground = 10f, WaterLevel = 7.5f, Size = 400f;
        /// <summary>
        /// Only x and z count, because MakePlayer replaces y with the ground height at that spot.
        /// </summary>
        public static readonly Vector3 PlayerStart = new Vector3(200f, Ground, 50f);
        public static readonly Vector3 VillageAt = new Vector3(120f, Ground, 130f);
        /// <summary>
        /// Bump reads only x and z of these centres. The circles never overlap: the hill lies about
        /// 113 m from the lake and 112 m from the knoll, farther than their radii combined.
        /// </summary>
        static readonly Vector3 lake = new Vector3(330f, 0f, 70f), hill = new Vector3(250f, 0f, 150f), knoll = new Vector3(252f, 0f, 262f);

        readonly SceneBuild scene;
        readonly Library library;

        public Terrain Terrain;
        public GameObject Player;
        public Health PlayerHealth;
        public PlayerWeapon Weapon;
        public PlayerGrenades Grenades;
        public PlayerController Mover;
        public PlayerAnimation Animation;
        public PlayerCamera View;
        public Camera Camera;
        public StageDirector Director;
        public GameManager Game;
        public PointBattle Battle;
        public ImpactEffects Effects;

        public StageScene(SceneBuild scene, Library library)
        {
            this.scene = scene;
            this.library = library;
        }

        public static void Build(Library library)
        {
            var scene = new SceneBuild();
            var stage = new StageScene(scene, library);
            // MakeTerrain records whether the ground is shaped, and MakePlayer reads that later,
            // so the terrain has to be made first.
            stage.MakeTerrain(Size, true);
            stage.MakeEffects();
            stage.MakeDirector();
            stage.MakePlayer(PlayerStart, 0f);
            stage.MakeCamps();
            // The battle comes with its data: a library without it makes the camps-only stage.
            if (library.Battle != null) stage.MakeBattle();
            stage.MakeGame();
            stage.MakeUi(true);
            stage.MakeSound();
            stage.MakeDressing();
            scene.Wake();
        }

        // ---- the ground ----------------------------------------------------------------------

        public static float HeightAt(float x, float z, bool shaped)
        {
            if (!shaped) return Ground;
            float h = Ground;
            h += 12f * Bump(x, z, hill, 28f);
            h += 7f * Bump(x, z, knoll, 22f);
            h -= 6f * Bump(x, z, lake, 40f);
            return h;
        }

        static float Bump(float x, float z, Vector3 at, float radius)
        {
            // The distance is measured in radii, so d = 0 is the centre and d = 1 is the rim.
            // SmoothStep eases from 1 to 0 across that span; at d = 0.5 it gives 0.5.
            float d = Mathf.Sqrt((x - at.x) * (x - at.x) + (z - at.z) * (z - at.z)) / radius;
            return d >= 1f ? 0f : Mathf.SmoothStep(1f, 0f, d);
        }

        /// <summary>
        /// Stays false until MakeTerrain sets it, so a player placed before the terrain would stand
        /// on flat ground.
        /// </summary>
        bool shaped;

        public void MakeTerrain(float size, bool shaped)
        {
            this.shaped = shaped;
            var data = new TerrainData { name = "Stage Ground" };
            // The 129 samples span the size, so for 400 m they sit 400 / 128 = 3.125 m apart.
            // Heights are divided by the 60 m vertical size to fall between 0 and 1; the hilltop
            // becomes 22 / 60 ≈ 0.37.
            data.heightmapResolution = 129;
            data.size = new Vector3(size, 60f, size);
            int res = data.heightmapResolution;
            var heights = new float[res, res];
            for (int j = 0; j < res; j++)
                for (int i = 0; i < res; i++)
                    heights[j, i] = HeightAt(i * size / (res - 1), j * size / (res - 1), shaped) / data.size.y;
            data.SetHeights(0, 0, heights);

            // Grass everywhere; mud at the ford and the lake shore, rock on the hill, planks in the village.
            data.terrainLayers = new[] { library.Grass, library.Mud, library.Rock, library.Planks };
            data.alphamapResolution = 128;
            int ar = data.alphamapResolution;
            var alphas = new float[ar, ar, 4];
            for (int j = 0; j < ar; j++)
                for (int i = 0; i < ar; i++)
                {
                    // Each alpha cell is sampled at its centre, half a cell in from its corner.
                    float x = (i + 0.5f) * size / ar, z = (j + 0.5f) * size / ar;
                    float h = HeightAt(x, z, shaped);
                    int layer = 0;
                    // Exactly one layer gets weight 1 per cell, so the weights sum to 1. The
                    // village square, 36 m across, takes priority over everything. Rock comes
                    // next, above 14 m. Mud goes below 9.5 m or in the ford band, z 150 to 180
                    // within 40 m of x 200. Flat ground is all grass.
                    if (shaped && Mathf.Abs(x - VillageAt.x) < 18f && Mathf.Abs(z - VillageAt.z) < 18f) layer = 3;
                    else if (h > Ground + 4f) layer = 2;
                    else if (shaped && (h < Ground - 0.5f || (z > 150f && z < 180f && Mathf.Abs(x - 200f) < 40f))) layer = 1;
                    alphas[j, i, layer] = 1f;
                }
            data.SetAlphamaps(0, 0, alphas);

            GameObject ground = scene.Root("Terrain", Vector3.zero);
            Terrain = ground.AddComponent<Terrain>();
            Terrain.terrainData = data;
            ground.AddComponent<TerrainCollider>().terrainData = data;

            GameObject sun = scene.Root("Directional Light", new Vector3(0f, 50f, 0f), 30f);
            sun.AddComponent<Light>().type = LightType.Directional;
        }

        // ---- the player and the camera ---------------------------------------------------------

        public void MakePlayer(Vector3 at, float yaw)
        {
            // Drops the player onto the same ground the terrain was built with.
            at.y = HeightAt(at.x, at.z, shaped);
            Player = scene.Root("Player", at, yaw, PlayerLayer);
            var body = Player.AddComponent<CharacterController>();
            // The character capsule is centred at 0.9 and 1.8 m tall, so it spans from the feet to
            // 1.8 m.
            body.center = new Vector3(0f, 0.9f, 0f);
            body.radius = 0.35f;
            body.height = 1.8f;
            PlayerHealth = Player.AddComponent<Health>();
            Set(PlayerHealth, "max", 100f);

            GameObject model = Child(Player.transform, "Model", Vector3.zero);
            var animator = model.AddComponent<Animator>();
            animator.avatar = library.PlayerAvatar;
            animator.runtimeAnimatorController = library.PlayerController;
            Library.HumanBones(model.transform, out Transform[] spine, out Transform gunSocket);

            // The offset is added in world axes, not turned by yaw, so with yaw 0 the camera
            // starts behind and to the right of the player.
            GameObject cameraObject = scene.Root("Main Camera", at + new Vector3(1.25f, 1.85f, -2f), yaw);
            cameraObject.tag = "MainCamera";
            Camera = cameraObject.AddComponent<Camera>();
            Camera.fieldOfView = 60f;
            View = cameraObject.AddComponent<PlayerCamera>();
            cameraObject.AddComponent<AudioListener>();
            Set(View, "target", Player.transform);
            Set(View, "obstacleMask", GroundMask);
            // Director and Effects are read when this line and the weapon wiring run, so
            // MakeDirector and MakeEffects must be called before MakePlayer or these fields
            // receive null.
            Set(View, "director", Director);

            Weapon = Player.AddComponent<PlayerWeapon>();
            Set(Weapon, "weapons", new[] { library.Carbine, library.Shotgun, library.Rifle });
            Set(Weapon, "playerCamera", View);
            Set(Weapon, "gunSocket", gunSocket);
            Set(Weapon, "muzzleFlash", MuzzleFlash(Player.transform));
            Set(Weapon, "tracerPrefab", library.TracerPrefab);
            Set(Weapon, "effects", Effects);
            Set(Weapon, "hitMask", ShotMask);

            Grenades = Player.AddComponent<PlayerGrenades>();
            Set(Grenades, "data", library.Grenades);
            Set(Grenades, "grenadePrefab", library.GrenadePrefab);
            Set(Grenades, "playerCamera", View);
            Set(Grenades, "director", Director);
            Set(Grenades, "throwPoint", Child(Player.transform, "GrenadeHand", new Vector3(0.3f, 1.7f, 0.3f)).transform);
            // Grenade blasts only look at the enemy layer.
            Set(Grenades, "blastMask", 1 << EnemyLayer);

            Mover = Player.AddComponent<PlayerController>();
            Set(Mover, "cameraTransform", cameraObject.transform);

            var reloadPose = Player.AddComponent<PlayerReloadPose>();
            Set(reloadPose, "animator", animator);
            Set(reloadPose, "gunSocket", gunSocket);

            Animation = Player.AddComponent<PlayerAnimation>();
            Set(Animation, "animator", animator);
            Set(Animation, "model", model.transform);
            Set(Animation, "spineBones", spine);
            Set(Animation, "gunSocket", gunSocket);
            Set(Animation, "cameraTransform", cameraObject.transform);

            var feedback = Player.AddComponent<PlayerFeedback>();
            GameObject voice = Child(Player.transform, "Player Audio", new Vector3(0f, 1.5f, 0f));
            var source = voice.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.outputAudioMixerGroup = new AudioMixerGroup { name = "Player" };
            Set(feedback, "source", source);
            Set(feedback, "playerCamera", View);
            Set(feedback, "hurtSound", Clip("player hurt", 0.5f));
            Set(feedback, "rollSound", Clip("roll", 0.6f));
            Set(feedback, "hitConfirmSounds", Clips("hit confirm", 2, 0.15f));
            Set(feedback, "headshotConfirmSounds", Clips("headshot confirm", 2, 0.25f));
            Set(feedback, "armourConfirmSounds", Clips("armour confirm", 2, 0.2f));
            Set(feedback, "killConfirmSounds", Clips("kill confirm", 2, 0.35f));

            var daze = Player.AddComponent<BlastDazeView>();
            GameObject volume = scene.Root("Daze Volume", Vector3.zero);
            Set(daze, "data", library.BlastDaze);
            Set(daze, "pulseVolume", volume.AddComponent<Volume>());
            Set(daze, "mixer", new AudioMixer("DazeCutoff") { name = "Master" });

            // This links the director back to the player only if the director already exists.
            if (Director != null) Set(Director, "player", PlayerHealth);
        }

        static MuzzleFlash MuzzleFlash(Transform player)
        {
            GameObject go = Child(player, "Muzzle Flash", Vector3.zero);
            var flash = go.AddComponent<MuzzleFlash>();
            foreach (string part in new[] { "flash", "fireball", "flashCone", "smoke", "shells" })
                Set(flash, part, Child(go.transform, part, Vector3.zero).AddComponent<ParticleSystem>());
            Set(flash, "flashLight", Child(go.transform, "Flash Light", Vector3.zero).AddComponent<Light>());
            return flash;
        }

        // ---- what runs the stage -------------------------------------------------------------

        public void MakeEffects()
        {
            GameObject go = scene.Root("Impact Effects", Vector3.zero);
            Effects = go.AddComponent<ImpactEffects>();
            Set(Effects, "sparkPrefab", library.SparkPrefab);
            Set(Effects, "bloodPrefab", library.BloodPrefab);
            Set(Effects, "bulletHoleMaterial", library.BulletHole);
            Set(Effects, "bloodMaterial", library.BloodStain);
            Set(Effects, "groundMask", GroundMask);
            Set(Effects, "fleshHitSounds", Clips("flesh hit", 3, 0.2f));
            Set(Effects, "shieldHitSound", Clip("shield hit", 0.3f));
            Set(Effects, "shieldCrackSounds", Clips("shield crack", 2, 0.4f));
            Set(Effects, "shieldBreakSounds", Clips("shield break", 2, 0.8f));
            Set(Effects, "armourHitSounds", Clips("armour clink", 3, 0.25f));
            Set(Effects, "splinterPrefab", library.SplinterPrefab);
            Set(Effects, "surfaceEmittersPrefab", library.SurfaceEmittersPrefab);
            Set(Effects, "dirtSurface", library.Dirt);
            Set(Effects, "stoneSurface", library.Stone);
            Set(Effects, "woodSurface", library.Wood);
            Set(Effects, "waterSurface", library.Water);
            Set(Effects, "waterLevel", WaterLevel);
            Set(Effects, "output", new AudioMixerGroup { name = "Effects" });
        }

        /// <summary>
        /// Called with no camps, params makes an empty array; the full stage replaces it later in
        /// MakeCamps through WireDirector.
        /// </summary>
        public void MakeDirector(params Camp[] camps)
        {
            GameObject go = scene.Root("Stage Director", Vector3.zero);
            Director = go.AddComponent<StageDirector>();
            Set(Director, "camps", camps);
        }

        void WireDirector(Camp[] camps, Camp finalCamp)
        {
            Set(Director, "camps", camps);
            Set(Director, "finalCamp", finalCamp);
        }

        public void MakeGame()
        {
            GameObject go = scene.Root("Game Manager", Vector3.zero);
            Game = go.AddComponent<GameManager>();
            Set(Game, "player", PlayerHealth);
            Set(Game, "director", Director);
            Set(Game, "weapon", Weapon);
            // These are the four behaviours the game manager receives as the player's controls.
            Set(Game, "playerControls", new Behaviour[] { Mover, Weapon, Grenades, View });
            // Battle stays null when the library has no battle data, which gives the camps-only
            // stage.
            Set(Game, "battle", Battle);
        }

        public void MakeUi(bool minimap)
        {
            GameObject hudObject = scene.Root("HUD", Vector3.zero);
            var hud = hudObject.AddComponent<Hud>();
            hudObject.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load("Assets/UI/Hud.uxml");
            Set(hud, "player", PlayerHealth);
            Set(hud, "weapon", Weapon);
            Set(hud, "grenades", Grenades);
            Set(hud, "director", Director);
            Set(hud, "battle", Battle);
            Set(hud, "game", Game);

            GameObject pauseObject = scene.Root("Pause Menu", Vector3.zero);
            var pause = pauseObject.AddComponent<PauseMenu>();
            pauseObject.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load("Assets/UI/PauseMenu.uxml");
            Set(pause, "game", Game);

            // Only the full stage gets a minimap.
            if (!minimap) return;
            GameObject mapObject = scene.Root("Minimap", Vector3.zero);
            var map = mapObject.AddComponent<Minimap>();
            mapObject.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load("Assets/UI/Minimap.uxml");
            Set(map, "director", Director);
            Set(map, "battle", Battle);
            Set(map, "player", Player.transform);
            // Uses the stage's Size rather than the size given to MakeTerrain, giving a centre of
            // (200, 200) for the 400 m stage.
            Set(map, "worldCenter", new Vector2(Size * 0.5f, Size * 0.5f));
            Set(map, "worldSize", Size);
            Set(map, "ground", new Texture2D(256, 256) { name = "Stage Map" });
        }

        // ---- the camps -------------------------------------------------------------------------

        void MakeCamps()
        {
            // The three camps go in that order, and the hall is also named the final camp.
            Camp raiders = Camp("Raiders' Camp", new Vector3(60f, 0f, 60f), 90f, library.RaidersCamp, library.RaidersCampBig);
            Camp longship = Camp("Longship Camp", new Vector3(50f, 0f, 230f), 90f, library.LongshipCamp);
            Camp hall = Camp("Jarl's Hall", new Vector3(60f, 0f, 350f), 135f, library.HallCamp);
            WireDirector(new[] { raiders, longship, hall }, hall);
        }

        // A camp: its tents, a palisade gate on the way out that opens when it is cleared.
        Camp Camp(string name, Vector3 at, float yaw, params CampData[] options)
        {
            // Camps always sit on shaped ground, whatever MakeTerrain was given.
            at.y = HeightAt(at.x, at.z, true);
            GameObject go = scene.Root(name, at, yaw);
            var camp = go.AddComponent<Camp>();
            Set(camp, "options", options);
            Set(camp, "radius", 10f);

            for (int i = 0; i < 3; i++)
            {
                // Tents stand at 0, 120 and 240 degrees on a 13 m circle, at about (0, 13), (11.3,
                // −6.5) and (−11.3, −6.5). That is outside the camp's 10 m radius.
                float angle = i * 120f * Mathf.Deg2Rad;
                GameObject tent = Child(go.transform, "Tent", new Vector3(Mathf.Sin(angle) * 13f, 0f, Mathf.Cos(angle) * 13f));
                Box(tent, new Vector3(0f, 1.2f, 0f), new Vector3(3f, 2.4f, 3f));
            }

            // The gate stands 18 m along the camp's local z, the direction set by its yaw.
            GameObject gate = Child(go.transform, "Gate", new Vector3(0f, 0f, 18f));
            Box(gate, new Vector3(0f, 1.5f, 0f), new Vector3(6f, 3f, 0.4f));
            Set(camp, "gates", new[] { gate });
            return camp;
        }
    }
}
