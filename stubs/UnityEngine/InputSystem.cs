// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the project-wide actions read from
// Assets/InputSystem_Actions.inputactions beside the build, maps that enable and disable, and the keyboard.
// No device is read: the host sets what actions and keys hold (SetValue, Press); a frame's presses end with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static InputActionAsset loaded;
        private static bool hooked;

        // Unity's project-wide actions: loaded on first use, every map enabled.
        public static InputActionAsset actions
        {
            get
            {
                if (loaded == null)
                {
                    string file = Path.Combine(AppContext.BaseDirectory, "Assets", "InputSystem_Actions.inputactions");
                    if (File.Exists(file)) loaded = InputActionAsset.FromJson(File.ReadAllText(file));
                }
                Hook();
                return loaded;
            }
            set => loaded = value;
        }

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            PlayerLoop.FrameEnded += EndFrame;
        }

        private static void EndFrame()
        {
            if (loaded != null)
                foreach (var map in loaded.actionMaps)
                    foreach (var action in map.actions) action.EndFrame();
            Keyboard.current.EndFrame();
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => maps;

        // The .inputactions JSON: maps with their actions (bindings are for Unity's devices, not read here).
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                asset.name = Text(root, "name");
                foreach (var m in root.GetProperty("maps").EnumerateArray())
                {
                    var map = new InputActionMap(Text(m, "name"));
                    foreach (var a in m.GetProperty("actions").EnumerateArray())
                        map.list.Add(new InputAction(Text(a, "name"), Text(a, "expectedControlType"), map));
                    asset.maps.Add(map);
                }
            }
            return asset;
        }

        private static string Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetString() : null;

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var map in maps)
                if (Is(map.name, nameOrId)) return map;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return null;
        }

        // "Map/Action", or an action's name in any map (ids are not kept).
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (var map in maps)
            {
                if (slash >= 0 && !Is(map.name, actionNameOrId.Substring(0, slash))) continue;
                foreach (var action in map.list)
                    if (Is(action.name, slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId))
                        return action;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return null;
        }

        private static bool Is(string name, string wanted) => string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        public string name { get; }
        public IReadOnlyList<InputAction> actions => list;
        /// <summary>
        /// Maps start enabled here, including those built by FromJson, whereas in Unity an asset
        /// loaded from JSON has every map disabled until Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;

        internal InputActionMap(string name) => this.name = name;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public sealed class InputAction
    {
        private object held;
        private bool pressed, tapped;

        public string name { get; }
        public string expectedControlType { get; }
        public InputActionMap actionMap { get; }
        /// <summary>
        /// The action has no Enable or Disable of its own in this stub, so it is enabled exactly
        /// when its map is; Unity's InputAction can be enabled and disabled by itself.
        /// </summary>
        public bool enabled => actionMap.enabled;

        internal InputAction(string name, string expectedControlType, InputActionMap map)
        {
            this.name = name;
            this.expectedControlType = expectedControlType;
            actionMap = map;
        }

        // A disabled action reads default.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            object value = tapped && !Actuated(held) ? 1f : held;
            if (!enabled || value == null) return default;
            if (value is TValue v) return v;
            if (typeof(TValue) == typeof(float) && value is IConvertible)
                return (TValue)(object)Convert.ToSingle(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{actionMap.name}/{name}', which holds a {value.GetType().Name}");
        }

        public bool IsPressed() => enabled && (tapped || Actuated(held));
        public bool WasPressedThisFrame() => enabled && pressed;

        /// <summary>Stand-in only: the value held from now on (Vector2 or float); nonzero presses a button.</summary>
        public void SetValue(object value)
        {
            bool was = Actuated(held);
            held = value;
            if (!was && Actuated(value) && enabled) pressed = true;
        }

        /// <summary>Stand-in only: a tap, pressed during the next frame only.</summary>
        public void Press()
        {
            if (!enabled) return;
            tapped = true;
            pressed = true;
        }

        internal void EndFrame() => pressed = tapped = false;

        internal static bool Actuated(object value) => value is Vector2 v ? v.sqrMagnitude > 0f
            : value is bool b ? b : value != null && Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0.0;
    }

    public class Keyboard
    {
        private static readonly Keyboard keyboard = new Keyboard();
        private static readonly string[] named = { "escape", "space", "enter", "tab", "backspace", "leftShift", "leftCtrl", "leftAlt" };
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This always gives the one shared keyboard, unlike Unity, where it is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current
        {
            get
            {
                InputSystem.Hook();
                return keyboard;
            }
        }

        /// <summary>
        /// Only the T key has its own property here; Unity's Keyboard has one for every key, and
        /// this stub reaches other keys through Key.
        /// </summary>
        public KeyControl tKey => Key("t");

        /// <summary>Stand-in only: the key of that name ("t", "escape", "1"), or null when there is none.</summary>
        public KeyControl Key(string name)
        {
            if (keys.TryGetValue(name, out var key)) return key;
            int i = Array.FindIndex(named, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            bool single = name.Length == 1 && char.IsLetterOrDigit(name[0]);
            if (!single && i < 0) return null;
            key = new KeyControl(single ? name.ToLowerInvariant() : named[i]);
            keys.Add(name, key);
            return key;
        }

        internal void EndFrame()
        {
            foreach (var key in keys.Values) key.EndFrame();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool tapped;

        public string name { get; }
        public bool wasPressedThisFrame => tapped;

        internal ButtonControl(string name) { this.name = name; }

        /// <summary>Stand-in only: a tap, pressed during the next frame only.</summary>
        public void Press() => tapped = true;

        internal void EndFrame() => tapped = false;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base(name) { }
    }
}
