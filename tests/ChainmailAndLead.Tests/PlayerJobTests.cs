/*
 * Drives the player's behaviour through a booted game and asserts on the outcome. Each test builds
 * a stage, feeds input as text commands through game.Run, and advances time with Wait or Step. It
 * then checks the player's components, private fields read by name, the HUD and the rendered
 * screen. Helpers reach live components, move the player with his controller switched off, and set
 * up walls, crowds or a facing man. Several tests hook events such as Fired, Hit, ShieldBroken or
 * Exploded and record state at that moment, because by the end of the wait it may have cleared.
 * Two tests start from Hands.Stage instead, and the bullet test builds its own gun and targets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The player's jobs played on the stage as the host builds it: moving, the view, the guns'
    // and grenades' extras, his health and comebacks, and his body's animation.
    public class PlayerJobTests
    {
        static Game Stage()
        {
            // Output is thrown away, and each boot gets a save path named by a new Guid under the
            // temp folder, so no two tests share a save file.
            var game = new Game(TextWriter.Null);
            game.Boot(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".json"));
            // Seeded after boot and before the scene loads, so random draws made while loading
            // repeat from run to run.
            UnityEngine.Random.InitState(1066); // the same run each time
            game.Load(StageScene.Name);
            // 0.3 s of play passes before a test takes over.
            game.Wait(0.3f);
            return game;
        }

        /// <summary>
        /// Shorthand for Hands.Live, used throughout to reach a live component of the given type.
        /// </summary>
        static T One<T>() where T : Component => Hands.Live<T>();

        /// <summary>
        /// Reads a non-public field by name through Wiring, for state such as shake, yaw or
        /// crowdBlend that the component doesn't expose; a misspelt or renamed field fails only
        /// when the test runs.
        /// </summary>
        static T Get<T>(object target, string field) => Wiring.Get<T>(target, field);

        /// <summary>
        /// Invariant culture with up to three decimals, so the numbers put into command strings
        /// read the same on a machine whose culture writes a comma for the decimal point.
        /// </summary>
        static string N(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// The CharacterController is switched off around the move, since while it is enabled it
        /// can restore its own position over a direct transform write; only yaw is set, pitch and
        /// roll are zero.
        /// </summary>
        static void Place(Transform player, Vector3 at, float yaw)
        {
            var body = player.GetComponent<CharacterController>();
            body.enabled = false;
            player.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            body.enabled = true;
        }

        // A mouse move that turns the unzoomed view by this many degrees.
        static void Turn(Game game, float degrees)
        {
            var view = One<PlayerCamera>();
            // The look delta is the wanted degrees divided by the view's sensitivity times the
            // global mouse setting, so with 2 and 1.5 a 90° turn sends 90 / 3 = 30; aiming also
            // divides by the gun's zoom, so this holds only unzoomed.
            game.Run("look " + N(degrees / (Get<float>(view, "sensitivity") * GameSettings.MouseSensitivity)) + " 0");
        }

        static GameObject Wall(Vector3 at, Quaternion turn, Vector3 size)
        {
            // A bare object with a box collider and nothing else; callers destroy it themselves.
            var wall = new GameObject("Wall");
            wall.transform.SetPositionAndRotation(at, turn);
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        /// <summary>
        /// The living enemy closest to the point among those the filter passes, compared by squared
        /// distance; null when none passes, which the comeback test uses to show no Viking within
        /// 15 m.
        /// </summary>
        static Enemy Nearest(Vector3 at, System.Func<Enemy, bool> which)
        {
            Enemy best = null;
            foreach (var enemy in PlayerLoop.All<Enemy>())
                if (!enemy.Health.IsDead && which(enemy)
                    && (best == null || (enemy.transform.position - at).sqrMagnitude < (best.transform.position - at).sqrMagnitude))
                    best = enemy;
            return best;
        }

        // Three Vikings brought round him, close.
        static void Crowd(Transform player)
        {
            // Each pass takes the nearest living enemy still over 3 m away, so one already brought
            // in at 1.3 m is not chosen again; the three land 1.3 m out at 0°, 120° and 240° round
            // him, at his height, and this needs three such enemies alive.
            for (int i = 0; i < 3; i++)
            {
                Enemy viking = Nearest(player.position, e => Vector3.Distance(e.transform.position, player.position) > 3f);
                viking.transform.position = player.position + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 1.3f;
            }
        }

        // The player set down this far before the man, facing him, and the man facing back.
        static void Before(Transform player, Transform man, float distance)
        {
            // Flat direction from the man to the player; closer than 0.1 m (squared 0.01) it falls
            // back to Vector3.back so normalising never works on a near-zero vector.
            Vector3 away = player.position - man.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;
            // Lifted 0.2 m, with yaw from LookRotation(-away) so he faces the man.
            Place(player, man.position + away * distance + Vector3.up * 0.2f, Quaternion.LookRotation(-away).eulerAngles.y);
            man.rotation = Quaternion.LookRotation(away);
        }

        static bool Playing(string clip)
        {
            // A prefix match: any playing clip whose name begins with the text counts.
            foreach (var source in PlayerLoop.All<AudioSource>())
                if (source.isPlaying && source.clip != null && source.clip.name.StartsWith(clip)) return true;
            return false;
        }

        static int Shown(string name)
        {
            int count = 0;
            // Strips "(Clone)", which Unity appends to instantiated copies, so spawned objects
            // count alongside ones already named that way.
            foreach (var thing in PlayerLoop.All<Transform>())
                if (thing.gameObject.name.Replace("(Clone)", "").Trim() == name) count++;
            return count;
        }

        /// <summary>
        /// Q gives the first descendant element with that name under the Hud's UIDocument root.
        /// </summary>
        static VisualElement HudElement(string name) => One<Hud>().GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(name);

        [Fact]
        public void HeMovesWithTheViewSprintsRollsPastHarmAndTurnsWithTheViewWhileAiming()
        {
            var game = Stage();
            var mover = One<PlayerController>();
            Transform body = mover.transform;
            var health = body.GetComponent<Health>();

            // A quarter turn of the view: forward on the stick is now east, and he turns that way.
            Turn(game, 90f);
            Vector3 start = body.position;
            game.Run("hold Player/Move 0 1 0.5");
            Vector3 walked = body.position - start;
            Assert.Equal(mover.FootSpeed(false, false) * 0.5f, walked.x, 1);
            Assert.Equal(0f, walked.z, 1);
            Assert.Equal(90f, body.eulerAngles.y, 1);

            start = body.position;
            // Sprint is held before the move and released after it, so the whole half second runs
            // at FootSpeed(false, true).
            game.Run("hold Player/Sprint 1 0");
            game.Run("hold Player/Move 0 1 0.5");
            game.Run("hold Player/Sprint 0 0");
            Assert.Equal(mover.FootSpeed(false, true) * 0.5f, (body.position - start).x, 1);

            // Aiming, the body keeps to the view while he strafes, and follows it round.
            game.Run("hold Player/Aim 1 0");
            // Strafing right while aiming leaves the body at 90°; after the view turns back 30°,
            // 0.1 s is enough for the body to match mover.View.
            game.Run("hold Player/Move 1 0 0.3");
            Assert.Equal(90f, body.eulerAngles.y, 1);
            Turn(game, -30f);
            game.Wait(0.1f);
            Assert.Equal(mover.View, body.eulerAngles.y, 1);
            game.Run("hold Player/Aim 0 0");

            // The roll: five metres along his facing, past harm for its first part.
            start = body.position;
            // The roll starts on the press itself, and a 30-point hit straight after leaves health
            // at Max, so the roll's opening part is unhurtable.
            game.Run("press Player/Dodge");
            Assert.True(mover.IsRolling);
            health.TakeDamage(30f);
            Assert.Equal(health.Max, health.Current);
            // By 0.75 s the roll is over, Unhurtable is cleared, and he is 5 m from where it
            // began; precision 0 allows about half a metre either way.
            game.Wait(0.75f);
            Assert.False(mover.IsRolling);
            Assert.False(health.Unhurtable);
            Assert.Equal(5f, Vector3.Distance(start, body.position), 0);
        }

        [Fact]
        public void TheViewTurnsZoomsKicksKeepsOffWallsSwapsShouldersAndRisesOverACrowd()
        {
            var game = Stage();
            var view = One<PlayerCamera>();
            var cam = view.GetComponent<Camera>();
            var weapon = One<PlayerWeapon>();
            Transform player = weapon.transform;
            // The combined factor the look delta is scaled by, used to predict the aimed yaw
            // change below.
            float sensitivity = Get<float>(view, "sensitivity") * GameSettings.MouseSensitivity;

            // A hurt shakes the view.
            player.GetComponent<Health>().TakeDamage(5f);
            Assert.True(Get<float>(view, "shake") > 0f);
            player.GetComponent<Health>().Revive(600f);

            // Down the sights: the lens narrows by the gun's zoom and the mouse turns less with it.
            game.Run("hold Player/Aim 1 0");
            game.Wait(0.3f);
            // 60 is the unzoomed field of view, checked again once aim is released; aimed it is 60
            // / adsZoom, so a zoom of 1.5 gives 40.
            Assert.Equal(60f / weapon.Current.adsZoom, cam.fieldOfView, 1);
            float yaw = Get<float>(view, "yaw");
            game.Run("look 10 0");
            // A 10-unit look delta aimed turns the yaw by 10 × sensitivity / adsZoom, to two
            // decimals.
            Assert.Equal(10f * sensitivity / weapon.Current.adsZoom, Get<float>(view, "yaw") - yaw, 2);

            // A shot rides the view up and kicks the lens, and part of the climb settles back.
            float pitch = Get<float>(view, "pitch");
            float kicked = 0f, climbed = 0f;
            // Climb is measured at the moment of the shot, as start pitch minus current pitch, so
            // a view riding up gives a positive number.
            weapon.Fired += () => climbed = pitch - Get<float>(view, "pitch");
            game.Run("press Player/Attack");
            // Steps up to 20 frames until the shot is seen; the lens kick is read on that same
            // frame, while the field of view still differs from the aimed value.
            for (int i = 0; i < 20 && climbed == 0f; i++) game.Step();
            kicked = Mathf.Abs(cam.fieldOfView - 60f / weapon.Current.adsZoom);
            Assert.True(climbed > 0f);
            Assert.True(kicked > 0.01f);
            game.Wait(1f);
            float settled = pitch - Get<float>(view, "pitch");
            // After a second, some climb remains but less than 90% of what the shot gave.
            Assert.True(settled < climbed * 0.9f && settled > 0f, "climbed " + climbed + ", settled " + settled);
            game.Run("hold Player/Aim 0 0");
            game.Wait(0.5f);
            Assert.Equal(60f, cam.fieldOfView, 1);

            // A wall just behind him: the view pulls in before it rather than through it.
            Vector3 back = -player.forward, right = player.right;
            // Distance of the view behind him measured along his back; at the start it exceeds 1.5
            // m.
            float behind = Vector3.Dot(view.transform.position - player.position, back);
            Assert.True(behind > 1.5f);
            // Wall 1.1 m behind, centred 1.5 m up, 8 m wide and 0.2 m thick, turned with him so it
            // lies across his back; after 0.1 s the view must sit between him and it, 0 to 1 m
            // back.
            GameObject wall = Wall(player.position + back * 1.1f + Vector3.up * 1.5f, player.rotation, new Vector3(8f, 4f, 0.2f));
            game.Wait(0.1f);
            behind = Vector3.Dot(view.transform.position - player.position, back);
            Assert.True(behind > 0f && behind < 1f, "behind " + behind);
            Object.Destroy(wall);

            // A wall close on his right: after a moment the view swaps to the left shoulder.
            Assert.True(Vector3.Dot(view.transform.position - player.position, right) > 0.5f);
            // Wall 0.8 m to his right, 10 m long along his facing; the view starts over 0.5 m
            // right and after 1.2 s must be over 0.5 m left.
            wall = Wall(player.position + right * 0.8f + Vector3.up * 1.5f, player.rotation, new Vector3(0.2f, 4f, 10f));
            game.Wait(1.2f);
            Assert.True(Vector3.Dot(view.transform.position - player.position, right) < -0.5f);
            Object.Destroy(wall);
            // A further 1.5 s passes after the wall goes, before the view height is taken as the
            // uncrowded value.
            game.Wait(1.5f);

            // Three Vikings pressing close: the view rises over them and comes nearer.
            float height = view.transform.position.y - player.position.y;
            Crowd(player);
            game.Wait(1.2f);
            // After 1.2 s with three Vikings at 1.3 m, the crowd blend exceeds 0.5 and the view
            // stands over 0.2 m higher above him than before.
            Assert.True(Get<float>(view, "crowdBlend") > 0.5f);
            Assert.True(view.transform.position.y - player.position.y > height + 0.2f);
        }

        [Fact]
        public void HitByAThrownAxeAndAHuscarlsBlowHeIsHurtShovedAndTheHudPointsWhereFrom()
        {
            var game = Stage();
            var health = One<PlayerController>().GetComponent<Health>();
            Transform player = health.transform;
            var battle = One<PointBattle>();
            var flash = HudElement("damageFlash");
            bool flashed = false;
            // The flash class is recorded on every health change, since it may be gone by the end
            // of the loop; |= keeps it once seen.
            health.Changed += _ => flashed |= flash.ClassListContains("damage-flash--visible");

            // An axe from a raid's thrower 20 m to his left.
            var throwers = Get<RaidThrowers>(battle, "raiders");
            // The test needs a non-negative slot; the axe is released 20 m to the left of the view
            // and 1.5 m up.
            int slot = throwers.Reserve(Time.time);
            Assert.True(slot >= 0);
            throwers.Release(slot, player.position - One<PlayerCamera>().transform.right * 20f + Vector3.up * 1.5f);
            // Up to 120 frames for the axe to land.
            for (int i = 0; i < 120 && health.Current == health.Max; i++) game.Step();
            Assert.True(health.Current < health.Max);
            var threat = Get<VisualElement>(One<Hud>(), "threatMarker");
            Assert.True(threat.style.opacity.value > 0.5f);
            // The marker must be visible and turned to −90°, toward the side the axe came from.
            Assert.Equal(-90f, threat.style.rotate.value.angle.value, 0);
            Assert.True(flashed);

            // A huscarl's blow: it hurts, and shoves him back from the man.
            Enemy huscarl = Nearest(player.position, e => e.Data.shoveDistance > 0f && e.Data.projectilePrefab == null);
            Assert.NotNull(huscarl);
            // Set 1.3 m before him, facing each other, then up to 600 frames for the blow to land.
            Before(player, huscarl.transform, 1.3f);
            float before = health.Current;
            for (int i = 0; i < 600 && health.Current == before; i++) game.Step();
            Assert.True(health.Current < before);
            Vector3 struck = player.position;
            game.Wait(0.5f);
            Vector3 from = struck - huscarl.transform.position;
            // Half a second after the blow he has moved over 1 m along the flat line from the
            // huscarl through where he was struck.
            Assert.True(Vector3.Dot(player.position - struck, new Vector3(from.x, 0f, from.z).normalized) > 1f);
        }

        [Fact]
        public void AtDeathTheViewFramesHisBodyAndHeReturnsBesideHisOwnMenWithGraceWhileComebacksLast()
        {
            var game = Stage();
            var manager = One<GameManager>();
            var view = One<PlayerCamera>();
            var health = One<PlayerController>().GetComponent<Health>();
            Transform player = health.transform;
            var animator = Get<Animator>(One<PlayerAnimation>(), "animator");
            // With the delay at 1.5 s, the waits after death straddle it: 1.3 s in he is still
            // down, and 1.3 + 0.4 = 1.7 s in he is back.
            Get<ComebackData>(manager, "comeback").comebackDelay = 1.5f;
            int left = manager.ComebacksLeft;

            // He falls in a crowd of Vikings.
            Crowd(player);
            game.Wait(0.3f);
            // 0.3 s after three close Vikings, the view's crowd rule is active before he dies.
            Assert.True(Get<CrowdFramingRule>(view, "crowdRule").Active);
            // 1000 damage is enough to kill him at once: the Dead bool is set and the controller
            // is off without a step.
            health.TakeDamage(1000f);
            Assert.True(animator.GetBool(Animator.StringToHash("Dead")));
            Assert.False(One<PlayerController>().enabled);
            game.Wait(1.3f);
            // 1.3 s into death the view's pitch equals its deathPitch, to within about half a
            // degree.
            Assert.Equal(Get<float>(view, "deathPitch"), view.transform.eulerAngles.x, 0);

            game.Wait(0.4f);
            // On return: full health, Unhurtable, Dead cleared, controller back, one comeback
            // spent and the reinforcement count on screen.
            Assert.Equal(health.Max, health.Current);
            Assert.True(health.Unhurtable);
            Assert.False(animator.GetBool(Animator.StringToHash("Dead")));
            Assert.True(One<PlayerController>().enabled);
            Assert.Equal(left - 1, manager.ComebacksLeft);
            Assert.Contains("REINFORCEMENTS - " + (left - 1) + " LEFT", game.Screen());

            // Beside the nearest Englishman, with no Viking near.
            float nearestMan = float.MaxValue;
            // He must stand within 6 m of some ally, and no living enemy may be within 15 m.
            foreach (var ally in PlayerLoop.All<Ally>())
                nearestMan = Mathf.Min(nearestMan, Vector3.Distance(ally.transform.position, player.position));
            Assert.True(nearestMan < 6f);
            Assert.Null(Nearest(player.position, e => Vector3.Distance(e.transform.position, player.position) < 15f));

            // The view blends back behind him, facing his way, with no crowd framing carried over.
            game.Wait(0.7f);
            // After 0.7 s more the view's yaw matches his, and the crowd blend is exactly zero.
            Assert.Equal(player.eulerAngles.y, view.transform.eulerAngles.y, 0);
            Assert.Equal(0f, Get<float>(view, "crowdBlend"));

            // No comebacks left: the next death ends the run.
            Get<ComebackData>(manager, "comeback").comebacks = manager.Deaths;
            game.Wait(2f);
            health.TakeDamage(1000f);
            game.Step();
            Assert.True(manager.IsOver);
            Assert.Contains("YOU DIED", game.Screen());
        }

        [Fact]
        public void HeSwitchesGunsAndAShotgunKillThrowsTheBodyWithFlashBloodAndAKillMarker()
        {
            // Hands.Stage hands back a stage and one Viking to fight.
            var game = Hands.Stage(out Enemy viking);
            var weapon = One<PlayerWeapon>();
            Transform view = One<PlayerCamera>().transform;
            // Next moves from the carbine to the shotgun, whose label shows 6 / 6.
            game.Run("press Player/Next");
            Assert.Same(game.Assets.Shotgun, weapon.Current);
            Assert.Contains("HUD/ammoLabel: 6 / 6", game.Screen());

            var flash = weapon.GetComponentInChildren<MuzzleFlash>();
            var marker = HudElement("hitMarker");
            bool lit = false, marked = false, heard = false;
            Enemy killed = null;
            Vector3 stood = Vector3.zero;
            // The muzzle light and shell emission are read at the moment of the shot, as both may
            // be over by the end of the wait.
            weapon.Fired += () => lit = Get<Light>(flash, "flashLight").enabled && Get<ParticleSystem>(flash, "shells").emitted > 0;
            // Only the first kill report counts; it records the marker classes, whether the
            // feedback sound plays, the enemy that died with its last shot on this frame, and
            // where that enemy stood.
            weapon.Hit += confirm =>
            {
                if ((confirm & HitConfirm.Kill) == 0 || killed != null) return;
                marked = marker.ClassListContains("hit-marker--visible") && marker.ClassListContains("hit-marker--kill");
                heard = Get<AudioSource>(One<PlayerFeedback>(), "source").isPlaying;
                foreach (var enemy in PlayerLoop.All<Enemy>())
                    if (enemy.Health.IsDead && enemy.LastShotFrame == Time.frameCount) killed = enemy;
                stood = killed.transform.position;
            };

            // Close in on a crowd of them, firing until one falls.
            Before(weapon.transform, viking.transform, 4f);
            game.Run("hold Player/Aim 1 0");
            game.Wait(0.3f);
            for (int shot = 0; shot < 6 && killed == null; shot++)
            {
                game.Run("aim " + Hands.Name(viking));
                game.Run("press Player/Attack");
                game.Wait(0.8f);
            }
            Assert.NotNull(killed);
            Assert.True(lit, "lit");
            Assert.True(marked, "marked");
            Assert.True(heard, "heard");
            // At least one object named BloodStain is on the stage.
            Assert.True(Shown("BloodStain") > 0, "stain");

            // Thrown along the shot, not dropped where he stood.
            Vector3 along = killed.LastShotAlong;
            along.y = 0f;
            game.Wait(1f);
            Assert.True(Vector3.Dot(killed.transform.position - stood, along.normalized) > 1f);

            // Previous returns to the carbine, whose label shows 30 / 30.
            game.Run("press Player/Previous");
            Assert.Same(game.Assets.Carbine, weapon.Current);
            Assert.Contains("HUD/ammoLabel: 30 / 30", game.Screen());
        }

        [Fact]
        public void ShotsCrackAndBreakAShieldAreTurnedByArmourAndRingOffAHelmet()
        {
            var game = Hands.Stage(out Enemy _);
            var weapon = One<PlayerWeapon>();
            var effects = One<ImpactEffects>();
            var broken = HudElement("brokenMarker");
            var blocked = HudElement("blockedMarker");
            var outcomes = new List<PlayerBullets.ShieldOutcome>();
            bool brokenShown = false, crackHeard = false, clinked = false, blockedShown = false;
            HitConfirm confirmed = HitConfirm.None;
            // The broken marker is checked at the moment a Broken outcome arrives.
            weapon.ShieldHit += (owner, outcome) =>
            {
                outcomes.Add(outcome);
                brokenShown |= outcome == PlayerBullets.ShieldOutcome.Broken && broken.ClassListContains("shield-marker--visible");
            };
            weapon.ArmourHit += enemy => blockedShown = blocked.ClassListContains("shield-marker--visible");
            weapon.Hit += confirm => confirmed |= confirm;
            // The sounds are checked at the end of every frame; the handler is removed in finally
            // so a failing assert does not leave it hooked on the static event.
            System.Action listen = () =>
            {
                crackHeard |= Playing("shield crack");
                clinked |= Playing("armour clink");
            };
            PlayerLoop.FrameEnded += listen;
            try
            {
                Enemy shieldman = Nearest(weapon.transform.position, e => e.Data == game.Assets.Shieldman);
                Before(weapon.transform, shieldman.transform, 8f);
                game.Run("hold Player/Aim 1 0");
                game.Wait(0.3f);
                // A carbine round cracks it; a shotgun's load breaks it, the crack then unheard.
                for (int shot = 0; shot < 4 && !crackHeard; shot++)
                {
                    game.Run("aim " + Hands.Name(shieldman));
                    game.Run("press Player/Attack");
                    game.Wait(0.2f);
                }
                game.Run("press Player/Next");
                game.Wait(0.3f);
                for (int shot = 0; shot < 4 && !outcomes.Contains(PlayerBullets.ShieldOutcome.Broken); shot++)
                {
                    game.Run("aim " + Hands.Name(shieldman));
                    game.Run("press Player/Attack");
                    game.Wait(0.8f);
                }
                Assert.Contains(PlayerBullets.ShieldOutcome.Cracked, outcomes);
                Assert.Contains(PlayerBullets.ShieldOutcome.Broken, outcomes);
                Assert.True(crackHeard);
                Assert.True(brokenShown);
                Assert.True(Get<ParticleSystem>(effects, "splinters").emitted > 0);

                // A mailed man shot from his side, clear of his shield: the mail turns it, with a
                // clink; a shot to his helmeted head goes home.
                Enemy mailed = Nearest(weapon.transform.position, e => e.Data.headshotMultiplier > 0f && e.Data.armouredDamage < 1f);
                Before(weapon.transform, mailed.transform, 8f);
                Vector3 away = weapon.transform.position - mailed.transform.position;
                away.y = 0f;
                // He is turned to face along the cross of the flat line to the player and up, so
                // he stands side-on to the shot.
                mailed.transform.rotation = Quaternion.LookRotation(Vector3.Cross(away, Vector3.up));
                game.Run("press Player/Previous");
                game.Wait(0.2f);
                game.Run("aim " + Hands.Name(mailed));
                game.Run("press Player/Attack");
                game.Wait(0.2f);
                Assert.True((confirmed & HitConfirm.Armour) != 0);
                Assert.True(clinked);
                Assert.True(blockedShown);

                // Cleared so only the head shots count: up to six, until a Headshot flag comes
                // back, which must come with Helmet.
                confirmed = HitConfirm.None;
                for (int shot = 0; shot < 6 && (confirmed & HitConfirm.Headshot) == 0; shot++)
                {
                    game.Run("aim " + Hands.Name(mailed) + " head");
                    game.Run("press Player/Attack");
                    game.Wait(0.2f);
                }
                Assert.Equal(HitConfirm.Headshot | HitConfirm.Helmet, confirmed & (HitConfirm.Headshot | HitConfirm.Helmet));
            }
            finally
            {
                PlayerLoop.FrameEnded -= listen;
            }
        }

        [Fact]
        public void ABulletShowsItsTracerFallsOverDistanceAndGoesThroughAManIntoTheNext()
        {
            // No spread or bloom, 10 damage, penetration 1, 100 m/s and semi-automatic, so each
            // press sends one round straight along the view.
            var gun = Hands.Gun();
            gun.hipSpread = 0f;
            gun.bloomPerShot = 0f;
            gun.damage = 10f;
            gun.penetration = 1;
            gun.muzzleVelocity = 100f;
            gun.automatic = false;
            var weapon = Hands.Player(gun).GetComponent<PlayerWeapon>();
            // One frame runs so the view is placed before its position and forward are read.
            Hands.Run(Hands.Frame);
            Transform view = weapon.transform.parent.GetComponentInChildren<PlayerCamera>().transform;
            Vector3 eye = view.position, ahead = view.forward;

            // Three 100-point men at 5, 6 and 7 m on the line; the round takes 10 from the first,
            // 7 from the second behind it, and none from the third.
            var first = Hands.Target(eye + ahead * 5f, 100f);
            var second = Hands.Target(eye + ahead * 6f, 100f);
            var third = Hands.Target(eye + ahead * 7f, 100f);
            Hands.Action("Player/Attack").Press();
            Hands.Run(Hands.Frame);
            // A tracer is live one frame after the press.
            Assert.True(Hands.Live<Tracer>() != null);
            Hands.Run(0.2f);
            Assert.Equal(90f, first.Current, 2);
            Assert.Equal(93f, second.Current, 2);
            Assert.Equal(100f, third.Current);
            foreach (var man in new[] { first, second, third }) Object.Destroy(man.gameObject);

            // 60 m at 100 m/s: 0.6 s of fall, below a man on the line and into one that far lower.
            float drop = 0.5f * -Physics.gravity.y * 0.36f;
            var level = Hands.Target(eye + ahead * 60f, 100f);
            var low = Hands.Target(eye + ahead * 60.5f + Vector3.down * drop, 100f);
            Hands.Run(0.5f);
            Hands.Action("Player/Attack").Press();
            Hands.Run(1f);
            Assert.Equal(100f, level.Current);
            Assert.Equal(90f, low.Current, 2);
        }

        [Fact]
        public void HisBodyAnimatesHisStrideRollPoseShotRoundByRoundReloadThrowAndHurt()
        {
            var game = Stage();
            var animation = One<PlayerAnimation>();
            var animator = Get<Animator>(animation, "animator");
            var pose = One<PlayerReloadPose>();
            var weapon = One<PlayerWeapon>();
            var health = weapon.GetComponent<Health>();
            System.Func<string, int> id = Animator.StringToHash;

            // The Hit bool is set straight after damage, without a step.
            health.TakeDamage(5f);
            Assert.True(animator.GetBool(id("Hit")));

            // A zero duration leaves the input held until the next hold of that action; 0.4 s in,
            // Speed reads 5, MoveZ is over 4 and layer 1 has full weight.
            game.Run("hold Player/Move 0 1 0");
            game.Wait(0.4f);
            Assert.Equal(5f, animator.GetFloat(id("Speed")), 1);
            Assert.True(animator.GetFloat(id("MoveZ")) > 4f);
            Assert.Equal(1f, animator.GetLayerWeight(1));
            game.Run("hold Player/Move 0 0 0");

            // A roll owns the whole body.
            game.Run("press Player/Dodge");
            Assert.True(animator.GetBool(id("Roll")));
            Assert.Equal(0f, animator.GetLayerWeight(1));
            game.Wait(0.8f);
            Assert.Equal(1f, animator.GetLayerWeight(1));

            // The shotgun's hold, its shot, and its reload a round at a time: the gun cants and the
            // left hand goes to the pouch and back for each round.
            game.Run("press Player/Next");
            game.Wait(0.5f);
            // 0.5 s after switching, WeaponPose reads 0.5 for the shotgun.
            Assert.Equal(0.5f, animator.GetFloat(id("WeaponPose")), 2);
            // Two shots 0.8 s apart take the magazine from 6 to 4.
            game.Run("press Player/Attack");
            game.Wait(0.8f);
            game.Run("press Player/Attack");
            game.Wait(0.8f);
            Assert.True(animator.GetBool(id("Fire")));
            Assert.Equal(4, weapon.Ammo);

            Transform socket = Get<Transform>(animation, "gunSocket");
            Transform hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            // The left hand's resting offset from the gun, the base for measuring its reach during
            // the reload.
            Vector3 rest = hand.position - weapon.transform.position;
            float cant = 0f, reach = 0f, progress = 0f;
            game.Run("press Player/Reload");
            Assert.True(animator.GetBool(id("Reloading")));
            // Over 60 frames the peak cant of the socket from GripRest, the peak hand movement
            // relative to the gun and the peak ReloadProgress are kept; by the end both rounds are
            // in.
            for (int frame = 0; frame < 60; frame++)
            {
                game.Step();
                cant = Mathf.Max(cant, Quaternion.Angle(socket.localRotation, weapon.GripRest));
                reach = Mathf.Max(reach, Vector3.Distance(hand.position - weapon.transform.position, rest));
                progress = Mathf.Max(progress, animator.GetFloat(id("ReloadProgress")));
            }
            Assert.Equal(6, weapon.Ammo);
            game.Wait(0.3f);
            // 0.3 s later the hand blend is exactly zero and Reloading is cleared.
            Assert.True(pose.HandBlend == 0f && !animator.GetBool(id("Reloading")));
            Assert.True(cant > 20f, "cant " + cant);
            Assert.True(reach > 0.1f, "reach " + reach);
            Assert.True(progress > 0.8f, "progress " + progress);

            game.Run("press Player/Throw");
            Assert.True(animator.GetBool(id("Throw")));
        }

        [Fact]
        public void AGrenadeBouncesBreaksShieldsThrowsTheDeadShakesAndDazesHimAndShocksTheUnitsNear()
        {
            var game = Hands.Stage(out Enemy viking);
            var grenades = One<PlayerGrenades>();
            var battle = One<PointBattle>();
            var view = One<PlayerCamera>();
            var daze = One<BlastDazeView>();
            var broken = HudElement("brokenMarker");
            // A 1.5 s fuse, so the burst must come 1.45 to 1.55 s after the throw; the thrower
            // stands 7 m before the Viking.
            game.Assets.Grenades.fuseTime = 1.5f;
            game.Assets.Grenades.throwSpeed = 8f;
            Before(grenades.transform, viking.transform, 7f);

            int shieldsBroken = 0;
            bool markerShown = false;
            Vector3 centre = Vector3.zero;
            float burst = 0f;
            var standing = new List<Enemy>();
            grenades.ShieldBroken += owner =>
            {
                shieldsBroken++;
                markerShown |= broken.ClassListContains("shield-marker--visible");
            };
            // At the burst: its centre, its time, and every enemy still alive at that moment.
            grenades.Exploded += (at, radius) =>
            {
                centre = at;
                burst = Time.time;
                foreach (var enemy in PlayerLoop.All<Enemy>())
                    if (!enemy.Health.IsDead) standing.Add(enemy);
            };

            game.Run("aim " + Hands.Name(viking));
            int held = grenades.Count;
            game.Run("press Player/Throw");
            float thrownAt = Time.time;
            Assert.Equal(held - 1, grenades.Count);
            Grenade grenade = One<Grenade>();
            bool bounced = false;
            float fall = 0f;
            // Up to 120 frames until the burst; a bounce is a frame whose upward velocity follows
            // a downward one on the frame before.
            for (int frame = 0; frame < 120 && standing.Count == 0; frame++)
            {
                game.Step();
                float rise = Get<Vector3>(grenade, "velocity").y;
                bounced |= fall < 0f && rise > 0f;
                fall = rise;
            }
            Assert.True(bounced);
            Assert.InRange(burst - thrownAt, 1.45f, 1.55f);
            Assert.NotEmpty(standing);
            Assert.True(Get<float>(view, "shake") > 0f);
            // Either the daze pulse has weight or the ear whine plays; a failure reports the blast
            // distance.
            Assert.True(Get<Volume>(daze, "pulseVolume").weight > 0f || Playing("ear whine"), "blast at " + Vector3.Distance(centre, grenades.transform.position));
            Assert.True(battle.BlastUnits > 0);
            Assert.True(shieldsBroken > 0 && markerShown);

            // The dead are thrown out from the blast.
            var thrown = new Dictionary<Enemy, Vector3>();
            foreach (var enemy in standing)
                if (enemy.Health.IsDead) thrown[enemy] = enemy.transform.position;
            Assert.NotEmpty(thrown);
            game.Wait(1f);
            float farthest = 0f;
            foreach (var pair in thrown)
            {
                Vector3 out_ = pair.Value - centre;
                out_.y = 0f;
                farthest = Mathf.Max(farthest, Vector3.Dot(pair.Key.transform.position - pair.Value, out_.normalized));
            }
            Assert.True(farthest > 2f, "farthest " + farthest);
        }
    }
}
