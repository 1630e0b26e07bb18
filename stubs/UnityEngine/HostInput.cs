// NOT Unity API: the host side of the input stand-in. The host presses keys and buttons, moves and scrolls the mouse, and
// clicks or types into UI; like a device event, each takes effect at the start of the next frame (Host.BeforeFrame):
// device state first, then the callbacks of the enabled actions, then the UI events, as the EventSystem would in its Update.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace StandIn
{
    public enum MouseButton { Left, Right }

    public static partial class Host
    {
        public static void Press(Key key) => InputRuntime.QueueDevice(() => Keyboard.current.Get(key).Write(1f));
        public static void Release(Key key) => InputRuntime.QueueDevice(() => Keyboard.current.Get(key).Write(0f));
        public static void PressMouse(MouseButton button) => InputRuntime.QueueDevice(() => InputRuntime.Button(button).Write(1f));
        public static void ReleaseMouse(MouseButton button) => InputRuntime.QueueDevice(() => InputRuntime.Button(button).Write(0f));

        // Moves the mouse by delta: Mouse.delta reads the sum of the frame's moves, and goes back to
        // zero in a frame without any. The position is left alone (see SetMousePosition).
        public static void MoveMouse(Vector2 delta) => InputRuntime.QueueDevice(() => InputRuntime.AddDelta(delta));

        // Turns the wheel: Mouse.scroll.y reads the sum of the frame's scrolls, and goes back to zero in a frame without any.
        public static void Scroll(float y) => InputRuntime.QueueDevice(() => InputRuntime.AddScroll(y));

        public static void SetMousePosition(Vector2 position) => InputRuntime.QueueDevice(() => Mouse.current.position.Write(position));

        public static void Click(Button button) => InputRuntime.QueueUI(() =>
        {
            EventSystem.current?.Select(button.gameObject);
            button.Press();
        });

        public static void Focus(TMP_InputField field) => InputRuntime.QueueUI(() =>
        {
            EventSystem.current?.Select(field.gameObject);
            field.Activate();
        });

        public static void TypeText(TMP_InputField field, string text) => InputRuntime.QueueUI(() =>
        {
            foreach (char c in text)
                if (field.isFocused) field.text += c;
        });

        public static void Submit(TMP_InputField field) => InputRuntime.QueueUI(field.Submit);
    }

    // The devices, the enabled actions and the queued events. Touching it (Keyboard.current, Mouse.current, enabling an
    // action, feeding input) hooks it to the frame loop once.
    internal static class InputRuntime
    {
        internal static Keyboard keyboard;
        internal static Mouse mouse;
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        private static readonly List<Action> deviceEvents = new List<Action>();
        private static readonly List<Action> uiEvents = new List<Action>();
        private static Vector2 frameDelta, frameScroll;
        private static bool moved, scrolled;

        static InputRuntime()
        {
            CreateDevices();
            Host.BeforeFrame += Update;
            Host.OnReset += Reset;
        }

        internal static void QueueDevice(Action e) => deviceEvents.Add(e);
        internal static void QueueUI(Action e) => uiEvents.Add(e);

        internal static ButtonControl Button(MouseButton button) => button == MouseButton.Left ? mouse.leftButton : mouse.rightButton;

        internal static void AddDelta(Vector2 delta)
        {
            frameDelta += delta;
            moved = true;
        }

        internal static void AddScroll(float y)
        {
            frameScroll.y += y;
            scrolled = true;
        }

        private static void CreateDevices()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
        }

        private static void Update()
        {
            frameDelta = frameScroll = Vector2.zero;
            moved = scrolled = false;
            Action[] events = deviceEvents.ToArray();
            deviceEvents.Clear();
            foreach (Action e in events) e();
            if (moved || mouse.delta.ReadValue() != Vector2.zero) mouse.delta.Write(frameDelta);
            if (scrolled || mouse.scroll.ReadValue() != Vector2.zero) mouse.scroll.Write(frameScroll);

            foreach (InputAction action in enabledActions.ToArray()) action.Process();

            Action[] ui = uiEvents.ToArray();
            uiEvents.Clear();
            foreach (Action e in ui)
            {
                try { e(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // New devices and no queued events. Actions stay enabled, as plain objects do across a scene load in Unity,
        // but drop what they were reading from the old devices.
        private static void Reset()
        {
            deviceEvents.Clear();
            uiEvents.Clear();
            CreateDevices();
            foreach (InputAction action in enabledActions) action.ResetState();
        }
    }
}
