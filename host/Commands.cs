/*
 * Turns one line of a test script into actions on the running game. Run splits the line on spaces
 * and tabs, picks the command by its first word in any case and checks the argument count. Any
 * wrong input throws a CommandException, which Game.Run reports before moving on to the next line.
 * Input commands set values on actions from InputSystem.actions and then step at least one frame
 * through Game so the effect is seen; aim repeats look until the view is on a target chosen by
 * Find. UI commands work on shown elements in enabled documents, and screen and near print text
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace ChainmailAndLead.Host
{
    // The script's commands: the player's hand on the input (held values, taps, keys, the mouse),
    // the UI's buttons and fields, and two looks at the world (the screen, what stands near).
    public static class Commands
    {
        /// <summary>
        /// Sent back inside the error for an unknown command, as a reminder of each form.
        /// </summary>
        const string help = "commands: wait S | hold Map/Action x [y] S | press Map/Action | key K | look dx dy | aim NAME [head] | click ELEMENT | set ELEMENT VALUE | screen | near";

        public static void Run(Game game, string text)
        {
            // Expects at least one word; Game.Run trims the line and skips blank and # lines
            // before calling, so words[0] exists.
            string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // rest keeps the spaces inside the arguments, so aim can take a name of several words:
            // "aim Viking Spearman head" gives "Viking Spearman head".
            string rest = text.Substring(words[0].Length).Trim();
            switch (words[0].ToLowerInvariant())
            {
                case "wait":
                    Count(words, 2);
                    // Game.Wait rounds to whole frames with a floor of one: 0.5 gives 30 frames,
                    // and 0 gives 1.
                    game.Wait(Number(words[1]));
                    break;
                case "hold":
                    Hold(game, words);
                    break;
                case "press":
                    Count(words, 2);
                    // The action is pressed and one frame is run so the game reads it.
                    Action(words[1]).Press();
                    game.Step();
                    break;
                case "key":
                    Count(words, 2);
                    // A name with no key gives null and an error; a found key is pressed and then
                    // gets its frame.
                    var key = Keyboard.current.Key(words[1]);
                    if (key == null) throw new CommandException("no key '" + words[1] + "'");
                    key.Press();
                    game.Step();
                    break;
                case "look":
                    Count(words, 3);
                    Look(game, new Vector2(Number(words[1]), Number(words[2])));
                    break;
                case "aim":
                    // aim checks only that something follows it, not a word count, since names may
                    // hold spaces.
                    if (rest.Length == 0) throw new CommandException("aim at what?");
                    Aim(game, rest);
                    break;
                case "click":
                    Count(words, 2);
                    // Only a shown button can be clicked, because Element throws otherwise.
                    Element<Button>(game, words[1]).Click();
                    game.Step();
                    break;
                case "set":
                    Count(words, 3);
                    SetField(game, words[1], words[2]);
                    game.Step();
                    break;
                case "screen":
                    game.Print("screen:\n" + game.Screen());
                    break;
                case "near":
                    game.Print(Near());
                    break;
                default:
                    throw new CommandException("unknown command (" + help + ")");
            }
        }

        static void Count(string[] words, int count)
        {
            // words includes the command, so count is one more than the arguments. "look 3" is two
            // words against three, and it reports "expected 2 argument(s)".
            if (words.Length != count) throw new CommandException("expected " + (count - 1) + " argument(s)");
        }

        static float Number(string word)
        {
            // Uses invariant culture with NumberStyles.Float, whatever the machine's locale.
            // "0.5", "-2" and "1e3" parse, but "1,5" does not.
            if (!float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new CommandException("'" + word + "' is not a number");
            return value;
        }

        static InputAction Action(string path)
        {
            InputAction action = InputSystem.actions.FindAction(path, false);
            // FindAction is told not to throw, so an unknown path gives null. A bare action name
            // without its map is refused too, even if found.
            if (action == null || !path.Contains("/")) throw new CommandException("no action '" + path + "' (Map/Action)");
            return action;
        }

        // Holds a value (a float, or x y) for S seconds of frames, then lets go. S of 0 holds it on,
        // until another hold sets it.
        static void Hold(Game game, string[] words)
        {
            // Takes four words for a one-value action (hold Map/Action x S) and five for a Vector2
            // one (hold Map/Action x y S).
            if (words.Length != 4 && words.Length != 5) throw new CommandException("hold Map/Action x [y] S");
            InputAction action = Action(words[1]);
            bool vector = action.expectedControlType == "Vector2";
            // The value count must match the action's control type. A Vector2 action given one
            // value, or a float one given two, is refused before anything is set.
            if (vector != (words.Length == 5))
                throw new CommandException(words[1] + (vector ? " takes x y S" : " takes one value and S"));
            float seconds = Number(words[words.Length - 1]);
            object value = words.Length == 5
                ? (object)new Vector2(Number(words[2]), Number(words[3]))
                : Number(words[2]);
            action.SetValue(value);
            // A time of zero or less leaves the value set and returns without running a frame.
            if (seconds <= 0f) return;
            game.Wait(seconds);
            // After the wait the action goes back to zero of its own shape. "hold Player/Look 0 1
            // 2" holds (0, 1) for 120 frames, then sets (0, 0).
            action.SetValue(words.Length == 5 ? (object)Vector2.zero : 0f);
        }

        // A mouse move: one frame's delta.
        static void Look(Game game, Vector2 delta)
        {
            InputAction look = InputSystem.actions.FindAction("Player/Look", false);
            // The delta lasts exactly one Step and is then cleared, so it counts once, as one
            // frame's mouse movement.
            look.SetValue(delta);
            game.Step();
            look.SetValue(Vector2.zero);
        }

        // ---- aim -------------------------------------------------------------------------------

        // Turns the view onto the nearest visible thing of that name, as a hand on the mouse does:
        // a delta each frame until the crosshair is on it.
        static void Aim(Game game, string name)
        {
            bool head = false;
            Transform target = Find(name);
            // A trailing " head" is taken as asking for the head only when the whole name finds
            // nothing. The five characters are then cut off and the rest looked up.
            if (target == null && name.EndsWith(" head", StringComparison.OrdinalIgnoreCase))
            {
                head = true;
                target = Find(name.Substring(0, name.Length - 5).Trim());
            }
            if (target == null) throw new CommandException("nothing called '" + name + "' in sight");

            Camera camera = Camera.main;
            PlayerCamera view = camera != null ? camera.GetComponent<PlayerCamera>() : null;
            if (view == null) throw new CommandException("no player camera in this scene");

            // Runs at most 60 frames, one second at Game's 1/60 s frame, and stops early once the
            // game has quit.
            for (int frame = 0; frame < 60 && !game.Quitted; frame++)
            {
                // A target that is destroyed or goes inactive ends the aim quietly, with no error.
                if (target == null || !target.gameObject.activeInHierarchy) break;
                Vector3 way = AimPoint(target, head) - camera.transform.position;
                // Yaw is 0 along +z and 90 along +x. Pitch is negated, so a point above the eye
                // gives a negative value, the form compared with the view's own pitch.
                float yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Asin(Mathf.Clamp(way.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                // DeltaAngle takes the short way round: from a yaw of 350 to 10 it gives 20, not
                // −340.
                float turn = Mathf.DeltaAngle(Wiring.Get<float>(view, "yaw"), yaw);
                float tilt = pitch - Wiring.Get<float>(view, "pitch");
                // On it once the crosshair is within a hand's breadth of the point.
                float within = Mathf.Max(0.05f, Mathf.Atan2(0.08f, way.magnitude) * Mathf.Rad2Deg);
                if (Mathf.Abs(turn) < within && Mathf.Abs(tilt) < within) return;
                // Degrees of turn per unit of look delta, from the view's sensitivity, the global
                // setting, and the field of view against its base. Dividing by it turns the
                // remaining angle into a delta meant to cover it in one frame.
                float scale = Wiring.Get<float>(view, "sensitivity") * GameSettings.MouseSensitivity
                    * camera.fieldOfView / Wiring.Get<float>(view, "baseFieldOfView");
                // A scale of zero or less cannot be divided by, and a disabled view does not turn,
                // so either one ends the loop.
                if (scale <= 0f || !view.isActiveAndEnabled) break;
                // The vertical delta carries the opposite sign of the tilt still needed.
                Look(game, new Vector2(turn / scale, -tilt / scale));
            }
        }

        // Live things of that name (a clone's "(Clone)" aside), the dead left out; of them, the
        // nearest the view has a clear line to, or else the nearest.
        static Transform Find(string name)
        {
            Camera camera = Camera.main;
            // With no main camera, distances and lines are measured from the origin.
            Vector3 eye = camera != null ? camera.transform.position : Vector3.zero;
            // best is the nearest match. clear is the nearest match whose aim point the eye
            // reaches with no ground in the way.
            Transform best = null, clear = null;
            float bestDistance = float.MaxValue, clearDistance = float.MaxValue;
            foreach (Transform t in PlayerLoop.All<Transform>())
            {
                if (!Named(t.gameObject.name, name)) continue;
                Health health = t.GetComponent<Health>();
                // Things with no Health count as alive; only a Health that reports dead is
                // skipped.
                if (health != null && health.IsDead) continue;
                float distance = (t.position - eye).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = t;
                    bestDistance = distance;
                }
                // The linecast tests only the ground mask and ignores triggers, so other units do
                // not block the line.
                if (distance < clearDistance && !Physics.Linecast(eye, AimPoint(t, false), Wiring.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    clear = t;
                    clearDistance = distance;
                }
            }
            // Returns null when nothing matched. The nearest match wins when none has a clear
            // line.
            return clear != null ? clear : best;
        }

        static bool Named(string objectName, string name)
        {
            // Every "(Clone)" is removed and the ends are trimmed, so "Viking Spearman(Clone)"
            // matches "viking spearman".
            string plain = objectName.Replace("(Clone)", "").Trim();
            return string.Equals(plain, name, StringComparison.OrdinalIgnoreCase);
        }

        // The body's middle (its own collider), or its head.
        static Vector3 AimPoint(Transform target, bool head)
        {
            if (head)
            {
                // Transform.Find looks for a direct child named Head; without one, the body's
                // point is used.
                Transform top = target.Find("Head");
                if (top != null) return top.position;
            }
            Collider body = target.GetComponent<Collider>();
            // A terrain collider is passed over, then a child's collider is tried, and as a last
            // resort a point one metre above the pivot.
            if (body != null && !(body is TerrainCollider)) return body.bounds.center;
            Collider part = target.GetComponentInChildren<Collider>();
            return part != null ? part.bounds.center : target.position + Vector3.up;
        }

        // ---- the UI ----------------------------------------------------------------------------

        static T Element<T>(Game game, string name) where T : VisualElement
        {
            // Documents are tried in the order All gives them; the first enabled one holding a
            // shown element of that name and type wins.
            foreach (UIDocument document in PlayerLoop.All<UIDocument>())
            {
                if (!document.enabled) continue;
                // Q takes the first element of that name and type in the document. If that first
                // match is hidden, this document is skipped even if a later match would be shown.
                T element = document.rootVisualElement.Q<T>(name);
                if (element != null && Shown(element)) return element;
            }
            throw new CommandException("no " + typeof(T).Name.ToLowerInvariant() + " '" + name + "' on screen");
        }

        static bool Shown(VisualElement element)
        {
            // Any ancestor with display None hides the element; otherwise its own resolved
            // visibility decides.
            for (VisualElement e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return element.resolvedStyle.visibility == Visibility.Visible;
        }

        static void SetField(Game game, string name, string value)
        {
            // Any element of that name is found first, and its type then decides, so a label of
            // that name is refused rather than passed over.
            VisualElement element = Element<VisualElement>(game, name);
            switch (element)
            {
                case Slider slider:
                    slider.value = Number(value);
                    break;
                case Toggle toggle:
                    string v = value.ToLowerInvariant();
                    // Accepts true, on and 1, or false, off and 0, in any case; anything else is
                    // refused before the toggle changes.
                    if (v != "true" && v != "false" && v != "on" && v != "off" && v != "1" && v != "0")
                        throw new CommandException("a toggle takes on or off");
                    toggle.value = v == "true" || v == "on" || v == "1";
                    break;
                default:
                    throw new CommandException("'" + name + "' is not a slider or toggle");
            }
        }

        // ---- near ------------------------------------------------------------------------------

        // What stands around the player: him, then the men, camps, gates and points within reach.
        public static string Near(float reach = 60f)
        {
            PlayerController player = null;
            // When several players exist, the last one listed is used.
            foreach (PlayerController p in PlayerLoop.All<PlayerController>()) player = p;
            if (player == null) return "near: no player in this scene";

            Vector3 at = player.transform.position;
            Camera camera = Camera.main;
            // Facing comes from the camera when there is one, or else from the player's body.
            Vector3 look = camera != null ? camera.transform.forward : player.transform.forward;
            Health own = player.GetComponent<Health>();
            var text = new StringBuilder();
            // The facing is a yaw with 0 along +z and 90 along +x.
            text.AppendFormat(CultureInfo.InvariantCulture, "near: player at ({0:0.0}, {1:0.0}, {2:0.0}) facing {3:0}°  HP {4:0}/{5:0}\n",
                at.x, at.y, at.z, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, own.Current, own.Max);

            var things = new List<Thing>();
            foreach (Enemy enemy in PlayerLoop.All<Enemy>())
                Add(things, at, look, reach, enemy.transform, Described(enemy.Health, enemy.Routing ? "routing" : enemy.Withdrawing ? "withdrawing" : null));
            foreach (Ally ally in PlayerLoop.All<Ally>())
                Add(things, at, look, reach, ally.transform, Described(ally.GetComponent<Health>(), ally.Routing ? "routing" : null));
            foreach (Camp camp in PlayerLoop.All<Camp>())
                Add(things, at, look, reach * 2f, camp.transform, camp.IsCleared ? "camp, cleared" : camp.ActiveCount > 0 ? "camp, " + camp.ActiveCount + " out" : "camp");
            foreach (Transform t in PlayerLoop.All<Transform>())
            {
                string name = t.gameObject.name;
                if (name == "Gate") Add(things, at, look, reach, t, "gate of " + t.parent.name);
                else if (name.StartsWith("Point ") && name.Length > 6 && char.IsDigit(name[6])) Add(things, at, look, reach * 3f, t, "battle point");
            }
            // The nearest one by one, the rest counted by name.
            things.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // After the first 15, things are tallied per name, and SortedDictionary lists the
            // names in order. 20 things give 15 lines and a further line covering 5.
            var more = new SortedDictionary<string, int>();
            for (int i = 0; i < things.Count; i++)
            {
                if (i < 15)
                {
                    text.Append(things[i].Line).Append('\n');
                    continue;
                }
                string name = things[i].Name;
                more.TryGetValue(name, out int count);
                more[name] = count + 1;
            }
            if (more.Count > 0)
            {
                var counted = new List<string>();
                foreach (KeyValuePair<string, int> kind in more) counted.Add(kind.Key + " x" + kind.Value);
                text.Append("  further: ").Append(string.Join(", ", counted)).Append('\n');
            }
            return text.ToString();
        }

        static string Described(Health health, string state)
        {
            // Prints dead or the HP, with the state after it when one is given: "HP 40/80,
            // routing".
            string hp = health.IsDead ? "dead" : string.Format(CultureInfo.InvariantCulture, "HP {0:0}/{1:0}", health.Current, health.Max);
            return state != null ? hp + ", " + state : hp;
        }

        static void Add(List<Thing> things, Vector3 at, Vector3 look, float reach, Transform t, string what)
        {
            Vector3 way = t.position - at;
            // Distance and bearing are flat, because height is dropped from both the offset and
            // the look.
            way.y = 0f;
            float distance = way.magnitude;
            if (distance > reach) return;
            look.y = 0f;
            // Positive bearing is to the right, clockwise seen from above. With no flat look, or a
            // thing right under the player, the bearing is 0 and reads as ahead.
            float bearing = look.sqrMagnitude > 0f && distance > 0.01f ? Vector3.SignedAngle(look, way, Vector3.up) : 0f;
            // Within 5° reads as ahead and past 175° as behind; otherwise the line shows the
            // rounded angle and side, such as "30° left".
            string side = Mathf.Abs(bearing) < 5f ? "ahead" : Mathf.Abs(bearing) > 175f ? "behind"
                : string.Format(CultureInfo.InvariantCulture, "{0:0}° {1}", Mathf.Abs(bearing), bearing > 0f ? "right" : "left");
            // Unlike Named, this removes the clone mark without trimming.
            string name = t.gameObject.name.Replace("(Clone)", "");
            // Lines use fixed columns: the name padded to 26, the distance to 6 with one decimal,
            // and the side to 10.
            things.Add(new Thing
            {
                Distance = distance,
                Name = name,
                Line = string.Format(CultureInfo.InvariantCulture, "  {0,-26} {1,6:0.0} m  {2,-10}  {3}", name, distance, side, what),
            });
        }

        struct Thing
        {
            public float Distance;
            public string Name, Line;
        }
    }
}
