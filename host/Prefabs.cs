/*
 * Builds the shared assets that the scene builders wire into their objects: animator controllers
 * with their state and parameter lists, avatars, a flat soldier mesh, decal materials, projectile,
 * tracer and effect prefabs, and soldier prefabs. MakePrefabs fills the public fields in one fixed
 * order. That order matters because SoldierPrefab reads SoldierAvatars and SoldierController, so
 * both must be set before any soldier prefab is made. Each VikingPrefab call appends its enemy to
 * VikingPrefabs. The static helpers Asset, GunModel and HumanBones need no Library instance, and
 * StageScene.MakePlayer calls HumanBones to rig the player's model.
 */
using UnityEngine;
using static ChainmailAndLead.Host.Wiring;

namespace ChainmailAndLead.Host
{
    // The prefabs, in blank placeholder art: empty transforms for the models, primitive colliders for
    // the bodies, a head collider with HeadHitbox, a shield with BulletBlocker, the humanoid bones.
    public sealed partial class Library
    {
        public RuntimeAnimatorController PlayerController, SoldierController;
        public Avatar PlayerAvatar;
        public Avatar[] SoldierAvatars;
        public Mesh SoldierMesh;

        /// <summary>
        /// Starts as an empty array rather than null, so VikingPrefab can copy it into a list on
        /// its first call and readers can iterate it before any kind exists.
        /// </summary>
        public Enemy[] VikingPrefabs = new Enemy[0];
        public Ally AllyPrefab;
        public EnemyProjectile ThrowingAxe;
        public Grenade GrenadePrefab;
        public Tracer TracerPrefab;
        public PooledEffect SparkPrefab, BloodPrefab;
        public ParticleSystem SplinterPrefab;
        public SurfaceEmitters SurfaceEmittersPrefab;
        public Material BulletHole, BloodStain, ReliefRing;

        void MakePrefabs()
        {
            // The parameter names are plain strings, so code that drives this animator must use
            // exactly these spellings. The helper that builds each parameter sets its type: F
            // makes a float, B a bool and T a trigger.
            PlayerController = Controller("Player",
                new[] { "Locomotion", "Aim", "Throw", "Hit", "Roll", "Death" },
                F("Speed"), F("MoveX"), F("MoveZ"), T("Fire"), B("Dead"), T("Roll"), F("WeaponPose"),
                B("Reloading"), F("ReloadProgress"), T("Hit"), T("Throw"), F("Ready"), F("AimYaw"),
                F("AimLean"), F("AimRoll"), F("GunAim"), F("IKLeftGrip"), F("IKLeftMag"));
            PlayerAvatar = new Avatar { name = "Player Avatar" };

            // Five fixed states come first, then the directional, head and running death states,
            // then DeathPoses' random ones; the list order becomes the order of the controller's
            // states array.
            var soldierStates = new System.Collections.Generic.List<string> { "Locomotion", "Guard", "Swing", "Stagger", "ShieldHit" };
            soldierStates.AddRange(new[]
            {
                DeathPoses.FrontState, DeathPoses.BackState, DeathPoses.LeftState, DeathPoses.RightState,
                DeathPoses.HeadFrontState, DeathPoses.HeadBackState, DeathPoses.RunningState,
            });
            soldierStates.AddRange(DeathPoses.RandomStates);
            SoldierController = Controller("Soldier", soldierStates.ToArray(),
                F("Speed"), B("Guard"), T("Swing"), T("Stagger"), T("ShieldHit"), F("DeathLift"));
            // Each avatar in this array gets its own body on every soldier prefab, so two entries
            // mean bodies A and B.
            SoldierAvatars = new[] { new Avatar { name = "Soldier Avatar A" }, new Avatar { name = "Soldier Avatar B" } };

            // A single upright card 0.6 m wide and 1.8 m tall, standing on y 0 in the plane z 0;
            // the two triangles split it along the diagonal from vertex 0 to vertex 2.
            SoldierMesh = new Mesh
            {
                name = "Soldier Card",
                vertices = new[] { new Vector3(-0.3f, 0f, 0f), new Vector3(0.3f, 0f, 0f), new Vector3(0.3f, 1.8f, 0f), new Vector3(-0.3f, 1.8f, 0f) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            // Computes the bounds from the vertices just set, so they span the whole 1.8 m card.
            SoldierMesh.RecalculateBounds();

            BulletHole = Wiring.Material("Bullet Hole");
            BloodStain = Wiring.Material("Blood Stain");
            ReliefRing = Wiring.Material("Relief Ring");

            ThrowingAxe = Asset("Throwing Axe").AddComponent<EnemyProjectile>();
            Set(ThrowingAxe, "hitMask", ThrowMask);

            GrenadePrefab = Asset("Grenade").AddComponent<Grenade>();
            Set(GrenadePrefab, "bounceMask", GroundMask);

            GameObject tracer = Asset("Tracer");
            tracer.AddComponent<LineRenderer>();
            TracerPrefab = tracer.AddComponent<Tracer>();

            SparkPrefab = Effect("Spark", 0.3f);
            BloodPrefab = Effect("Blood", 1f);
            // Unlike spark and blood, splinters are a bare ParticleSystem with no PooledEffect or
            // lifetime.
            SplinterPrefab = Asset("Splinters").AddComponent<ParticleSystem>();

            GameObject emitters = Asset("Surface Emitters");
            SurfaceEmittersPrefab = emitters.AddComponent<SurfaceEmitters>();
            // The three particle systems are children of the one prefab root, so an instance of
            // the prefab carries all three together.
            Set(SurfaceEmittersPrefab, "puffs", Child(emitters.transform, "Puffs", Vector3.zero).AddComponent<ParticleSystem>());
            Set(SurfaceEmittersPrefab, "chips", Child(emitters.transform, "Chips", Vector3.zero).AddComponent<ParticleSystem>());
            Set(SurfaceEmittersPrefab, "drops", Child(emitters.transform, "Drops", Vector3.zero).AddComponent<ParticleSystem>());

            // Made last because SoldierPrefab reads SoldierAvatars and SoldierController, which
            // are set above; allies go on AllyLayer and carry no shield.
            AllyPrefab = SoldierPrefab<Ally>("English Soldier", AllyLayer, false);
        }

        static AnimatorControllerParameter F(string name) => new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Float };
        static AnimatorControllerParameter B(string name) => new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool };
        static AnimatorControllerParameter T(string name) => new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Trigger };

