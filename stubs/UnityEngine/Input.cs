// Stand-in for Unity's Input, KeyCode, Screen and Application: the host sets the state of each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        A, C, D, E, Q, S, V, W, X, Space, LeftAlt, RightAlt, Escape, F1,
        Alpha1, Alpha2, Alpha3, Alpha4, Keypad1, Keypad2, Keypad3, Keypad4, Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        public static Vector3 mousePosition;
        static HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_HeldBefore = new HashSet<KeyCode>();
        static float s_Wheel;

        // Called by the host before each frame.
        public static void SetFrame(IEnumerable<KeyCode> held, Vector3 mouse, float wheel)
        {
            s_HeldBefore = s_Held;
            s_Held = new HashSet<KeyCode>(held);
            mousePosition = mouse;
            s_Wheel = wheel;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Held.Contains(key) && !s_HeldBefore.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        /// <summary>
        /// Every axis except the scroll wheel gives 0 in this stub, whereas Unity reports input on
        /// each axis set up in its Input Manager.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? s_Wheel : 0;
    }

    public static class Screen
    {
        public static int width, height;
    }

    public static class Application
    {
        public static event Action quitting;
        public static void Quit() { quitting?.Invoke(); }
    }
}
