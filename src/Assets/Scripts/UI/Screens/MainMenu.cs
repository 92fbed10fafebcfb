using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    /// <summary>
    /// The title screen: Play / Settings / Quit. Also the quit target the pause menu shares, so
    /// Application.Quit() lives here rather than being duplicated.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class MainMenu : MonoBehaviour
    {
        [SerializeField] private string stageScene = "Stage_Vikings_Greybox";

        private VisualElement buttons;
        private SettingsPanel settings;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            buttons = root.Q<VisualElement>("mainButtons");
            settings = new SettingsPanel(root.Q<VisualElement>("settings"), () => ShowSettings(false));

            // Loads by name, so stageScene must match a scene included in the build.
            root.Q<Button>("playButton").clicked += () => SceneManager.LoadScene(stageScene);
            root.Q<Button>("settingsButton").clicked += () => ShowSettings(true);
            root.Q<Button>("quitButton").clicked += Quit;
        }

        private void Start()
        {
            //Coming back from a finished run leaves the world frozen; the menu should not be.
            Time.timeScale = 1f;
            // A run may leave the cursor locked. Unlocking it lets the menu buttons be clicked.
            Cursor.lockState = CursorLockMode.None;
        }

        private void ShowSettings(bool show)
        {
            settings.Show(show);
            // The buttons and the settings share the space, and only one is shown at a time.
            buttons.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Static, so the pause menu can bind it without a MainMenu instance.
        /// </summary>
        public static void Quit() => Application.Quit();
    }
}
