/*
 * Stand-in for the Input System's keyboard and mouse (Keyboard, Mouse, their key, button and
 * vector controls, Key) and the action containers the game switches on and off (PlayerInput,
 * InputActionAsset). The device is not read: the host sets what is pressed and where the pointer
 * is, and the engine loop steps the devices once a frame, which is when wasPressedThisFrame and
 * wasReleasedThisFrame, the pointer delta, the wheel and typed text take effect.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The Input System's key codes, with their values.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,
        AltGr = RightAlt, LeftWindows = LeftMeta, LeftApple = LeftMeta, LeftCommand = LeftMeta,
        RightWindows = RightMeta, RightApple = RightMeta, RightCommand = RightMeta
    }

    public class ButtonControl
    {
        /// <summary>
        /// What the host holds down now; Step moves it into the frame's state.
        /// </summary>
        internal bool held;
        private bool now, before;

        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
        public bool wasReleasedThisFrame => !now && before;

        internal void Step()
        {
            before = now;
            now = held;
        }

        internal void Clear() => held = now = before = false;
    }

    public sealed class AxisControl
    {
        internal float value;

        public float ReadValue() => value;
    }

    public sealed class Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();

        public Vector2 ReadValue() => new Vector2(x.value, y.value);

        internal void Set(Vector2 v)
        {
            x.value = v.x;
            y.value = v.y;
        }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, ButtonControl> keys = new Dictionary<Key, ButtonControl>();
        private readonly Queue<char> typed = new Queue<char>();

        internal Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) keys[k] = new ButtonControl();
        }

        public static Keyboard current { get; } = new Keyboard();

        public event Action<char> onTextInput;

        public ButtonControl this[Key key] => keys[key];

        public ButtonControl escapeKey => keys[Key.Escape];
        public ButtonControl enterKey => keys[Key.Enter];
        public ButtonControl numpadEnterKey => keys[Key.NumpadEnter];
        public ButtonControl backspaceKey => keys[Key.Backspace];
        public ButtonControl spaceKey => keys[Key.Space];
        public ButtonControl leftAltKey => keys[Key.LeftAlt];
        public ButtonControl rightAltKey => keys[Key.RightAlt];
        public ButtonControl leftShiftKey => keys[Key.LeftShift];
        public ButtonControl rightShiftKey => keys[Key.RightShift];
        public ButtonControl leftCtrlKey => keys[Key.LeftCtrl];
        public ButtonControl rightCtrlKey => keys[Key.RightCtrl];
        public ButtonControl zKey => keys[Key.Z];
        public ButtonControl rKey => keys[Key.R];

        /// <summary>
        /// Host side: holds or lets go of a key from the next frame on.
        /// </summary>
        public void SetKey(Key key, bool down) => keys[key].held = down;

        /// <summary>
        /// Host side: a character for the text event of the next frame.
        /// </summary>
        public void Type(char c) => typed.Enqueue(c);

        internal void Step()
        {
            foreach (ButtonControl k in keys.Values) k.Step();
            while (typed.TryDequeue(out char c)) onTextInput?.Invoke(c);
        }

        internal void Clear()
        {
            foreach (ButtonControl k in keys.Values) k.Clear();
            typed.Clear();
            onTextInput = null;
        }
    }

    public sealed class Mouse
    {
        private Vector2 pointer, lastPointer, wheel;

        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        /// <summary>
        /// Host side: moves the pointer to a screen pixel (origin bottom-left).
        /// </summary>
        public void MoveTo(Vector2 screenPosition) => pointer = screenPosition;

        /// <summary>
        /// Host side: adds wheel movement for the next frame (120 is one notch up).
        /// </summary>
        public void Scroll(float dy) => wheel.y += dy;

        /// <summary>
        /// Host side: holds or lets go of "left", "right" or "middle".
        /// </summary>
        public void SetButton(string button, bool down)
        {
            ButtonControl b = button == "left" ? leftButton : button == "right" ? rightButton
                : button == "middle" ? middleButton : throw new ArgumentException("No mouse button " + button);
            b.held = down;
        }

        internal void Step()
        {
            leftButton.Step();
            rightButton.Step();
            middleButton.Step();
            position.Set(pointer);
            delta.Set(pointer - lastPointer);
            lastPointer = pointer;
            scroll.Set(wheel);
            wheel = Vector2.zero;
        }

        internal void Clear()
        {
            leftButton.Clear();
            rightButton.Clear();
            middleButton.Clear();
            pointer = lastPointer = wheel = Vector2.zero;
            position.Set(pointer);
            delta.Set(pointer);
            scroll.Set(pointer);
        }
    }

    /// <summary>
    /// Steps and clears both devices for the engine loop.
    /// </summary>
    internal static class InputState
    {
        internal static void Step()
        {
            Keyboard.current.Step();
            Mouse.current.Step();
        }

        internal static void Reset()
        {
            Keyboard.current.Clear();
            Mouse.current.Clear();
        }
    }

    public class InputActionAsset
    {
        public bool enabled { get; private set; } = true;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class PlayerInput : Behaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}
