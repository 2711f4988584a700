// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard device whose keys a caller
// presses for the next frame of the FrameDriver.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public class KeyControl
    {
        internal int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// <summary>The device's part: the key goes down in the next frame.</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}
