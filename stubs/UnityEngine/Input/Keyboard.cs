// Stands in for the Unity engine's Input System: Keyboard.current and its keys, pressed by the host (Tap/Hold/Release).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equal, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl { }

    public class ButtonControl : InputControl
    {
        internal bool m_Pressed, m_PressedThisFrame, m_ReleasedThisFrame;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_PressedThisFrame;
        public bool wasReleasedThisFrame => m_ReleasedThisFrame;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// This is never null and stays the same object for the whole run, unlike the Input System,
        /// where Keyboard.current is null while no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        // Key changes asked for by the host, applied at the start of the next frame (true = down).
        private readonly List<(Key key, bool down, bool tap)> m_Queued = new List<(Key, bool, bool)>();
        private readonly List<Key> m_TapRelease = new List<Key>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out var k)) m_Keys[key] = k = new KeyControl(key);
                return k;
            }
        }
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];

        // The stand-in's own entries: Tap presses a key for exactly the next frame; Hold / Release for isPressed.
        public void Tap(Key key) => m_Queued.Add((key, true, true));
        public void Hold(Key key) => m_Queued.Add((key, true, false));
        public void Release(Key key) => m_Queued.Add((key, false, false));

        internal void BeginFrame()
        {
            foreach (var k in m_Keys.Values) { k.m_PressedThisFrame = false; k.m_ReleasedThisFrame = false; }
            foreach (var key in m_TapRelease) Set(this[key], false);
            m_TapRelease.Clear();
            foreach (var q in m_Queued)
            {
                Set(this[q.key], q.down);
                if (q.tap) m_TapRelease.Add(q.key);
            }
            m_Queued.Clear();
        }
        private static void Set(KeyControl k, bool down)
        {
            if (k.m_Pressed == down) return;
            k.m_Pressed = down;
            if (down) k.m_PressedThisFrame = true; else k.m_ReleasedThisFrame = true;
        }
        internal void ResetKeys() { m_Keys.Clear(); m_Queued.Clear(); m_TapRelease.Clear(); }
    }
}
