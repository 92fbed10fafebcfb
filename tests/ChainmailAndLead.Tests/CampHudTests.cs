using System;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The camps, the HUD and the minimap, played on the stage as the host builds it.
    public class CampHudTests
    {
        // The stage, fresh; without its battle it is the camps-only stage.
        static Game Stage(bool battle, Action<Library> setup = null)
        {
            // Clears whatever an earlier test left in the loop, so that Live<T> finds only this
            // stage's objects.
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            // A prefs file new to each test, so no test reads a tier or setting that another one
            // saved.
            game.Boot(Path.Combine(Path.GetTempPath(), "camphud-test-" + Guid.NewGuid().ToString("N") + ".json"), battle);
            // Seeded after boot and before the scene loads, so the draws made while it loads come
            // out the same.
            UnityEngine.Random.InitState(1066); // the same run each time
            // The assets are changed before the load, so the stage is built from the changed
            // values.
            setup?.Invoke(game.Assets);
            game.Load(StageScene.Name);
            return game;
        }

        /// <summary>
        /// The first live component of the kind, or null if there is none; the tests expect just
        /// one.
        /// </summary>
        static T Live<T>() where T : Component
        {
            foreach (T thing in PlayerLoop.All<T>()) return thing;
            return null;
        }

        static Camp CampNamed(string name)
        {
            foreach (Camp camp in Live<StageDirector>().Camps)
                if (camp.gameObject.name == name) return camp;
            return null;
        }

        // Sets the player down at a place on the ground, as a teleport.
        static void Put(float x, float z)
        {
            Transform player = Live<PlayerController>().transform;
            var body = player.GetComponent<CharacterController>();
            // A live CharacterController keeps its own position and would undo the move, so it is
            // off while the transform is set.
            body.enabled = false;
            // A little above the ground, so he does not start inside it.
            player.position = new Vector3(x, StageScene.HeightAt(x, z, true) + 0.1f, z);
            body.enabled = true;
        }

        static bool StepUntil(Game game, Func<bool> done, float seconds)
        {
            // Sixty steps to the second, so 0.3 s gives up to 18 steps. The loop stops as soon as
            // the condition holds, and the last check tells whether it held in time.
            for (int i = 0; i < seconds * 60f && !done(); i++) game.Step();
            return done();
        }

        static string Line(Game game, string element)
        {
            // Null when the element is not shown, which the tests take to mean hidden.
            foreach (var line in game.Visible())
                if (line.Key == element) return line.Value;
            return null;
        }

        // A camp wakes as the player nears, its men coming out no more than the budget a scan; a
        // camp with no captain sleeps again once he is far, one whose captain is up does not.
        [Fact]
        public void CampsWakeNearThePlayerWithinTheBudgetAndSleepWhenFarUnlessTheirCaptainIsUp()
        {
            // The raiders without their captain (12 men), the longship with Sigurd (11 men).
            Game game = Stage(false, a => a.RaidersCamp = a.RaidersCampBig);
            Camp raiders = CampNamed("Raiders' Camp"), longship = CampNamed("Longship Camp");
            game.Step();
            // The player starts far from every camp, so nothing is awake yet.
            Assert.Equal(0, raiders.ActiveCount);

            Put(60f, 80f);
            // At the raiders' camp and far from the longship.
            Assert.True(StepUntil(game, () => raiders.ActiveCount > 0, 0.3f));
            // The first scan brings out only the budget, 10 of the 12; the other two come on a
            // later scan.
            Assert.Equal(10, raiders.ActiveCount);
            Assert.Equal(0, longship.ActiveCount);
            game.Wait(0.3f);
            Assert.Equal(12, raiders.ActiveCount);

            // At the longship the raiders are far, and with no captain they sleep again.
            Put(50f, 210f);
            game.Wait(0.5f);
            Assert.Equal(0, raiders.ActiveCount);
            Assert.Equal(11, longship.ActiveCount);
            Assert.NotNull(longship.CaptainHealth);

            // Far from both camps; the longship's captain is up, so it stays awake.
            Put(390f, 390f);
            game.Wait(0.5f);
            Assert.Equal(11, longship.ActiveCount);
        }

        // Killing a camp's captain clears it: its gate opens, the player is healed and the HUD says
        // so and counts it. The final camp's captain is the boss on the bar, and his fall clears the
        // stage, with the results shown.
        [Fact]
        public void ACapturedCampOpensItsGatesAndHealsAndTheFinalCampsCaptainIsTheBossWhoseFallClearsTheStage()
        {
            Game game = Stage(false);
            Camp longship = CampNamed("Longship Camp"), hall = CampNamed("Jarl's Hall");
            Health player = Live<PlayerController>().GetComponent<Health>();
            Put(50f, 210f);
            Assert.True(StepUntil(game, () => longship.CaptainHealth != null, 0.5f));
            // 100 - 70 = 30, so the heal on capture can be seen: 30 becomes 80.
            player.TakeDamage(70f);
            game.Step();
            Assert.Equal("HP 30", Line(game, "HUD/healthLabel"));
            Assert.Equal("0 / 3", Line(game, "HUD/campLabel"));
            // No boss on the bar until the final camp's captain is up.
            Assert.Null(Line(game, "HUD/bossName"));

            // 1e6 kills outright, whatever his maximum health.
            longship.CaptainHealth.TakeDamage(1e6f);
            game.Step();
            Assert.True(longship.IsCleared);
            Assert.False(longship.transform.Find("Gate").gameObject.activeSelf);
            Assert.Equal("HP 80", Line(game, "HUD/healthLabel"));
            Assert.Equal("Longship Camp CAPTURED", Line(game, "HUD/noticeLabel"));
            Assert.Equal("1 / 3", Line(game, "HUD/campLabel"));
            Assert.Equal("1", Line(game, "HUD/koLabel"));
            // One camp of three taken does not end the run.
            Assert.False(Live<GameManager>().IsOver);

            Put(85f, 330f);
            Assert.True(StepUntil(game, () => hall.CaptainHealth != null, 0.5f));
            // One more step, so the HUD picks up the captain who has just come out.
            game.Step();
            Assert.Equal("JARL HARALD OF THE HALL", Line(game, "HUD/bossName"));
            Health jarl = hall.CaptainHealth;
            jarl.TakeDamage(jarl.Max / 2f);
            game.Step();
            VisualElement fill = Live<Hud>().GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("bossFill");
            // Half his health is gone, so the fill is scaled to 0.5 across, checked to three
            // places.
            Assert.Equal(0.5f, fill.style.scale.value.value.x, 3);

            jarl.TakeDamage(1e6f);
            game.Step();
            Assert.Null(Line(game, "HUD/bossName"));
            Assert.True(Live<GameManager>().Won);
            // Only two of three camps are taken, yet the final captain's fall clears the stage.
            Assert.Equal("2 / 3", Line(game, "HUD/campLabel"));
            Assert.StartsWith("STAGE CLEARED - RANK ", Line(game, "HUD/messageLabel"));
            // Two kills: the longship's captain and the Jarl.
            Assert.Contains("KO 2", Line(game, "HUD/resultsLabel"));
        }

        // The player's own state on the HUD, as he plays: health, the ammo or RELOADING, the icon
        // of the gun in hand, grenades, the KO count, the camps taken and the tier; a grenade
        // earned back by kills is told.
        [Fact]
        public void TheHudFollowsHealthAmmoReloadWeaponGrenadesKillsCampsAndTier()
        {
            Game game = Stage(false, a =>
            {
                // Two kills earn a grenade, and no refund takes him past 3.
                a.Grenades.killsPerGrenade = 2;
                a.Grenades.refundCap = 3;
                // Set before the load, so the director reads tier 2 when the stage is built.
                PlayerPrefs.SetInt(StageDirector.SelectedTierKey, 2);
            });
            game.Step();
            Assert.Equal("HP 100", Line(game, "HUD/healthLabel"));
            Assert.Equal("30 / 30", Line(game, "HUD/ammoLabel"));
            Assert.Equal("x3", Line(game, "HUD/grenadeLabel"));
            Assert.Equal("0", Line(game, "HUD/koLabel"));
            Assert.Equal("0 / 3", Line(game, "HUD/campLabel"));
            Assert.Equal("TIER 2", Line(game, "HUD/tierLabel"));
            VisualElement icon = Live<Hud>().GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("weaponIcon");
            // The HUD shows the weapon asset's own sprite, not a copy.
            Assert.Same(game.Assets.Carbine.icon, icon.style.backgroundImage.value.sprite);

            Assert.True(game.Run("press Player/Attack"));
            game.Wait(0.5f);
            // One press fires one round.
            Assert.Equal("29 / 30", Line(game, "HUD/ammoLabel"));
            Assert.True(game.Run("press Player/Reload"));
            Assert.Equal("RELOADING", Line(game, "HUD/ammoLabel"));
            // Long enough for the reload to finish.
            game.Wait(2f);
            Assert.Equal("30 / 30", Line(game, "HUD/ammoLabel"));
            Assert.True(game.Run("press Player/Next"));
            // Next goes from the carbine to the shotgun, with its 6 shells.
            Assert.Equal("6 / 6", Line(game, "HUD/ammoLabel"));
            Assert.Same(game.Assets.Shotgun.icon, icon.style.backgroundImage.value.sprite);

            Assert.True(game.Run("press Player/Throw"));
            Assert.Equal("x2", Line(game, "HUD/grenadeLabel"));
            Live<PlayerController>().GetComponent<Health>().TakeDamage(25f);
            game.Step();
            Assert.Equal("HP 75", Line(game, "HUD/healthLabel"));

            // Two kills in a camp: the KO count, and a grenade back.
            Camp raiders = CampNamed("Raiders' Camp");
            // Kept so that the later throw can be made away from the camp.
            Vector3 start = Live<PlayerController>().transform.position;
            Put(60f, 80f);
            Assert.True(StepUntil(game, () => raiders.ActiveCount > 0, 0.5f));
            void KillTo(int kills)
            {
                // The captain is spared, so the camp is never captured and its men stay out.
                foreach (Enemy man in PlayerLoop.All<Enemy>())
                    if (man.Data != raiders.Troops.captain && Live<StageDirector>().Kills < kills) man.Health.TakeDamage(1e6f);
                game.Step();
            }
            KillTo(2);
            Assert.Equal("2", Line(game, "HUD/koLabel"));
            // Two kills at two a grenade bring it back from x2 to x3, the cap.
            Assert.Equal("x3", Line(game, "HUD/grenadeLabel"));
            Assert.Equal("+1 GRENADE", Line(game, "HUD/noticeLabel"));

            // Two more at the cap buy nothing, not even for later: after a throw (away from the
            // camp), the next kill brings none back.
            KillTo(4);
            // The throw is made away from the camp so that its blast adds no kills.
            Put(start.x, start.z);
            Assert.True(game.Run("press Player/Throw"));
            // Time for the grenade to burst before he goes back.
            game.Wait(3f);
            Put(60f, 80f);
            Assert.True(StepUntil(game, () => raiders.ActiveCount > 0, 0.5f));
            // Had kills 3 and 4 been banked at the cap, this fifth kill would bring a grenade
            // back; x2 shows it did not.
            KillTo(5);
            Assert.Equal("5", Line(game, "HUD/koLabel"));
            Assert.Equal("x2", Line(game, "HUD/grenadeLabel"));

            // Fallen, he comes back with the reinforcements, and is told how many are left.
            Live<PlayerController>().GetComponent<Health>().TakeDamage(1e6f);
            // Up to 270 steps for the comeback to arrive.
            Assert.True(StepUntil(game, () => Line(game, "HUD/noticeLabel") == "REINFORCEMENTS - 4 LEFT", 4.5f));
            Assert.Equal("HP 100", Line(game, "HUD/healthLabel"));
        }

        static bool Has(VisualElement element, string cls) => element.ClassListContains(cls);

        // The markers, as the player fights a shield wall: a hit and a blow on mail (with its one
        // lesson), a shot the shield stops (with its lesson), a shield broken; the scope while the
        // rifle aims; an axe's hit flashes the screen and points where it came from.
        [Fact]
        public void TheHudMarksHitsBlocksBreaksScopeAndWhereABlowCameFrom()
        {
            Game game = Stage(true, a =>
            {
                // The clash is put off past the test. The rifle can neither hurt a shield nor go
                // through one, which brings out the shield lesson. The thrown axe goes where it is
                // aimed.
                a.Battle.autoClashAfter = 100f;
                a.Rifle.shieldDamage = 0f;
                a.Rifle.penetration = 0;
                a.RaidThrow.aimError = 0f;
            });
            game.Wait(0.5f);
            Transform player = Live<PlayerController>().transform;
            Enemy viking = null;
            // The shield-bearer nearest the player.
            foreach (Enemy enemy in PlayerLoop.All<Enemy>())
                if (enemy.Data == game.Assets.Shieldman && (viking == null
                    || (enemy.transform.position - player.position).sqrMagnitude < (viking.transform.position - player.position).sqrMagnitude))
                    viking = enemy;
            // 12 m before him, where he faces the player with his shield.
            Vector3 front = viking.transform.position + viking.transform.forward * 12f;
            Put(front.x, front.z);
            Hud hud = Live<Hud>();
            VisualElement root = hud.GetComponent<UIDocument>().rootVisualElement;
            VisualElement hit = root.Q("hitMarker"), blocked = root.Q("blockedMarker"), broken = root.Q("brokenMarker");

            // Down the carbine's sights: through the shield into the mail.
            Assert.True(game.Run("hold Player/Aim 1 0"));
            game.Wait(0.3f);
            Assert.True(game.Run("aim Viking Shieldman"));
            Assert.True(game.Run("press Player/Attack"));
            Assert.True(StepUntil(game, () => Has(hit, "hit-marker--visible"), 0.5f));
            // The carbine's shot is both blocked and a hit, because it goes through the shield
            // into the mail.
            Assert.True(Has(blocked, "shield-marker--visible"));
            Assert.Equal("CHAINMAIL / GO FOR THE HEAD", Line(game, "HUD/lessonLabel"));

            // The rifle, scoped, with no way through a shield.
            Assert.True(game.Run("press Player/Previous"));
            Assert.True(StepUntil(game, () => root.Q("scope").style.visibility.value == Visibility.Visible, 1f));
            // The crosshair gives way to the scope.
            Assert.Equal(Visibility.Hidden, root.Q("crosshair").style.visibility.value);
            Assert.True(game.Run("aim Shield"));
            Assert.True(game.Run("press Player/Attack"));
            Assert.True(StepUntil(game, () => Line(game, "HUD/lessonLabel") == "SHIELD / SHOTGUN OR GRENADE BREAKS IT", 0.5f));
            Assert.True(Has(blocked, "shield-marker--visible"));

            // The shotgun, close, breaks one; the scope is gone with the rifle.
            Assert.True(game.Run("press Player/Next"));
            // Two presses of Next go from the rifle back past the carbine to the shotgun.
            Assert.True(game.Run("press Player/Next"));
            Assert.Equal(Visibility.Hidden, root.Q("scope").style.visibility.value);
            front = viking.transform.position + viking.transform.forward * 5f;
            Put(front.x, front.z);
            player.GetComponent<Health>().Revive(1f);
            game.Wait(0.3f);
            // A shot or two, as the spread falls.
            for (int shot = 0; shot < 3 && !Has(broken, "shield-marker--visible"); shot++)
            {
                Assert.True(game.Run("aim Shield"));
                Assert.True(game.Run("press Player/Attack"));
                StepUntil(game, () => Has(broken, "shield-marker--visible"), 0.8f);
            }
            Assert.True(Has(broken, "shield-marker--visible"));
            // A broken shield no longer shows as blocked.
            Assert.False(Has(blocked, "shield-marker--visible"));
            // The aim is let go, so the rifle's scope plays no part after this.
            Assert.True(game.Run("hold Player/Aim 0 0"));

            // Back from the wall, an axe from his right: the flash, and the marker on the ring's right.
            front = viking.transform.position + viking.transform.forward * 25f;
            Put(front.x, front.z);
            game.Wait(0.5f);
            PointBattle battle = Live<PointBattle>();
            Health health = player.GetComponent<Health>();
            float before = health.Current;
            // His right on the ground plane, so the axe comes level from 10 m to that side, 1.5 m
            // up.
            Vector3 right = battle.View.right;
            right.y = 0f;
            battle.Raiders.Release(battle.Raiders.Reserve(Time.time), player.position + right.normalized * 10f + Vector3.up * 1.5f);
            VisualElement flash = root.Q("damageFlash");
            Assert.True(StepUntil(game, () => Has(flash, "damage-flash--visible"), 2f));
            Assert.True(health.Current < before);
            // The threat marker is read from the HUD's own field.
            VisualElement threat = Wiring.Get<VisualElement>(hud, "threatMarker");
            Assert.True(threat.style.opacity.value > 0f);
            // A blow from the right sits at about 90 degrees on the ring; 60 to 120 allows for the
            // throw's path.
            Assert.InRange(threat.style.rotate.value.angle.value, 60f, 120f);
            game.Wait(1.5f);
            // After 1.5 s the marker has faded and the flash is gone.
            Assert.Equal(0f, threat.style.opacity.value);
            Assert.False(Has(flash, "damage-flash--visible"));
        }

        // In battle the HUD counts the Vikings left and the English alive, follows the battle's
        // boss, counts down the relief and posts the war news: a leader slain, the English
        // relieved, the point broken.
        [Fact]
        public void InBattleTheHudCountsBothSidesFollowsTheBossCountsDownTheReliefAndPostsTheNews()
        {
            Game game = Stage(true, a =>
            {
                // No raid. The clash starts after 2 s. The relief is marked at once and lasts 10
                // s, and a single kill relieves the English.
                a.Battle.raidSize = 0;
                a.Battle.autoClashAfter = 2f;
                a.Relief.earliest = 0f;
                a.Relief.markAt = 0f;
                a.Relief.windowSeconds = 10f;
                a.Relief.helpKills = 1;
            });
            PointBattle battle = Live<PointBattle>();
            game.Step();
            // At the start every Viking is left and every Englishman is alive.
            Assert.Equal("VIKINGS LEFT 24/24", Line(game, "HUD/campLabel"));
            Assert.Equal("ENGLISH 45/45", Line(game, "HUD/englishLabel"));

            // Near the ring, so the battle's boss comes onto the bar.
            Put(200f, 140f);
            Assert.True(StepUntil(game, () => Line(game, "HUD/bossName") != null, 1f));
            Assert.Equal(battle.BossTroops.CaptainName.ToUpperInvariant(), Line(game, "HUD/bossName"));

            Assert.True(StepUntil(game, () => battle.ReliefActive, 6f));
            game.Step();
            Assert.Equal("HELP THE ENGLISH - BREAK THE VIKINGS AT THE RING  10", Line(game, "HUD/reliefLabel"));
            game.Wait(1.5f);
            // The count shows whole seconds rounded up: about 8.5 s left shows 9.
            Assert.Equal("HELP THE ENGLISH - BREAK THE VIKINGS AT THE RING  9", Line(game, "HUD/reliefLabel"));

            // The companies are 0 and 1, so 1 - presser is the other one.
            int presser = battle.ReliefPresser, other = 1 - presser;
            Enemy otherLeader = battle.Leader(other), presserLeader = battle.Leader(presser);
            otherLeader.Health.TakeDamage(1e6f);
            game.Step();
            Assert.Equal(battle.TroopsOf(other).CaptainName.ToUpperInvariant() + " SLAIN", Line(game, "HUD/newsLabel"));

            Enemy man = null;
            // Any man of the pressing company but its leader; his death is the one kill the relief
            // needs.
            for (int i = 0; i < battle.InScene.Count && man == null; i++)
                if (battle.CompanyOf(i) == presser && battle.InScene[i] != presserLeader) man = battle.InScene[i];
            man.Health.TakeDamage(1e6f);
            game.Step();
            Assert.Equal("ENGLISH RELIEVED", Line(game, "HUD/newsLabel"));
            Assert.Null(Line(game, "HUD/reliefLabel"));
            // 24 - 2: the other leader and the man.
            Assert.Equal("VIKINGS LEFT 22/24", Line(game, "HUD/campLabel"));
            Assert.Equal("2", Line(game, "HUD/koLabel"));

            presserLeader.Health.TakeDamage(1e6f);
            game.Step();
            // His leader's fall breaks the point, and that news replaces the relief news at once.
            Assert.Equal("THE FORD BROKEN", Line(game, "HUD/newsLabel"));
        }

        /// <summary>
        /// Only the map's direct children are searched.
        /// </summary>
        static VisualElement[] Marks(VisualElement map, string cls)
        {
            var found = new System.Collections.Generic.List<VisualElement>();
            foreach (VisualElement child in map.Children())
                if (child.ClassListContains(cls)) found.Add(child);
            return found.ToArray();
        }

        // The minimap: the camps (the final one marked, a captured one cleared), the points (the
        // current one, then cleared), the English line, the relief, the leaders (the point's boss
        // marked), the Vikings of the last stand, and the player where he is and facing his way.
        [Fact]
        public void TheMinimapMarksCampsPointsTheEnglishTheReliefTheLeadersTheVikingsAndThePlayer()
        {
            Game game = Stage(true, a =>
            {
                a.Battle.raidSize = 0;
                a.Battle.autoClashAfter = 1f;
                a.Relief.earliest = 0f;
                a.Relief.markAt = 0f;
            });
            PointBattle battle = Live<PointBattle>();
            StageDirector director = Live<StageDirector>();
            VisualElement map = Live<Minimap>().GetComponent<UIDocument>().rootVisualElement.Q("minimap");
            game.Wait(0.5f);

            VisualElement[] camps = Marks(map, "minimap-camp");
            Assert.Equal(3, camps.Length);
            Assert.Single(Marks(map, "minimap-camp--boss"));
            Assert.Empty(Marks(map, "minimap-camp--cleared"));
            VisualElement[] points = Marks(map, "minimap-point");
            Assert.Equal(battle.PointCount, points.Length);
            Assert.True(Has(points[0], "minimap-point--current"));
            VisualElement[] leaders = Marks(map, "minimap-leader");
            Assert.True(leaders[0].visible && leaders[1].visible);
            // The point's data names which of the two leaders is its boss.
            Assert.True(Has(leaders[battle.Data.points[0].boss], "minimap-leader--boss"));

            // The player: where he stands, and his heading.
            Transform player = Live<PlayerController>().transform;
            VisualElement marker = Marks(map, "minimap-player")[0];
            // A 400 m world centred on (200, 200), on a map 240 across.
            Vector2 at = Minimap.ToMap(player.position, new Vector2(200f, 200f), 400f) * 240f;
            Assert.Equal(at.x, marker.style.translate.value.x.value, 1);
            Assert.Equal(at.y, marker.style.translate.value.y.value, 1);
            player.rotation = Quaternion.Euler(0f, 90f, 0f);
            game.Step();
            // Turned to 90 degrees, the marker turns with him.
            Assert.Equal(90f, marker.style.rotate.value.angle.value, 1);

            // The English line once formed, the relief once marked.
            VisualElement english = Marks(map, "minimap-english")[0], relief = Marks(map, "minimap-relief")[0];
            Assert.False(relief.visible);
            Assert.True(StepUntil(game, () => battle.ReliefActive, 6f));
            game.Step();
            Assert.True(english.visible);
            Assert.True(relief.visible);

            // A camp captured.
            Camp longship = CampNamed("Longship Camp");
            Put(50f, 210f);
            Assert.True(StepUntil(game, () => longship.CaptainHealth != null, 0.5f));
            longship.CaptainHealth.TakeDamage(1e6f);
            game.Step();
            for (int i = 0; i < camps.Length; i++)
                Assert.Equal(director.Camps[i] == longship, Has(camps[i], "minimap-camp--cleared"));

            // The last stand shows its men; the point taken is cleared and the next is current.
            VisualElement[] vikings = Marks(map, "minimap-viking");
            // Non-leaders are killed down to the last-stand size, for at most 60 frames. The list
            // is copied because deaths may change InScene while it is walked.
            for (int frames = 0; battle.Left > battle.Data.lastStand && frames < 60; frames++)
            {
                foreach (Enemy man in new System.Collections.Generic.List<Enemy>(battle.InScene))
                    if (battle.Left > battle.Data.lastStand && !man.Health.IsDead && man != battle.Leader(0) && man != battle.Leader(1))
                        man.Health.TakeDamage(1e6f);
                game.Step();
            }
            Assert.True(battle.LastStand);
            game.Step();
            Assert.Contains(vikings, v => v.visible);
            // Now everyone dies, leaders too, until the battle moves to the next point.
            for (int frames = 0; battle.CurrentPoint == 0 && frames < 60; frames++)
            {
                foreach (Enemy man in new System.Collections.Generic.List<Enemy>(battle.InScene))
                    if (!man.Health.IsDead) man.Health.TakeDamage(1e6f);
                game.Step();
            }
            game.Step();
            Assert.True(Has(points[0], "minimap-point--cleared"));
            Assert.True(Has(points[1], "minimap-point--current"));
        }

        // The news: a lower kind waits behind a higher one and is shown when it expires.
        [Fact]
        public void LowerNewsWaitsItsTurnBehindHigherNews()
        {
            // Each item is shown for 3 s, counted from when it is shown. Broken holds 0 to 3, so
            // Slain, posted at 1, shows from 3 until 6, not from 1 until 4.
            var news = new WarNews(3f);
            news.Post(WarNews.Kind.Broken, 1, 0f);
            news.Post(WarNews.Kind.Slain, 2, 1f);
            // True when what is shown changes; at 2 nothing has changed.
            Assert.True(news.Tick(1f));
            Assert.Equal(WarNews.Kind.Broken, news.Shown);
            Assert.False(news.Tick(2f));
            Assert.True(news.Tick(3f));
            Assert.Equal(WarNews.Kind.Slain, news.Shown);
            Assert.Equal(2, news.ShownId);
            Assert.True(news.Tick(6f));
            Assert.Equal(WarNews.Kind.None, news.Shown);
        }

        // Each lesson is told once, and the shield one only for a gun with no way through it.
        [Fact]
        public void EachWeaponLessonIsToldOnce()
        {
            // The carbine goes through shields, so a blocked shot teaches nothing; the pistol,
            // with no penetration set, is the gun for the shield lesson.
            var lessons = new WeaponLessons();
            var carbine = ScriptableObject.CreateInstance<WeaponData>();
            carbine.penetration = 1;
            var pistol = ScriptableObject.CreateInstance<WeaponData>();
            var mail = ScriptableObject.CreateInstance<EnemyData>();
            Assert.Null(lessons.ShieldHit(PlayerBullets.ShieldOutcome.Blocked, carbine));
            // A cracked shield brings no lesson.
            Assert.Null(lessons.ShieldHit(PlayerBullets.ShieldOutcome.Cracked, pistol));
            Assert.Equal(WeaponLessons.Shield, lessons.ShieldHit(PlayerBullets.ShieldOutcome.Blocked, pistol));
            Assert.Null(lessons.ShieldHit(PlayerBullets.ShieldOutcome.Blocked, pistol));
            Assert.Equal(WeaponLessons.Mail, lessons.ArmourHit(mail));
            Assert.Null(lessons.ArmourHit(mail));
        }
    }
}