        /// <summary>
        /// Bundles the name, the state list and the parameters into one controller; the states
        /// array is taken as given, with no check for duplicates.
        /// </summary>
        static RuntimeAnimatorController Controller(string name, string[] states, params AnimatorControllerParameter[] parameters)
        {
            return new RuntimeAnimatorController { name = name, states = states, parameters = parameters };
        }

        // A prefab root: an asset from the start, so nothing on it wakes.
        public static GameObject Asset(string name, int layer = Default)
        {
            var go = new GameObject(name);
            PlayerLoop.MarkAsset(go);
            go.layer = layer;
            return go;
        }

        /// <summary>
        /// Each effect is an asset with its own particle system, and the lifetime given here is set
        /// on its PooledEffect: 0.3 for sparks and 1 for blood.
        /// </summary>
        PooledEffect Effect(string name, float lifetime)
        {
            GameObject go = Asset(name);
            go.AddComponent<ParticleSystem>();
            PooledEffect effect = go.AddComponent<PooledEffect>();
            Set(effect, "lifetime", lifetime);
            return effect;
        }

        // A gun: its model's named points (PlayerWeapon finds them by name).
        public static GameObject GunModel(string name, float length)
        {
            // Only the z offsets scale with length, while x and y stay fixed. For a length of 1
            // the muzzle sits at z 1, the left grip at 0.55, the ejector at 0.35 and the magazine
            // at 0.3.
            GameObject gun = Asset(name);
            Child(gun.transform, "Muzzle", new Vector3(0f, 0.05f, length));
            Child(gun.transform, "Ejector", new Vector3(0.03f, 0.06f, length * 0.35f));
            Child(gun.transform, "LeftGrip", new Vector3(0f, -0.03f, length * 0.55f));
            Child(gun.transform, "LeftMag", new Vector3(0f, -0.12f, length * 0.3f));
            return gun;
        }

        // A Viking of one kind: his own prefab, so his pool and his name are his kind's.
        Enemy VikingPrefab(string name, bool shield, bool heavy)
        {
            // The throw point sits 0.3 m right, 0.2 m ahead and 1.6 m up. Heavy kinds scale the
            // whole root, children included, to 1.1 wide and deep and 1.05 tall.
            Enemy enemy = SoldierPrefab<Enemy>(name, EnemyLayer, shield);
            Set(enemy, "throwPoint", Child(enemy.transform, "ThrowPoint", new Vector3(0.3f, 1.6f, 0.2f)).transform);
            if (heavy) enemy.transform.localScale = new Vector3(1.1f, 1.05f, 1.1f);
            // The array is replaced by a copy with the new kind at the end, so a reference to the
            // old array does not see the addition.
            var all = new System.Collections.Generic.List<Enemy>(VikingPrefabs) { enemy };
            VikingPrefabs = all.ToArray();
            return enemy;
        }

