using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    /// <summary>
    /// Esc pauses the game, or backs out of Settings if that is open.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class PauseMenu : MonoBehaviour
    {
        [SerializeField] private GameManager game;
        [SerializeField] private string menuScene = "MainMenu";

        private InputAction cancelAction;
        private VisualElement panel;
        private VisualElement buttons;
        private SettingsPanel settings;

        private void Awake()
        {
            // The project-wide actions must hold a UI map with a Cancel action.
            cancelAction = InputSystem.actions.FindAction("UI/Cancel");
        }

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            panel = root.Q<VisualElement>("pausePanel");
            buttons = root.Q<VisualElement>("pauseButtons");
            settings = new SettingsPanel(root.Q<VisualElement>("settings"), () => ShowSettings(false));

            root.Q<Button>("resumeButton").clicked += () => SetPaused(false);
            root.Q<Button>("settingsButton").clicked += () => ShowSettings(true);
            root.Q<Button>("menuButton").clicked += LoadMenu;
            // Shares MainMenu's static Quit rather than keeping its own.
            root.Q<Button>("quitButton").clicked += MainMenu.Quit;

            //Hidden until the game is paused.
            panel.style.display = DisplayStyle.None;
        }

        private void Update()
        {
            if (!cancelAction.WasPressedThisFrame())
            {
                return;
            }

            //Once the run is over there is nothing to pause; Esc is the one way out, so it goes to the
            //menu.
            if (game.IsOver)
            {
                LoadMenu();
            }
            else if (settings.IsVisible)
            {
                // Esc backs out of Settings first and leaves the pause state as it was.
                ShowSettings(false);
            }
            else
            {
                // Esc toggles, so the same key both pauses and resumes.
                SetPaused(!game.IsPaused);
            }
        }

        private void SetPaused(bool paused)
        {
            game.SetPaused(paused);
            //Closing via Esc while settings are open must not leave that sub-panel showing for next time.
            ShowSettings(false);
            // Reads IsPaused after the call, so the panel follows whatever state the game ended up
            // in.
            panel.style.display = game.IsPaused ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void ShowSettings(bool show)
        {
            settings.Show(show);
            // The buttons and the settings share the panel, and only one is shown at a time.
            buttons.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void LoadMenu()
        {
            //timeScale is reset at the menu; scene loading here does not depend on it.
            SceneManager.LoadScene(menuScene);
        }
    }
}
