using System;
using System.IO;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    public class HostTests
    {
        // The path through the real scenes: the menu's Play loads the stage, whose HUD shows the
        // player's health, the gun's ammo and the tier picked.
        [Fact]
        public void PlayLoadsTheStageAndItsHudShowsHealthAmmoAndTier()
        {
            PlayerLoop.DestroyAll();
            var output = new StringWriter();
            var game = new Game(output);
            game.Boot(Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N") + ".json"));
            UnityEngine.Random.InitState(1066); // the same run each time
            PlayerPrefs.SetInt(StageDirector.SelectedTierKey, 1);

            game.Load("MainMenu");
            Assert.True(game.Run("click playButton"));
            game.Wait(0.5f);

            Assert.Equal("Stage_Vikings_Greybox", game.SceneName);
            string screen = game.Screen();
            Assert.Contains("HUD/healthLabel: HP 100", screen);
            Assert.Contains("HUD/ammoLabel: 30 / 30", screen);
            Assert.Contains("HUD/tierLabel: TIER 1", screen);
            Assert.Contains("scene Stage_Vikings_Greybox", output.ToString());
        }
    }
}
