/*
 * Sets up the player two ways for shooting tests. Hands.Player builds the rig by hand as a
 * marked-asset template, wiring private fields by reflection, and returns the PlayerWeapon of one
 * instantiated copy; Hands.Stage boots the host Game, loads the stage and sets the player before a
 * Viking. The tests then drive input actions and advance time in fixed frames through Hands.Run or
 * the Game's Wait and Step. The WeaponData stays shared with the live copy, so a test may change
 * it after building.
 */
using System.IO;
using System.Reflection;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The player's hands on their own: a view, a gun socket, the effects the shots need.
    internal static class Hands
    {
        public const float Frame = 1f / 60f;

        public static void Set(object target, string field, object value)
        {
            // Walks up from the runtime type because reflection on a derived type does not return
            // private fields declared on its bases; a name found on no type throws.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info != null) { info.SetValue(target, value); return; }
            }
            throw new System.MissingFieldException(target.GetType().Name, field);
        }

        public static GameObject Part(string name, GameObject parent = null)
        {
            var go = new GameObject(name);
            // Parentless parts are marked as assets, as the rig, the prefabs and the gun model
            // are; children keep their local placement under the parent.
            if (parent == null) PlayerLoop.MarkAsset(go);
            else go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static InputAction Action(string name) => InputSystem.actions.FindAction(name);

        // The rig as a prefab, then one live copy of it: the player (Health, PlayerWeapon,
        // PlayerGrenades) and his view. Every player action starts at rest.
        public static GameObject Player(WeaponData gun, GrenadeData grenade = null)
        {
            PlayerLoop.DestroyAll();
            InputSystem.actions.FindActionMap("Player").Enable();
            foreach (var name in new[] { "Player/Attack", "Player/Aim", "Player/Reload", "Player/Throw" }) Action(name).SetValue(0f);

            var rig = Part("Rig");
            var player = Part("Player", rig);
            player.AddComponent<Health>();
            var view = Part("View", rig).AddComponent<PlayerCamera>();
            Set(view, "target", player.transform);
            Set(view, "aimOffset", new Vector3(1.25f, 0.25f, -2f));

            var flash = Part("Flash", rig).AddComponent<MuzzleFlash>();
            foreach (var name in new[] { "flash", "fireball", "flashCone", "smoke", "shells" })
                Set(flash, name, Part(name, flash.gameObject).AddComponent<ParticleSystem>());
            Set(flash, "flashLight", Part("Light", flash.gameObject).AddComponent<Light>());

            var effects = Part("Effects", rig).AddComponent<ImpactEffects>();
            Set(effects, "sparkPrefab", Part("Spark").AddComponent<PooledEffect>());
            Set(effects, "bloodPrefab", Part("Blood").AddComponent<PooledEffect>());

            var tracer = Part("Tracer");
            tracer.AddComponent<LineRenderer>();

            var model = Part("Gun");
            // The muzzle sits 0.6 ahead on the gun model, and the model hangs on the WeaponData
            // rather than in the rig.
            Part("Muzzle", model).transform.localPosition = new Vector3(0f, 0f, 0.6f);
            gun.model = model;

            var weapon = player.AddComponent<PlayerWeapon>();
            Set(weapon, "weapons", new[] { gun });
            Set(weapon, "playerCamera", view);
            Set(weapon, "gunSocket", Part("Socket", player).transform);
            Set(weapon, "muzzleFlash", flash);
            Set(weapon, "tracerPrefab", tracer.AddComponent<Tracer>());
            Set(weapon, "effects", effects);
            // ~0 sets every bit of the mask, so shots can hit on any layer.
            Set(weapon, "hitMask", (LayerMask)~0);

            if (grenade != null)
            {
                var shell = Part("Grenade").AddComponent<Grenade>();
                var director = Part("Director", rig).AddComponent<StageDirector>();
                Set(director, "player", player.GetComponent<Health>());
                Set(director, "camps", new Camp[0]);
                var grenades = player.AddComponent<PlayerGrenades>();
                Set(grenades, "data", grenade);
                Set(grenades, "startCount", 1);
                Set(grenades, "grenadePrefab", shell);
                Set(grenades, "playerCamera", view);
                Set(grenades, "director", director);
                var hand = Part("Hand", player);
                hand.transform.localPosition = new Vector3(0f, 0f, 10f);
                Set(grenades, "throwPoint", hand.transform);
                Set(grenades, "blastMask", (LayerMask)~0);
            }

            // Instantiating the rig copies its whole tree; references among its parts point into
            // the copy, while the gun, the tracer and the effect prefabs stay shared.
            var live = Object.Instantiate(rig);
            return live.GetComponentInChildren<PlayerWeapon>().gameObject;
        }

        public static WeaponData Gun()
        {
            var gun = ScriptableObject.CreateInstance<WeaponData>();
            // Zeroes the ready times and every recoil and kick value, leaving the rate, magazine
            // and spread fields for each test to set.
            gun.readyTime = gun.readyFireTime = 0f;
            gun.recoilPitch = gun.recoilYaw = 0f;
            gun.kickPitch = gun.kickYaw = gun.kickRoll = gun.kickBack = gun.kickFov = 0f;
            return gun;
        }

        // A man of this much health standing as a box at this place.
        public static Health Target(Vector3 at, float health, float size = 0.3f)
        {
            var go = new GameObject("Target");
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(size, size, size);
            var man = go.AddComponent<Health>();
            man.ResetTo(health);
            return man;
        }

        // The stage as the host builds it, the player set down 12 m before the nearest Viking with
        // no shield, facing him; the Viking's name is what the host's aim command takes.
        public static Game Stage(out Enemy viking)
        {
            var game = new Game(TextWriter.Null);
            // A fresh file name under the temp folder each call, so no run finds another's.
            game.Boot(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".json"));
            UnityEngine.Random.InitState(1066); // the same run each time
            game.Load(StageScene.Name);
            game.Wait(0.5f);

            var player = Hands.Live<PlayerWeapon>().transform;
            viking = null;
            // Squared distances order the same as distances without roots; the first enemy alive
            // and unblocked seeds the choice.
            foreach (var enemy in PlayerLoop.All<Enemy>())
                if (!enemy.Health.IsDead && enemy.GetComponentInChildren<BulletBlocker>() == null
                    && (viking == null || (enemy.transform.position - player.position).sqrMagnitude < (viking.transform.position - player.position).sqrMagnitude))
                    viking = enemy;

            // The level direction from the Viking to the player; he is put 12 along it and 0.2 up,
            // facing back along it.
            Vector3 away = player.position - viking.transform.position;
            away.y = 0f;
            var body = player.GetComponent<CharacterController>();
            // The CharacterController is switched off around the move, since an enabled controller
            // would keep its own position over the teleport.
            body.enabled = false;
            player.SetPositionAndRotation(viking.transform.position + away.normalized * 12f + Vector3.up * 0.2f,
                Quaternion.LookRotation(-away, Vector3.up));
            body.enabled = true;
            // Past harm, so that the Vikings' blows leave him standing through the test.
            player.GetComponent<Health>().Revive(600f);
            game.Wait(0.2f);
            return game;
        }

        public static T Live<T>() where T : Component
        {
            // The first object the loop yields, or null if there is none.
            foreach (var thing in PlayerLoop.All<T>()) return thing;
            return null;
        }

        /// <summary>
        /// Unity names instantiated copies with a trailing (Clone); stripping it gives the name the
        /// host's aim command takes.
        /// </summary>
        public static string Name(Component thing) => thing.gameObject.name.Replace("(Clone)", "").Trim();

        public static void Run(float seconds)
        {
            // The 1e-4 margin keeps float drift from adding a frame: after 60 additions of 1/60
            // the sum may fall just short of 1 and run a 61st.
            for (float t = 0f; t < seconds - 1e-4f; t += Frame) PlayerLoop.Step(Frame);
        }
    }

    public class WeaponTests
    {
        [Fact]
        public void AimedShotsKillAVikingByTheHeadAndTheMagazineRunsDownAndReloads()
        {
            var game = Hands.Stage(out Enemy viking);
            var weapon = Hands.Live<PlayerWeapon>();
            HitConfirm heard = HitConfirm.None;
            // Flags from every hit are ORed together, so the kill and the headshot may come from
            // different hits.
            weapon.Hit += confirm => heard |= confirm;

            // Down the sights, a shot at a time, each at the head of the nearest of his kind.
            Hands.Action("Player/Aim").SetValue(1f);
            game.Wait(0.3f);
            // At most 12 aimed shots, 0.3 s apart, stopping at the first kill by the head.
            for (int shot = 0; shot < 12 && weapon.HeadshotKills == 0; shot++)
            {
                game.Run("aim " + Hands.Name(viking) + " head");
                game.Run("press Player/Attack");
                game.Wait(0.3f);
            }
            Hands.Action("Player/Aim").SetValue(0f);
            Assert.Equal(1, weapon.HeadshotKills);
            Assert.Equal(HitConfirm.Kill | HitConfirm.Headshot, heard & (HitConfirm.Kill | HitConfirm.Headshot));

            Hands.Action("Player/Attack").SetValue(1f);
            // The loop gives the held trigger up to 600 frames to empty the magazine and stops at
            // the frame reloading begins; Ammo must then read 0.
            for (int frame = 0; frame < 600 && !weapon.IsReloading; frame++) game.Step();
            Hands.Action("Player/Attack").SetValue(0f);
            Assert.True(weapon.IsReloading);
            Assert.Equal(0, weapon.Ammo);
            // A tenth of a second past the reload time the magazine is full again.
            game.Wait(weapon.Current.reloadTime + 0.1f);
            Assert.False(weapon.IsReloading);
            Assert.Equal(weapon.Current.magazineSize, weapon.Ammo);
        }

        [Fact]
        public void HeldTriggerFiresAtTheFireRateAndASemiAutomaticOncePerPress()
        {
            var gun = Hands.Gun();
            gun.fireRate = 10f;
            gun.magazineSize = 100;
            var weapon = Hands.Player(gun).GetComponent<PlayerWeapon>();
            int shots = 0;
            weapon.Fired += () => shots++;

            Hands.Action("Player/Attack").SetValue(1f);
            Hands.Run(1f);
            // Ten a second for sixty frames: 10 shots from 100 rounds leaves 90.
            Assert.Equal(10, shots);
            Assert.Equal(90, weapon.Ammo);

            // The live weapon reads the same WeaponData, so this change reaches it; a trigger held
            // through the change fires no more.
            gun.automatic = false;
            Hands.Run(1f);
            Assert.Equal(10, shots);
            Hands.Action("Player/Attack").SetValue(0f);
            Hands.Action("Player/Attack").Press();
            Hands.Run(0.5f);
            Assert.Equal(11, shots);
        }

        [Fact]
        public void APerRoundGunLoadsARoundEachReloadTimeAndFiresWhatItHolds()
        {
            var gun = Hands.Gun();
            gun.reloadsPerRound = true;
            gun.magazineSize = 4;
            gun.reloadTime = 0.5f;
            gun.fireRate = 20f;
            var weapon = Hands.Player(gun).GetComponent<PlayerWeapon>();

            Hands.Action("Player/Attack").SetValue(1f);
            // Twenty a second for 0.2 s, 12 frames, allows four shots, emptying the magazine of 4.
            Hands.Run(0.2f);
            Hands.Action("Player/Attack").SetValue(0f);
            Assert.Equal(0, weapon.Ammo);

            // Loading one round each 0.5 s, 1.05 s brings in two, and the magazine, still short of
            // 4, keeps reloading.
            Hands.Run(1.05f);
            Assert.True(weapon.IsReloading);
            Assert.Equal(2, weapon.Ammo);

            Hands.Action("Player/Attack").SetValue(1f);
            // One frame of trigger breaks off the reload and fires one of the two rounds, leaving
            // 1.
            Hands.Run(Hands.Frame);
            Assert.False(weapon.IsReloading);
            Assert.Equal(1, weapon.Ammo);
        }

        [Fact]
        public void ShotsScatterFromTheHipAndGoStraightDownTheSights()
        {
            var gun = Hands.Gun();
            gun.hipSpread = 10f;
            gun.adsSpread = 0f;
            gun.bloomPerShot = 0f;
            gun.damage = 1f;
            gun.magazineSize = 1000;
            var weapon = Hands.Player(gun).GetComponent<PlayerWeapon>();
            // One frame is run before the view's position and forward are read to set the target
            // 20 ahead.
            Hands.Run(Hands.Frame);
            Transform view = weapon.transform.parent.GetComponentInChildren<PlayerCamera>().transform;
            var target = Hands.Target(view.position + view.forward * 20f, 1000f);

            Hands.Action("Player/Attack").SetValue(1f);
            Hands.Run(2f);
            Hands.Action("Player/Attack").SetValue(0f);
            // Each hit costs 1, so from the hip fewer than 5 hits land on the 0.3 box in two
            // seconds.
            Assert.True(1000f - target.Current < 5f);

            Hands.Action("Player/Aim").SetValue(1f);
            Hands.Run(1f);
            float before = target.Current;
            Hands.Action("Player/Attack").SetValue(1f);
            Hands.Run(2f);
            // 20 points lost at 1 damage each is 20 hits in the two seconds, within 0.01.
            Assert.Equal(20f, before - target.Current, 0.01f);
        }
    }
}
