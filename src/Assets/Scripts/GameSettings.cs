using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The settings that reach past the options menu: volume from the first scene to the
    /// last, and Quality, which is applied where the camera and the terrain live.
    /// </summary>
    public static class GameSettings
    {
        private const string volumeKey = "settings.volume";
        private const string sensitivityKey = "settings.sensitivity";
        private const string qualityKey = "settings.highQuality";
        private const string fullscreenKey = "settings.fullscreen";

        public static float Volume { get; private set; }
        public static float MouseSensitivity { get; private set; }

        // On, until the player turns it off: the game is designed for the effects.
        public static bool HighQuality { get; private set; }

        // On, until the player picks a window.
        public static bool Fullscreen { get; private set; }

        public static event System.Action Changed;

        /// <summary>
        /// Defaults apply when nothing is saved: volume 0.8, sensitivity 1, quality and fullscreen
        /// on. A stored int reads as on only when it is exactly 1.
        /// </summary>
        static GameSettings()
        {
            Volume = PlayerPrefs.GetFloat(volumeKey, 0.8f);
            MouseSensitivity = PlayerPrefs.GetFloat(sensitivityKey, 1f);
            HighQuality = PlayerPrefs.GetInt(qualityKey, 1) == 1;
            Fullscreen = PlayerPrefs.GetInt(fullscreenKey, 1) == 1;
        }

        public static void Set(float volume, float mouseSensitivity, bool highQuality, bool fullscreen)
        {
            // Compared before assignment, so only a real change switches the window mode or raises
            // Changed.
            var windowChanged = fullscreen != Fullscreen;
            var qualityChanged = highQuality != HighQuality;

            Volume = volume;
            MouseSensitivity = mouseSensitivity;
            HighQuality = highQuality;
            Fullscreen = fullscreen;

            // Volume is applied on every Set. Changed is raised only for a quality change, not for
            // volume, sensitivity or window mode.
            AudioListener.volume = volume;
            if (windowChanged) ApplyFullscreen();
            if (qualityChanged) Changed?.Invoke();
        }

        /// <summary>
        /// Set alone does not persist anything; values last past this run only once Save writes
        /// them.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetFloat(volumeKey, Volume);
            PlayerPrefs.SetFloat(sensitivityKey, MouseSensitivity);
            PlayerPrefs.SetInt(qualityKey, HighQuality ? 1 : 0);
            PlayerPrefs.SetInt(fullscreenKey, Fullscreen ? 1 : 0);
            PlayerPrefs.Save();
        }

        // The saved volume reaches every scene, not just the options menu.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAtStartup()
        {
            AudioListener.volume = Volume;
            // Set touches the window only on a change, so the saved mode is applied here once at
            // startup.
            ApplyFullscreen();
        }

        private static void ApplyFullscreen()
        {
            // Fullscreen means the borderless FullScreenWindow mode, not exclusive fullscreen.
            Screen.fullScreenMode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
    }
}