        // A soldier: body capsule, head, a shield where he carries one, and two bodies to choose from.
        T SoldierPrefab<T>(string name, int layer, bool shield) where T : Component
        {
            GameObject root = Asset(name, layer);
            T soldier = root.AddComponent<T>();
            // The body capsule is centred at 0.75 with height 1.5, so it runs from the ground to
            // 1.5 m. The head sphere at 1.65 with radius 0.15 spans 1.5 to 1.8, so body and head
            // meet without overlapping.
            Capsule(root, new Vector3(0f, 0.75f, 0f), 0.35f, 1.5f);

            GameObject head = Child(root.transform, "Head", new Vector3(0f, 1.65f, 0f));
            head.AddComponent<SphereCollider>().radius = 0.15f;
            head.AddComponent<HeadHitbox>();

            if (shield)
            {
                // The board sits 0.15 m left and 0.45 m ahead. Its 0.9 m tall box, centred at
                // 1.05, covers heights from 0.6 to 1.5 m.
                GameObject board = Child(root.transform, "Shield", new Vector3(-0.15f, 1.05f, 0.45f));
                Box(board, Vector3.zero, new Vector3(0.8f, 0.9f, 0.08f));
                BulletBlocker blocker = board.AddComponent<BulletBlocker>();
                Set(blocker, "model", Child(board.transform, "Shield Model", Vector3.zero));
            }

            // There is one Animator per avatar, all sharing SoldierController, and each body is
            // lettered from 'A' upward. RandomAppearance receives the whole set.
            var models = new Animator[SoldierAvatars.Length];
            for (int i = 0; i < models.Length; i++)
            {
                GameObject body = Child(root.transform, "Body " + (char)('A' + i), Vector3.zero);
                Animator animator = body.AddComponent<Animator>();
                animator.avatar = SoldierAvatars[i];
                animator.runtimeAnimatorController = SoldierController;
                models[i] = animator;
            }
            RandomAppearance look = root.AddComponent<RandomAppearance>();
            Set(look, "models", models);
            return soldier;
        }

        // The player's body: the humanoid bones PlayerAnimation and PlayerReloadPose ask for, by
        // their HumanBodyBones names, the gun socket in the right hand.
        public static Transform HumanBones(Transform model, out Transform[] spine, out Transform gunSocket)
        {
            // Builds the bone chain upward from hips at 1 m. Spine, chest, upper chest, neck and
            // head follow at 1.1, 1.25, 1.4, 1.55 and 1.65.
            Transform hips = Bone(model, HumanBodyBones.Hips, new Vector3(0f, 1f, 0f));
            Transform spineBone = Bone(hips, HumanBodyBones.Spine, new Vector3(0f, 0.1f, 0f));
            Transform chest = Bone(spineBone, HumanBodyBones.Chest, new Vector3(0f, 0.15f, 0f));
            Transform upper = Bone(chest, HumanBodyBones.UpperChest, new Vector3(0f, 0.15f, 0f));
            Transform neck = Bone(upper, HumanBodyBones.Neck, new Vector3(0f, 0.15f, 0f));
            Transform head = Bone(neck, HumanBodyBones.Head, new Vector3(0f, 0.1f, 0f));
            Bone(head, HumanBodyBones.LeftEye, new Vector3(-0.03f, 0.08f, 0.09f));
            Bone(head, HumanBodyBones.RightEye, new Vector3(0.03f, 0.08f, 0.09f));
            Transform hand = null;
            // Side -1 builds the left limbs and +1 the right, mirroring every x offset. A hand
            // lands 0.05 + 0.12 + 0.28 + 0.25 = 0.70 m from the centre line. The feet end at 1 −
            // 0.05 − 0.45 − 0.42 = 0.08 m.
            foreach (int side in new[] { -1, 1 })
            {
                bool left = side < 0;
                Transform shoulder = Bone(upper, left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, new Vector3(side * 0.05f, 0.1f, 0f));
                Transform arm = Bone(shoulder, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, new Vector3(side * 0.12f, 0f, 0f));
                Transform fore = Bone(arm, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, new Vector3(side * 0.28f, 0f, 0f));
                Transform palm = Bone(fore, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, new Vector3(side * 0.25f, 0f, 0f));
                // Keeps the right hand for the gun socket; the loop always runs side +1, so hand
                // is set before it is used.
                if (!left) hand = palm;
                Transform thigh = Bone(hips, left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, new Vector3(side * 0.1f, -0.05f, 0f));
                Transform shin = Bone(thigh, left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.45f, 0f));
                Bone(shin, left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, new Vector3(0f, -0.42f, 0f));
            }
            // Lists the spine bones from lowest to highest; this is the set StageScene passes to
            // PlayerAnimation as spineBones.
            spine = new[] { spineBone, chest, upper };
            gunSocket = Child(hand, "GunSocket", new Vector3(0.02f, -0.02f, 0.05f)).transform;
            return hips;
        }

        /// <summary>
        /// Each bone is named with the enum's own name, such as "LeftUpperArm", which is the name
        /// that lookups by HumanBodyBones name match.
        /// </summary>
        static Transform Bone(Transform parent, HumanBodyBones bone, Vector3 at) => Child(parent, bone.ToString(), at).transform;
    }
}
