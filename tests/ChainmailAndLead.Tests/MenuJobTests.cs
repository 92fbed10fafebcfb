/*
 * Plays the menus and the stage through the host's Game object. Each test boots a fresh Game on a
 * temporary prefs file, seeds Random, writes the selected tier to PlayerPrefs and loads a scene,
 * then drives it with text commands such as click, set, press, hold, look, aim and key. Results
 * are read back from the rendered screen text and from components found through PlayerLoop.
 * Helpers find the player, camps and controls, move the player directly and take away comebacks.
 * Dispose destroys all objects, puts the time scale back, deletes the prefs file and resets
 * GameSettings to fixed values.
 */
using System;
using System.Diagnostics;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The menus, settings, pause, end of run and tiers, played through the host's scenes.
    public class MenuJobTests : IDisposable
    {
        readonly string prefs = Path.GetTempFileName(); // new and empty, as a first run's may be

        public void Dispose()
        {
            PlayerLoop.DestroyAll();
            // Pausing and ending a run set timeScale to 0, as the tests assert, so it is put back
            // to 1 here.
            Time.timeScale = 1f;
            File.Delete(prefs);
            // The settings test changes volume, sensitivity, quality and fullscreen; these four
            // are reset to fixed values here.
            GameSettings.Set(0.8f, 1f, true, true);
        }

        Game Start(string scene, int tier = 0)
        {
            // Clears the objects of any earlier Start in the same test, so One<T> can't return one
            // of them.
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            game.Boot(prefs);
            UnityEngine.Random.InitState(1066); // the same run each time
            // The tier is written before the scene loads, so the loaded stage can pick it up; it
            // defaults to 0.
            PlayerPrefs.SetInt(StageDirector.SelectedTierKey, tier);
            game.Load(scene);
            return game;
        }

        static T One<T>() where T : Component
        {
            // Returns the first match in PlayerLoop's order, or null when there is none; the tests
            // use it where just one instance is expected.
            foreach (T found in PlayerLoop.All<T>()) return found;
            return null;
        }

        /// <summary>
        /// Game.Run returns false when it can't carry out a command; the assert then fails with the
        /// command as its message.
        /// </summary>
        static void Run(Game game, string command) => Assert.True(game.Run(command), command);

        /// <summary>
        /// A substring test on the screen text, so a control's path also matches the line that
        /// carries its label and value.
        /// </summary>
        static bool Shown(Game game, string line) => game.Screen().Contains(line);

        [Fact]
        public void MainMenuPlaysOpensSettingsAndQuits()
        {
            Game game = Start("MainMenu");
            Run(game, "click settingsButton");
            Assert.True(Shown(game, "Main Menu/volumeSlider"));
            // While the settings panel is open the play button is neither shown nor clickable: the
            // click returns false.
            Assert.False(Shown(game, "Main Menu/playButton") || game.Run("click playButton"));
            Run(game, "click backButton");
            Assert.False(Shown(game, "Main Menu/volumeSlider"));
            Run(game, "click playButton");
            Assert.Equal("Stage_Vikings_Greybox", game.SceneName);

            game = Start("MainMenu");
            Run(game, "click quitButton");
            Assert.True(game.Quitted);
        }

        static Transform Player() => One<PlayerController>().transform;

        // Straight to a spot, as the comeback moves him.
        static void Teleport(Vector3 at)
        {
            // An enabled CharacterController can overwrite a position set directly, so it is
            // switched off around the move.
            var body = One<PlayerController>().GetComponent<CharacterController>();
            body.enabled = false;
            body.transform.position = at;
            body.enabled = true;
        }

        static Camp CampNamed(string name)
        {
            foreach (Camp camp in PlayerLoop.All<Camp>())
                if (camp.gameObject.name == name) return camp;
            return null;
        }

        static bool ControlsOn()
        {
            // True if any one of the four controls is enabled, so asserting false means all four
            // are off.
            foreach (Behaviour control in new Behaviour[] { One<PlayerController>(), One<PlayerWeapon>(), One<PlayerGrenades>(), One<PlayerCamera>() })
                if (control.enabled) return true;
            return false;
        }

        // No comebacks left: the next death ends the run.
        static void LastLife(GameManager manager) => Wiring.Get<ComebackData>(manager, "comeback").comebacks = 0;

        [Fact]
        public void SettingsShowApplyAtOnceAndAreThereNextRun()
        {
            Game game = Start("MainMenu");
            Run(game, "click settingsButton");
            Run(game, "set volumeSlider 0.3");
            Run(game, "set sensitivitySlider 2");
            Run(game, "set qualityToggle off");
            Run(game, "set fullscreenToggle off");
            // Volume and fullscreen change as soon as the controls are set, before Back is
            // clicked.
            Assert.Equal(0.3f, AudioListener.volume);
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            Run(game, "click backButton");
            Run(game, "click playButton");
            // One step lets the stage start, so that Camera.main and the active terrain can be
            // read.
            game.Step();

            // Low quality reaches the stage's camera and ground; sensitivity the camera's turn.
            var data = Camera.main.GetUniversalAdditionalCameraData();
            Terrain ground = Terrain.activeTerrain;
            Assert.False(data.renderPostProcessing || data.renderShadows || ground.drawTreesAndFoliage);
            // Low quality selects renderer 1; high quality later sets -1, which in URP means the
            // default renderer.
            Assert.Equal(1, Wiring.Get<int>(data, "rendererIndex"));
            var view = One<PlayerCamera>();
            float yaw = Wiring.Get<float>(view, "yaw");
            Run(game, "look 10 0");
            // The yaw change is input × 0.12 × sensitivity: 10 × 0.12 × 2 = 2.4, checked to 3
            // decimal places.
            Assert.Equal(10f * 0.12f * 2f, Wiring.Get<float>(view, "yaw") - yaw, 3);

            // The pause menu's panel shows them, and changes them at once.
            Run(game, "press UI/Cancel");
            Run(game, "click settingsButton");
            // The pause panel shows the 0.3 volume set earlier from the main menu.
            Assert.True(Shown(game, "Pause Menu/volumeSlider: Volume 0.30"));
            Run(game, "set qualityToggle on");
            Run(game, "set volumeSlider 0.5");
            Assert.True(data.renderPostProcessing && data.renderShadows && ground.drawTreesAndFoliage);
            Assert.Equal(-1, Wiring.Get<int>(data, "rendererIndex"));
            Assert.Equal(0.5f, AudioListener.volume);
            Run(game, "press UI/Cancel");

            // The next run: a new program on the same prefs file.
            string script = prefs + ".txt";
            // The script opens the main menu's settings and prints the screen from a separate host
            // process.
            File.WriteAllText(script, "click settingsButton\nscreen\n");
            // DOTNET_HOST_PATH holds the dotnet executable when tests run under the dotnet CLI;
            // otherwise "dotnet" is looked up on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--prefs", prefs, script })
                start.ArgumentList.Add(arg);
            string next;
            using (Process host = Process.Start(start))
            {
                // All output is read before WaitForExit, so a full output pipe can't stall the
                // child process.
                next = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }
            File.Delete(script);
            Assert.Contains("scene MainMenu", next);
            // The expected values are the last ones set: volume 0.5 and quality on from the pause
            // panel, sensitivity 2 and fullscreen off from the main menu, so both panels save to
            // the prefs file.
            Assert.Contains("Main Menu/volumeSlider: Volume 0.50", next);
            Assert.Contains("Main Menu/sensitivitySlider: Mouse sensitivity 2.00", next);
            Assert.Contains("Main Menu/qualityToggle: High quality [x]", next);
            Assert.Contains("Main Menu/fullscreenToggle: Fullscreen [ ]", next);
        }

        [Fact]
        public void EscPausesAndThePauseMenuWorks()
        {
            Game game = Start(StageScene.Name);
            var manager = One<GameManager>();
            InputActionMap playerMap = InputSystem.actions.FindActionMap("Player");
            // Movement is held across the pause, so the position checks show the player standing
            // still while paused and moving once resumed.
            Run(game, "hold Player/Move 0 1 0");
            Run(game, "press UI/Cancel");
            Assert.True(manager.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(playerMap.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Shown(game, "Pause Menu/resumeButton: Resume"));
            Vector3 at = Player().position;
            float time = Time.time;
            // With timeScale at 0, waiting 0.3 s leaves both the position and Time.time unchanged.
            game.Wait(0.3f);
            Assert.Equal(at, Player().position);
            Assert.Equal(time, Time.time);

            // Esc in the settings backs out of them, still paused.
            Run(game, "click settingsButton");
            Assert.True(Shown(game, "Pause Menu/volumeSlider"));
            Run(game, "press UI/Cancel");
            Assert.False(Shown(game, "Pause Menu/volumeSlider"));
            Assert.True(manager.IsPaused && Shown(game, "Pause Menu/resumeButton"));

            Run(game, "click resumeButton");
            // Once resumed the pause menu is gone, so its menu button can't be clicked.
            Assert.False(manager.IsPaused || Shown(game, "Pause Menu/resumeButton") || game.Run("click menuButton"));
            Assert.Equal(1f, Time.timeScale);
            Assert.True(playerMap.enabled);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            game.Wait(0.3f);
            // The Move hold from before the pause is still in force, so the player has now moved.
            Assert.NotEqual(at, Player().position);
            Run(game, "hold Player/Move 0 0 0");

            Run(game, "press UI/Cancel");
            Run(game, "click menuButton");
            game.Step();
            Assert.Equal("MainMenu", game.SceneName);
            // Leaving for the main menu puts timeScale back to 1.
            Assert.Equal(1f, Time.timeScale);

            game = Start(StageScene.Name);
            Run(game, "press UI/Cancel");
            Run(game, "click quitButton");
            Assert.True(game.Quitted);

            // Once the run is over, Esc is the way out to the menu.
            game = Start(StageScene.Name);
            manager = One<GameManager>();
            LastLife(manager);
            // With no comebacks left the run is over at once, before any step.
            One<PlayerController>().GetComponent<Health>().TakeDamage(1000f);
            Assert.True(manager.IsOver);
            Run(game, "press UI/Cancel");
            Assert.Equal("MainMenu", game.SceneName);
        }

        // A won run: the English all lost first, or one death and comeback; then a Viking shot
        // through the head and the Jarl's captain felled, which clears the stage.
        Game Win(bool englishLost, bool dies)
        {
            Game game = Start(StageScene.Name);
            var manager = One<GameManager>();
            var health = One<PlayerController>().GetComponent<Health>();
            // Half a second lets the stage run before any ally is killed.
            game.Wait(0.5f);
            if (englishLost)
                foreach (Ally ally in PlayerLoop.All<Ally>()) ally.GetComponent<Health>().TakeDamage(1e6f);
            if (dies)
            {
                health.TakeDamage(1000f);
                // 4.2 s covers the comeback: afterwards the run goes on and the player is alive.
                game.Wait(4.2f);
                Assert.False(manager.IsOver || health.IsDead);
            }

            Enemy viking = null;
            // Picks the nearest living enemy without a BulletBlocker in its children, comparing
            // squared distances to the player.
            foreach (Enemy enemy in PlayerLoop.All<Enemy>())
                if (!enemy.Health.IsDead && enemy.GetComponentInChildren<BulletBlocker>() == null
                    && (viking == null || (enemy.transform.position - Player().position).sqrMagnitude < (viking.transform.position - Player().position).sqrMagnitude))
                    viking = enemy;
            // The player is put 12 m from that enemy on the side he stood, with height left out of
            // the direction and 0.2 m of lift.
            Vector3 away = Player().position - viking.transform.position;
            away.y = 0f;
            Teleport(viking.transform.position + away.normalized * 12f + Vector3.up * 0.2f);
            // Past harm from here on: the damage taken is the death's alone.
            health.Invulnerable = true;
            var weapon = One<PlayerWeapon>();
            // Up to 12 shots, stopping at the first headshot kill.
            for (int shot = 0; shot < 12 && weapon.HeadshotKills == 0; shot++)
            {
                // The aim command names the enemy without Unity's "(Clone)" suffix on instantiated
                // objects.
                Run(game, "aim " + viking.gameObject.name.Replace("(Clone)", "") + " head");
                Run(game, "press Player/Attack");
                game.Wait(0.3f);
            }

            Camp hall = CampNamed("Jarl's Hall");
            Teleport(hall.transform.position + new Vector3(40f, 0f, -30f));
            // The hall's captain can take frames to appear once the player is near; up to 120
            // steps are allowed.
            for (int frame = 0; frame < 120 && hall.CaptainHealth == null; frame++) game.Step();
            hall.CaptainHealth.TakeDamage(1e6f);
            // One step after the captain falls is enough for the clear to end the run, stop time
            // and turn off all four controls.
            game.Step();
            Assert.True(manager.IsOver && manager.Won);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(ControlsOn());
            return game;
        }

        [Fact]
        public void ClearingTheStageWinsRanksAndOffersTheNextTier()
        {
            // All the English lost: the rank goes no higher than B.
            Game game = Win(true, false);
            var manager = One<GameManager>();
            // Grade on this run's time, par, headshot ratio and damage taken gives A, so the B
            // shown comes only from the lost English.
            Assert.Equal("A", GameManager.Grade(manager.ElapsedSeconds, Wiring.Get<float>(manager, "parTimeSeconds"),
                manager.HeadshotRatio, manager.DamageTaken, 0f, false));
            Assert.Equal("B", manager.Rank);
            string screen = game.Screen();
            Assert.Contains("HUD/messageLabel: STAGE CLEARED - RANK B", screen);
            // None of the 45 English survived, and the end screen names the cap.
            Assert.Contains("ENGLISH SURVIVED 0/45 (RANK CAPPED AT B)", screen);
            Assert.Contains("T: play tier 1", screen);

            // One death: no higher than A.
            game = Win(false, true);
            Assert.Equal("A", One<GameManager>().Rank);
            Assert.Contains("RANK CAPPED AT A BY 1 DEATHS", game.Screen());

            // T on the end screen saves the offered tier and starts a fresh run at it.
            Run(game, "key t");
            game.Step();
            Assert.Equal(1, PlayerPrefs.GetInt(StageDirector.SelectedTierKey));
            Assert.False(One<GameManager>().IsOver);
            Assert.True(Shown(game, "HUD/tierLabel: TIER 1"));
        }

        [Fact]
        public void DyingWithNoComebacksLosesAndRRestarts()
        {
            Game game = Start(StageScene.Name, 1);
            var manager = One<GameManager>();
            var director = One<StageDirector>();
            LastLife(manager);
            One<PlayerController>().GetComponent<Health>().TakeDamage(1000f);
            game.Step();

            Assert.True(manager.IsOver && !manager.Won);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(ControlsOn());
            // A lost run's rank is GradeFall of the kills, 200 and the headshot ratio.
            Assert.Equal(GameManager.GradeFall(director.Kills, 200, manager.HeadshotRatio), manager.Rank);
            Assert.True(Shown(game, "HUD/messageLabel: YOU DIED - RANK " + manager.Rank));
            Assert.True(Shown(game, "T: play tier 0"));

            // Reload on the end screen restarts the stage: the old GameManager is destroyed, and a
            // destroyed Unity object compares equal to null.
            Run(game, "press Player/Reload");
            game.Step();
            Assert.True(manager == null);
            Assert.False(One<GameManager>().IsOver);
            Assert.True(ControlsOn());
            // The restart keeps the tier the run began with.
            Assert.Equal(1, One<StageDirector>().Tier);
        }

        [Fact]
        public void TheTierSetsCampCountsAttackSlotsAndTheHud()
        {
            Game game = Start(StageScene.Name, 2);
            game.Step();
            Assert.True(Shown(game, "HUD/tierLabel: TIER 2"));

            var director = One<StageDirector>();
            // TryTake is called on the nearest slot set on the player's side until it refuses; at
            // tier 2 that gives 3 + 2 places.
            AttackSlots slots = director.PlayerSide.Nearest(Player().position, 1f, true, true, null, false).Slots;
            int places = 0;
            while (slots.TryTake()) places++;
            Assert.Equal(3 + 2, places);

            Camp hall = CampNamed("Jarl's Hall");
            Teleport(hall.transform.position + new Vector3(40f, 0f, -30f));
            game.Wait(0.6f);
            int expected = 1;
            // At tier 2 each group's count is scaled by 1.5 and rounded up, plus 1: a group of 3
            // adds 5.
            foreach (CampData.Group group in hall.Troops.groups) expected += Mathf.CeilToInt(group.count * 1.5f);
            Assert.Equal(expected, hall.ActiveCount);
        }
    }
}
