// Stand-in for the Unity engine (UnityEngine), used to build and run the mod outside the game.
// Keyboard and mouse input, driven by the host through the stand-in controls below.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Delete,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    UpArrow, DownArrow, LeftArrow, RightArrow, PageUp, PageDown, Home, End, Insert,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
    Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
}

public static class Input
{
    static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
    public static bool GetMouseButtonUp(int button) => GetKeyUp(MouseKey(button));
    public static Vector3 mousePosition { get; private set; }

    static KeyCode MouseKey(int button) => button >= 0 && button <= 6 ? KeyCode.Mouse0 + button : (KeyCode)(-1);

    // ---- Stand-in host controls (not Unity API) ----

    /// <summary>down: held and "down this frame"; up: released and "up this frame".</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (down) { s_held.Add(key); s_down.Add(key); }
        else { s_held.Remove(key); s_up.Add(key); }
    }

    /// <summary>Same as SetKey for mouse button 0..6.</summary>
    public static void SetMouseButton(int button, bool down) => SetKey(MouseKey(button), down);

    public static void SetMousePosition(Vector3 position) => mousePosition = position;

    /// <summary>Releases every key and button and clears the per-frame flags.</summary>
    public static void ReleaseAll() { s_held.Clear(); s_down.Clear(); s_up.Clear(); }

    internal static void EndFrame() { s_down.Clear(); s_up.Clear(); }
}
