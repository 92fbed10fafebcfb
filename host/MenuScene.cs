using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;
using static ChainmailAndLead.Host.Wiring;

namespace ChainmailAndLead.Host
{
    // "MainMenu": the title screen's document with its buttons and settings panel, and a camera.
    public static class MenuScene
    {
        public const string Name = "MainMenu";

        public static void Build(Library library)
        {
            var scene = new SceneBuild();
            GameObject view = scene.Root("Main Camera", new Vector3(0f, 2f, -6f));
            view.tag = "MainCamera";
            view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();

            GameObject menu = scene.Root("Main Menu", Vector3.zero);
            menu.AddComponent<MainMenu>();
            menu.GetComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load("Assets/UI/MainMenu.uxml");
            scene.Wake();
        }
    }

    // "FeelLab", the feel-test scene FeelLab's comment names: flat ground, the player, and FeelLab's
    // small wall of one enemy type ahead of him, brought up by a director with no camps.
    public static class FeelLabScene
    {
        public const string Name = "FeelLab";
        public static readonly Vector3 PlayerAt = new Vector3(60f, StageScene.Ground, 30f);

        public static void Build(Library library)
        {
            var scene = new SceneBuild();
            var lab = new StageScene(scene, library);
            lab.MakeTerrain(120f, false);
            lab.MakeEffects();
            lab.MakeDirector();
            lab.MakePlayer(PlayerAt, 0f);

            GameObject wall = scene.Root("Feel Lab", PlayerAt + new Vector3(0f, 0f, 15f));
            var feel = wall.AddComponent<FeelLab>();
            Set(feel, "director", lab.Director);
            Set(feel, "enemy", library.Shieldman);
            Set(feel, "count", 3);
            Set(feel, "spacing", 2f);

            GameObject voices = scene.Root("Voice Bank", Vector3.zero);
            var bank = voices.AddComponent<VoiceBank>();
            Set(bank, "data", library.Voices);
            Set(bank, "output", new AudioMixerGroup { name = "Voices" });
            Set(bank, "director", lab.Director);

            lab.MakeGame();
            lab.MakeUi(false);
            scene.Wake();
        }
    }
}
