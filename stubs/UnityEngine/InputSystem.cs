// Stand-in for Unity: the Input System (UnityEngine.InputSystem, .Controls, .Utilities). Devices hold control state that
// the host writes at the start of a frame (see HostInput.cs); actions read their bindings from that state and fire their
// callbacks as Unity does for each action type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using StandIn;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        private readonly List<InputControl> children = new List<InputControl>();

        protected InputControl(string name, InputControl parent)
        {
            this.name = name;
            this.parent = parent;
            parent?.children.Add(this);
        }

        public string name { get; }
        public InputControl parent { get; }

        // The frame in which an event last wrote this control or one of its children.
        internal int touchedFrame = -1;

        internal abstract object ReadValueAsObject();

        internal void Touch()
        {
            for (InputControl c = this; c != null; c = c.parent) c.touchedFrame = Time.frameCount;
        }

        // Finds a child by a path relative to this control, such as "scroll/y"; names match case-insensitively.
        internal InputControl FindChild(string path)
        {
            InputControl current = this;
            foreach (string part in path.Split('/'))
            {
                InputControl next = null;
                foreach (InputControl c in current.children)
                    if (string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase)) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name, InputControl parent) : base(name, parent) { }

        public abstract TValue ReadValue();
        internal override object ReadValueAsObject() => ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name, null) { }

        internal override object ReadValueAsObject() => null;
    }

    /// <summary>
    /// Only these keys exist in this stub, and their numbering starts with Space at 0; in Unity the
    /// enum covers the whole keyboard and 0 is Key.None, so key numbers stored or cast as integers
    /// differ from Unity's.
    /// </summary>
    public enum Key
    {
        Space, Tab, Escape, LeftShift,
        A, D, E, R, S, W,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F5, F9,
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        internal Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                string n = key.ToString();
                // Each key control is named by lowering the first letter of its enum name, so the
                // digit keys are "digit1" to "digit9" here, while Unity names them "1" to "9"; a
                // binding path such as "<Keyboard>/1" resolves in Unity but gives null in this
                // stub.
                keys[key] = new KeyControl(char.ToLowerInvariant(n[0]) + n.Substring(1), this);
            }
        }

        public static Keyboard current => InputRuntime.keyboard;

        internal KeyControl Get(Key key) => keys[key];

        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl digit7Key => keys[Key.Digit7];
        public KeyControl digit8Key => keys[Key.Digit8];
        public KeyControl digit9Key => keys[Key.Digit9];
    }

    public class Mouse : InputDevice
    {
        internal Mouse() : base("Mouse")
        {
            position = new Vector2Control("position", this);
            delta = new Vector2Control("delta", this);
            scroll = new Vector2Control("scroll", this);
            leftButton = new ButtonControl("leftButton", this);
            rightButton = new ButtonControl("rightButton", this);
        }

        public static Mouse current => InputRuntime.mouse;

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        internal const float PressPoint = 0.5f;

        public struct CallbackContext
        {
            private readonly object value;

            internal CallbackContext(object value)
            {
                this.value = value;
            }

            public TValue ReadValue<TValue>() where TValue : struct => value == null ? default : (TValue)value;
            public bool ReadValueAsButton() => Magnitude(value) >= PressPoint;
        }

        internal InputBinding[] bindingArray = Array.Empty<InputBinding>();
        private readonly bool initialStateCheck;
        private bool initialCheckPending;
        private object value;

        internal InputAction(string name, InputActionType type, bool initialStateCheck, InputActionMap map)
        {
            this.name = name;
            this.type = type;
            this.initialStateCheck = initialStateCheck;
            actionMap = map;
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool enabled => phase != InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled) return;
            value = null;
            phase = InputActionPhase.Waiting;
            // With an initial state check, a control already actuated when the action is enabled is picked up in the next frame.
            initialCheckPending = initialStateCheck;
            InputRuntime.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            InputRuntime.enabledActions.Remove(this);
            bool inProgress = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            value = null;
            phase = InputActionPhase.Disabled;
            if (inProgress) Fire(canceled);
        }

        // Back to Waiting with no value and no callback: the devices it read from are gone (Host.Reset).
        internal void ResetState()
        {
            value = null;
            phase = InputActionPhase.Waiting;
        }

        // The value of the bound control with the largest actuation; default while nothing actuates it.
        public TValue ReadValue<TValue>() where TValue : struct => value == null ? default : (TValue)value;
        public bool IsPressed() => Magnitude(value) >= PressPoint;

        // Called by the input update after the frame's device events: when a bound control was written this frame,
        // re-reads the bindings and moves the phase as Unity's default interaction does for this action's type.
        internal void Process()
        {
            if (!enabled || !Touched()) return;
            value = Evaluate();
            float m = Magnitude(value);
            switch (type)
            {
                case InputActionType.Button:
                    if (phase == InputActionPhase.Waiting && m >= PressPoint)
                    {
                        Go(InputActionPhase.Started, started);
                        Go(InputActionPhase.Performed, performed);
                    }
                    else if (phase == InputActionPhase.Performed && m < PressPoint)
                        Cancel();
                    break;
                case InputActionType.Value:
                    if (m > 0f)
                    {
                        if (phase == InputActionPhase.Waiting) Go(InputActionPhase.Started, started);
                        if (phase == InputActionPhase.Started)
                        {
                            Go(InputActionPhase.Performed, performed);
                            // A Value action goes back to Started between its performed callbacks.
                            if (phase == InputActionPhase.Performed) phase = InputActionPhase.Started;
                        }
                    }
                    else if (phase == InputActionPhase.Started)
                        Cancel();
                    break;
                case InputActionType.PassThrough:
                    Go(InputActionPhase.Performed, performed);
                    break;
            }
        }

        private void Go(InputActionPhase next, Action<CallbackContext> callback)
        {
            if (!enabled) return;
            phase = next;
            Fire(callback);
        }

        private void Cancel()
        {
            value = null;
            phase = InputActionPhase.Waiting;
            Fire(canceled);
        }

        private void Fire(Action<CallbackContext> callback)
        {
            if (callback == null) return;
            var context = new CallbackContext(value);
            foreach (Action<CallbackContext> listener in callback.GetInvocationList())
            {
                try { listener(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private bool Touched()
        {
            if (initialCheckPending)
            {
                initialCheckPending = false;
                return true;
            }
            foreach (InputBinding b in bindingArray)
                if (!b.isComposite && Resolve(b.effectivePath) is InputControl c && c.touchedFrame == Time.frameCount) return true;
            return false;
        }

        private object Evaluate()
        {
            object best = null;
            float bestMagnitude = 0f;
            for (int i = 0; i < bindingArray.Length; i++)
            {
                InputBinding b = bindingArray[i];
                if (b.isPartOfComposite) continue;
                object v = b.isComposite ? EvaluateComposite(b.effectivePath, i + 1) : Resolve(b.effectivePath)?.ReadValueAsObject();
                float m = Magnitude(v);
                if (v != null && (best == null || m > bestMagnitude)) { best = v; bestMagnitude = m; }
            }
            return bestMagnitude > 0f ? best : null;
        }

        // A 2DVector composite in its default mode: each part is a button, and the vector is normalized.
        private object EvaluateComposite(string composite, int firstPart)
        {
            // Only a plain 2DVector composite is evaluated. Any other composite that Unity
            // supports, such as 1DAxis or ButtonWithOneModifier, gives null here and never
            // actuates the action. A composite path with parameters, such as "2DVector(mode=2)",
            // also fails this comparison and gives null, while Unity reads the mode.
            if (!string.Equals(composite, "2DVector", StringComparison.OrdinalIgnoreCase)) return null;
            Vector2 v = Vector2.zero;
            for (int i = firstPart; i < bindingArray.Length && bindingArray[i].isPartOfComposite; i++)
            {
                InputBinding part = bindingArray[i];
                if (Magnitude(Resolve(part.effectivePath)?.ReadValueAsObject()) < PressPoint) continue;
                switch (part.name?.ToLowerInvariant())
                {
                    case "up": v.y += 1f; break;
                    case "down": v.y -= 1f; break;
                    case "left": v.x -= 1f; break;
                    case "right": v.x += 1f; break;
                }
            }
            return v.normalized;
        }

        // Resolves a path such as "<Keyboard>/w" or "<Mouse>/scroll/y" to a control of a current
        // device, limited to the asset's devices when they are set.
        private InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length) return null;
            string layout = path.Substring(1, close - 1);
            InputDevice device = string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase) ? (InputDevice)Mouse.current
                : null;
            if (device == null) return null;
            ReadOnlyArray<InputDevice>? devices = actionMap?.asset?.devices;
            if (devices.HasValue && !Contains(devices.Value, device)) return null;
            return device.FindChild(path.Substring(close + 2));
        }

        private static bool Contains(ReadOnlyArray<InputDevice> devices, InputDevice device)
        {
            foreach (InputDevice d in devices) if (d == device) return true;
            return false;
        }

        internal static float Magnitude(object v)
        {
            switch (v)
            {
                case float f: return Mathf.Abs(f);
                case Vector2 v2: return v2.magnitude;
                default: return 0f;
            }
        }
    }

    public sealed class InputActionMap
    {
        private readonly InputAction[] actionArray;

        internal InputActionMap(string name, InputActionAsset asset, JsonElement json)
        {
            this.name = name;
            this.asset = asset;
            var list = new List<InputAction>();
            if (json.TryGetProperty("actions", out JsonElement actions))
                foreach (JsonElement a in actions.EnumerateArray())
                {
                    var type = (InputActionType)Enum.Parse(typeof(InputActionType), Str(a, "type") ?? "Value", true);
                    list.Add(new InputAction(Str(a, "name"), type, Bool(a, "initialStateCheck"), this));
                }
            actionArray = list.ToArray();

            if (!json.TryGetProperty("bindings", out JsonElement bindings)) return;
            var perAction = new Dictionary<InputAction, List<InputBinding>>();
            foreach (JsonElement b in bindings.EnumerateArray())
            {
                InputAction action = FindAction(Str(b, "action"));
                if (action == null) continue;
                // Interactions, processors and groups in the binding JSON are not read. Each
                // action therefore follows the default behaviour for its type and uses raw control
                // values, unlike Unity, which applies them.
                var binding = new InputBinding
                {
                    name = Str(b, "name"),
                    id = Guid.TryParse(Str(b, "id"), out Guid id) ? id : Guid.Empty,
                    path = Str(b, "path"),
                    isComposite = Bool(b, "isComposite"),
                    isPartOfComposite = Bool(b, "isPartOfComposite"),
                };
                if (!perAction.TryGetValue(action, out List<InputBinding> l)) perAction[action] = l = new List<InputBinding>();
                l.Add(binding);
            }
            foreach (var pair in perAction) pair.Key.bindingArray = pair.Value.ToArray();
        }

        public string name { get; }
        public InputActionAsset asset { get; }
        public ReadOnlyArray<InputAction> actions => actionArray;

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string n = actionNameOrId ?? string.Empty;
            int slash = n.IndexOf('/');
            if (slash >= 0)
            {
                if (!string.Equals(n.Substring(0, slash), name, StringComparison.OrdinalIgnoreCase)) n = null;
                else n = n.Substring(slash + 1);
            }
            // Lookup is by name only, and actions here carry no id. Unity's FindAction also
            // accepts an action's GUID, but that finds nothing in this stub.
            InputAction found = n == null ? null : Array.Find(actionArray, a => string.Equals(a.name, n, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return found;
        }

        public void Enable() { foreach (InputAction a in actionArray) a.Enable(); }
        public void Disable() { foreach (InputAction a in actionArray) a.Disable(); }

        internal static string Str(JsonElement e, string property)
            => e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static bool Bool(JsonElement e, string property)
            => e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.True;
    }

    public class InputActionAsset : ScriptableObject
    {
        private InputActionMap[] maps = Array.Empty<InputActionMap>();

        // When set, bindings resolve only to these devices.
        public ReadOnlyArray<InputDevice>? devices { get; set; }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                asset.name = InputActionMap.Str(root, "name") ?? string.Empty;
                var list = new List<InputActionMap>();
                if (root.TryGetProperty("maps", out JsonElement maps))
                    foreach (JsonElement m in maps.EnumerateArray()) list.Add(new InputActionMap(InputActionMap.Str(m, "name"), asset, m));
                asset.maps = list.ToArray();
            }
            return asset;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Maps are matched by name only, with no "Map/…" splitting and no id lookup. Unity's
            // FindActionMap also accepts a map's GUID, but that gives null here.
            InputActionMap found = Array.Find(maps, m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'", nameof(nameOrId));
            return found;
        }

        // Applies overrides saved as {"bindings":[{"action":"Map/Action","id":"…","path":"…"}]}; the overrides there
        // were before are removed first, as by default in Unity.
        public void LoadBindingOverridesFromJson(string json)
        {
            foreach (InputActionMap map in maps)
                foreach (InputAction action in map.actions)
                    for (int i = 0; i < action.bindingArray.Length; i++) action.bindingArray[i].overridePath = null;

            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty("bindings", out JsonElement bindings)) return;
                foreach (JsonElement o in bindings.EnumerateArray())
                {
                    if (!Guid.TryParse(InputActionMap.Str(o, "id"), out Guid id)) continue;
                    string actionName = InputActionMap.Str(o, "action");
                    foreach (InputActionMap map in maps)
                    {
                        InputAction action = actionName == null ? null : map.FindAction(actionName);
                        if (action == null) continue;
                        for (int i = 0; i < action.bindingArray.Length; i++)
                            if (action.bindingArray[i].id == id) action.bindingArray[i].overridePath = InputActionMap.Str(o, "path");
                    }
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private float value;

        internal AxisControl(string name, InputControl parent) : base(name, parent) { }

        public override float ReadValue() => value;

        internal virtual void Write(float v)
        {
            value = v;
            Touch();
        }
    }

    public class ButtonControl : AxisControl
    {
        private int pressedFrame = -1;

        internal ButtonControl(string name, InputControl parent) : base(name, parent) { }

        public bool isPressed => ReadValue() >= InputAction.PressPoint;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        internal override void Write(float v)
        {
            bool was = isPressed;
            base.Write(v);
            if (!was && isPressed) pressedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputControl parent) : base(name, parent) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name, InputControl parent) : base(name, parent)
        {
            x = new AxisControl("x", this);
            y = new AxisControl("y", this);
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());

        internal void Write(Vector2 v)
        {
            x.Write(v.x);
            y.Write(v.y);
        }
    }
}
