using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace ChainmailAndLead.Host
{
    // Unity's part: the build settings and the scenes they name, the frames (fixed 1/60 s), the
    // start-up hooks, the player's hand on the input, and the screen read back as text. Program
    // drives it from a script; tests drive it directly.
    public sealed class Game
    {
        public const float Frame = 1f / 60f;

        // The build settings: 0 and 1 are the scenes the code loads; the feel lab is started by name.
        public static readonly string[] BuildScenes = { MenuScene.Name, StageScene.Name, FeelLabScene.Name };

        static readonly Assembly game = typeof(GameManager).Assembly;
        static Game current;
        static bool quitHooked;

        readonly TextWriter output;
        readonly List<KeyValuePair<string, string>> shown = new List<KeyValuePair<string, string>>();
        bool sceneLoaded;

        public Library Assets { get; private set; }
        public bool Quitted { get; private set; }
        public string SceneName => SceneManager.GetActiveScene().name;

        public Game(TextWriter output = null)
        {
            this.output = output ?? Console.Out;
        }

        // A fresh start of the program: the prefs file, the assets (without the battle's, the stage
        // is the camps alone), the build settings, the input at rest, the subsystems' hooks.
        public void Boot(string prefsPath = null, bool battle = true)
        {
            current = this;
            if (prefsPath != null) PlayerPrefs.path = prefsPath;
            PlayerLoop.DestroyAll();
            Time.timeScale = 1f;
            foreach (InputActionMap map in InputSystem.actions.actionMaps)
            {
                map.Enable();
                foreach (InputAction action in map.actions) action.SetValue(null);
            }

            Assets = new Library();
            if (!battle) Assets.Battle = null;
            SceneManager.sceneNames = BuildScenes;
            SceneManager.builder = Build;
            if (!quitHooked)
            {
                quitHooked = true;
                Application.quitting += () => current?.HandleQuit();
            }
            PlayerLoop.RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration);
        }

        void HandleQuit()
        {
            if (Quitted) return;
            Quitted = true;
            Say("quit");
        }

        void Build(Scene scene)
        {
            shown.Clear();
            Say("scene " + scene.name);
            switch (scene.name)
            {
                case MenuScene.Name: MenuScene.Build(Assets); break;
                case StageScene.Name: StageScene.Build(Assets); break;
                case FeelLabScene.Name: FeelLabScene.Build(Assets); break;
            }
            if (sceneLoaded) return;
            sceneLoaded = true;
            PlayerLoop.RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // Loads a scene by name, as LoadScene does: at the end of the frame.
        public void Load(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            Step();
        }

        public void Step()
        {
            PlayerLoop.Step(Frame);
            ShowChanges();
        }

        public void Wait(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Frame));
            for (int i = 0; i < frames && !Quitted; i++) Step();
        }

        void Say(string line)
        {
            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,7:0.00}] {1}", Time.unscaledTime, line));
        }

        // ---- the screen --------------------------------------------------------------------------

        // The visible text of every live document, one "document/element: text" a line.
        public string Screen()
        {
            var text = new StringBuilder();
            foreach (KeyValuePair<string, string> line in Visible())
                text.Append(line.Key).Append(": ").Append(line.Value).Append('\n');
            return text.ToString();
        }

        // The visible text, keyed by document and element.
        public List<KeyValuePair<string, string>> Visible()
        {
            var lines = new List<KeyValuePair<string, string>>();
            foreach (UIDocument document in PlayerLoop.All<UIDocument>())
            {
                if (!document.enabled) continue;
                var used = new Dictionary<string, int>();
                Collect(document.gameObject.name, document.rootVisualElement, lines, used);
            }
            return lines;
        }

        static void Collect(string document, VisualElement element, List<KeyValuePair<string, string>> lines, Dictionary<string, int> used)
        {
            IResolvedStyle style = element.resolvedStyle;
            if (style.display == DisplayStyle.None || style.opacity <= 0f) return;
            string text = TextOf(element);
            if (!string.IsNullOrEmpty(text) && style.visibility == Visibility.Visible)
            {
                string key = document + "/" + (string.IsNullOrEmpty(element.name) ? element.GetType().Name : element.name);
                used.TryGetValue(key, out int seen);
                used[key] = seen + 1;
                if (seen > 0) key += "#" + (seen + 1);
                lines.Add(new KeyValuePair<string, string>(key, text));
            }
            foreach (VisualElement child in element.Children()) Collect(document, child, lines, used);
        }

        static string TextOf(VisualElement element)
        {
            switch (element)
            {
                case TextElement t: return t.text.Replace("\n", " / ");
                case Slider s: return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", s.label, s.value).Trim();
                case Toggle g: return ((g.label ?? "") + (g.value ? " [x]" : " [ ]")).Trim();
                default: return null;
            }
        }

        // Each change of the visible text since the last frame.
        void ShowChanges()
        {
            List<KeyValuePair<string, string>> now = Visible();
            var before = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> line in shown) before[line.Key] = line.Value;
            var after = new HashSet<string>();
            foreach (KeyValuePair<string, string> line in now)
            {
                after.Add(line.Key);
                if (!before.TryGetValue(line.Key, out string was) || was != line.Value)
                    Say("ui " + line.Key + ": " + line.Value);
            }
            foreach (KeyValuePair<string, string> line in shown)
                if (!after.Contains(line.Key))
                    Say("ui " + line.Key + " (gone)");
            shown.Clear();
            shown.AddRange(now);
        }

        // ---- the commands ------------------------------------------------------------------------

        public void RunScript(TextReader script)
        {
            string line;
            int number = 0;
            while (!Quitted && (line = script.ReadLine()) != null)
                Run(line, ++number);
        }

        // One command; a wrong one is reported with its line and skipped. False when it was wrong.
        public bool Run(string line, int number = 0)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) return true;
            try
            {
                Commands.Run(this, text);
                return true;
            }
            catch (CommandException e)
            {
                Say(string.Format("line {0}: {1}: {2}", number, e.Message, text));
                return false;
            }
        }

        public void Print(string text)
        {
            foreach (string line in text.TrimEnd('\n').Split('\n')) Say(line);
        }
    }

    public sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
