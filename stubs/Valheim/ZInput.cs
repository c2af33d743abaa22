// Stand-in for the game's input layer: keys hand on to the engine's Input, which the host sets;
// buttons are named and pressed by the host for one frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();
    public static readonly HashSet<string> s_pressed = new HashSet<string>();
    public static bool s_gamepad;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_pressed.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_pressed.Contains(name);

    public static bool IsGamepadActive() => s_gamepad;
}
