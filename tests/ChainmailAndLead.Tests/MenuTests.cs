using System;
using System.IO;
using System.Reflection;
using ChainmailAndLead;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

public class MenuTests : IDisposable
{
    public MenuTests()
    {
        PlayerPrefs.path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
    }

    public void Dispose()
    {
        PlayerLoop.DestroyAll();
        SceneManager.builder = null;
        Time.timeScale = 1f;
        File.Delete(PlayerPrefs.path);
    }

    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    // A menu object as a scene holds it: its document, then the script that reads it.
    static T Menu<T>(string uxml) where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.AddComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load("Assets/UI/" + uxml);
        var menu = go.AddComponent<T>();
        return menu;
    }

    static VisualElement Root(Component menu) => menu.GetComponent<UIDocument>().rootVisualElement;

    [Fact]
    public void SettingsShowChangeAndSaveThePrefs()
    {
        PlayerLoop.DestroyAll();
        var menu = Menu<MainMenu>("MainMenu.uxml");
        menu.gameObject.SetActive(true);
        var root = Root(menu);
        var volume = root.Q<Slider>("volumeSlider");
        var fullscreen = root.Q<Toggle>("fullscreenToggle");
        Assert.Equal(DisplayStyle.None, root.Q("settings").resolvedStyle.display);
        root.Q<Button>("settingsButton").Click();
        Assert.Equal(DisplayStyle.None, root.Q("mainButtons").resolvedStyle.display);
        Assert.Equal(GameSettings.Volume, volume.value);
        Assert.Equal(GameSettings.Fullscreen, fullscreen.value);

        volume.value = 0.6f;
        fullscreen.value = !fullscreen.value;
        Assert.Equal(0.6f, AudioListener.volume);
        Assert.Equal(fullscreen.value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, Screen.fullScreenMode);
        root.Q<Button>("backButton").Click();
        Assert.Equal(DisplayStyle.None, root.Q("settings").resolvedStyle.display);
        Assert.Equal(DisplayStyle.Flex, root.Q("mainButtons").resolvedStyle.display);

        // Read back from the file, as the next run does, and shown again.
        PlayerPrefs.path = PlayerPrefs.path;
        Assert.Equal(0.6f, PlayerPrefs.GetFloat("settings.volume", 0f));
        Assert.Equal(fullscreen.value ? 1 : 0, PlayerPrefs.GetInt("settings.fullscreen", -1));
        PlayerLoop.DestroyAll();
        menu = Menu<MainMenu>("MainMenu.uxml");
        menu.gameObject.SetActive(true);
        root = Root(menu);
        root.Q<Button>("settingsButton").Click();
        Assert.Equal(0.6f, root.Q<Slider>("volumeSlider").value);
    }

    // The stage's game manager (no camps, no comebacks) and its pause menu.
    static (GameManager game, PauseMenu menu) Stage()
    {
        PlayerLoop.DestroyAll();
        var go = new GameObject("Stage");
        go.SetActive(false);
        var player = go.AddComponent<Health>();
        var director = go.AddComponent<StageDirector>();
        Set(director, "player", player);
        Set(director, "camps", new Camp[0]);
        var comeback = ScriptableObject.CreateInstance<ComebackData>();
        comeback.comebacks = 0;
        var game = go.AddComponent<GameManager>();
        Set(game, "player", player);
        Set(game, "director", director);
        Set(game, "playerControls", new Behaviour[0]);
        Set(game, "comeback", comeback);
        go.SetActive(true);

        var menu = Menu<PauseMenu>("PauseMenu.uxml");
        Set(menu, "game", game);
        menu.gameObject.SetActive(true);
        PlayerLoop.Step(0.02f);
        return (game, menu);
    }

    static void Cancel()
    {
        InputSystem.actions.FindAction("UI/Cancel").Press();
        PlayerLoop.Step(0.02f);
    }

    [Fact]
    public void CancelPausesTheGameAndResumesIt()
    {
        var (game, menu) = Stage();
        var panel = Root(menu).Q("pausePanel");
        var move = InputSystem.actions.FindAction("Player/Move");
        move.SetValue(new Vector2(0f, 1f));
        Assert.Equal(DisplayStyle.None, panel.resolvedStyle.display);

        Cancel();
        Assert.True(game.IsPaused);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(DisplayStyle.Flex, panel.resolvedStyle.display);
        Assert.Equal(Vector2.zero, move.ReadValue<Vector2>());

        Cancel();
        Assert.False(game.IsPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(DisplayStyle.None, panel.resolvedStyle.display);
        Assert.Equal(new Vector2(0f, 1f), move.ReadValue<Vector2>());
        move.SetValue(Vector2.zero);
    }

    [Fact]
    public void CancelInSettingsBacksOutAndStaysPaused()
    {
        var (game, menu) = Stage();
        var root = Root(menu);
        Cancel();
        root.Q<Button>("settingsButton").Click();
        Assert.Equal(DisplayStyle.Flex, root.Q("settings").resolvedStyle.display);

        Cancel();
        Assert.True(game.IsPaused);
        Assert.Equal(DisplayStyle.None, root.Q("settings").resolvedStyle.display);
        Assert.Equal(DisplayStyle.Flex, root.Q("pauseButtons").resolvedStyle.display);
    }

    [Fact]
    public void CancelAfterTheRunLoadsTheMainMenu()
    {
        var (game, menu) = Stage();
        string built = null;
        SceneManager.sceneNames = new[] { "MainMenu", "Stage_Vikings_Greybox" };
        SceneManager.builder = scene => built = scene.name;
        game.GetComponent<Health>().TakeDamage(1000f);
        Assert.True(game.IsOver);

        Cancel();
        Assert.Equal("MainMenu", built);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        Assert.True(menu == null);
    }
}
