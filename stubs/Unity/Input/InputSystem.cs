// Stand-in for Unity's Input System (UnityEngine.InputSystem): devices fed by the player's input commands.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down, pressedFrame, releasedFrame;
        public bool wasPressedThisFrame => pressedFrame;
        public bool wasReleasedThisFrame => releasedFrame;
        internal void Set(bool value)
        {
            pressedFrame = value && !down;
            releasedFrame = !value && down;
            down = value;
        }
        internal void Hold() { pressedFrame = releasedFrame = false; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>
    /// Enter is 0 here and there is no None member, unlike Unity, whose Key starts with None = 0,
    /// so casting a Key to or from an int gives different numbers than in Unity.
    /// </summary>
    public enum Key
    {
        Enter, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Escape, LeftArrow, RightArrow, UpArrow, DownArrow
    }

    public abstract class InputDevice
    {
        internal static readonly List<(ButtonControl button, bool down)> queued = new List<(ButtonControl, bool)>();
        internal static readonly List<ButtonControl> all = new List<ButtonControl>();
        protected static ButtonControl NewButton() { var b = new ButtonControl(); all.Add(b); return b; }

        /// Applies the player's queued presses and releases at the start of a frame.
        internal static void BeginFrame()
        {
            foreach (var b in all) b.Hold();
            var seen = new HashSet<ButtonControl>();
            foreach (var q in queued.ToArray())
            {
                if (!seen.Add(q.button)) continue;
                q.button.Set(q.down);
                queued.Remove(q);
            }
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly ButtonControl[] keys;
        Keyboard() { keys = new ButtonControl[Enum.GetValues(typeof(Key)).Length]; for (int i = 0; i < keys.Length; i++) keys[i] = NewButton(); }
        public ButtonControl this[Key key] => keys[(int)key];
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl upArrowKey => this[Key.UpArrow];
        public ButtonControl downArrowKey => this[Key.DownArrow];
        public ButtonControl leftArrowKey => this[Key.LeftArrow];
        public ButtonControl rightArrowKey => this[Key.RightArrow];
        public ButtonControl hKey => this[Key.H];
        public ButtonControl mKey => this[Key.M];
        public ButtonControl nKey => this[Key.N];
        public ButtonControl rKey => this[Key.R];
        public ButtonControl uKey => this[Key.U];
        public ButtonControl zKey => this[Key.Z];

        internal static Key? Parse(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "escape": case "esc": return Key.Escape;
                case "enter": case "return": return Key.Enter;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
            }
            if (name.Length == 1 && name[0] is >= '1' and <= '9') return Key.Digit1 + (name[0] - '1');
            if (name.Length == 1 && char.IsLetter(name[0])) return Key.A + (char.ToUpperInvariant(name[0]) - 'A');
            return null;
        }
        internal static void Queue(Key key, bool down) => queued.Add((current[key], down));
    }

    public class Pointer : InputDevice
    {
        /// <summary>
        /// Always the mouse here, unlike Unity, where Pointer.current is whichever pointer device
        /// was used last, such as a pen or touchscreen.
        /// </summary>
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = NewButton();
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();
        public ButtonControl leftButton => press;
        /// <summary>
        /// Only stores the value in position, unlike Unity, which moves the system cursor.
        /// </summary>
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;
        internal void QueueClick() { queued.Add((press, true)); queued.Add((press, false)); }
    }
}
