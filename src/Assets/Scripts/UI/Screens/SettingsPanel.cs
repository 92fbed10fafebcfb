/*
 * Wraps a settings subtree made of two sliders, two toggles and a back button. Each control's
 * change calls Save, which pushes all four values into GameSettings.Set at once, while Show(true)
 * loads the stored values without notifying. Show(false) calls GameSettings.Save only if the panel
 * was open, and the panel starts hidden.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace ChainmailAndLead
{
    /// <summary>
    /// The Volume/Sensitivity/Window/Graphics sub-panel, shared between the main menu and the pause menu
    /// so a control added here appears in both without being wired twice.
    /// </summary>
    public class SettingsPanel
    {
        private readonly VisualElement root;
        private readonly Slider volume;
        private readonly Slider sensitivity;
        private readonly Toggle highQuality;
        private readonly Toggle fullscreen;

        /// <summary>
        /// Visibility is read from the inline display style. The constructor sets this to None, so
        /// the panel starts not visible.
        /// </summary>
        public bool IsVisible => root.style.display != DisplayStyle.None;

        public SettingsPanel(VisualElement root, System.Action back)
        {
            this.root = root;
            volume = root.Q<Slider>("volumeSlider");
            sensitivity = root.Q<Slider>("sensitivitySlider");
            highQuality = root.Q<Toggle>("qualityToggle");
            fullscreen = root.Q<Toggle>("fullscreenToggle");

            // One change sends all four values, so the stored settings always match the whole
            // panel.
            volume.RegisterValueChangedCallback(_ => Save());
            sensitivity.RegisterValueChangedCallback(_ => Save());
            highQuality.RegisterValueChangedCallback(_ => Save());
            fullscreen.RegisterValueChangedCallback(_ => Save());
            // The owner supplies the back action; both menus pass one that hides this panel and
            // shows their buttons again.
            root.Q<Button>("backButton").clicked += back;

            root.style.display = DisplayStyle.None;
        }

        public void Show(bool show)
        {
            if (show)
            {
                // Loading without notifying keeps Save from firing partway through, when the later
                // controls still hold stale values.
                volume.SetValueWithoutNotify(GameSettings.Volume);
                sensitivity.SetValueWithoutNotify(GameSettings.MouseSensitivity);
                highQuality.SetValueWithoutNotify(GameSettings.HighQuality);
                fullscreen.SetValueWithoutNotify(GameSettings.Fullscreen);
            }
            else if (IsVisible)
            {
                //Changes are applied as they are made; closing the panel stores them.
                GameSettings.Save();
            }
            // The display is set only after the IsVisible check, so that check still sees the
            // state from before this call.
            root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Save()
        {
            GameSettings.Set(volume.value, sensitivity.value, highQuality.value, fullscreen.value);
        }
    }
}
