// Stand-in for the game's ZInput: the keys the game's screens read (the console presses them) and where the pointer is on screen.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
    private static int pressedFrame = -1;

    /// <summary>Where the pointer is, in screen pixels (the UI probe moves it).</summary>
    public static Vector3 pointerPosition => UnityEngine.UI.UiProbe.PointerPosition;

    /// <summary>The key goes down during the next frame (Engine.Step) only.</summary>
    public static void PressKey(KeyCode key)
    {
        if (pressedFrame != Time.frameCount + 1)
        {
            pressed.Clear();
            pressedFrame = Time.frameCount + 1;
        }
        pressed.Add(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Time.frameCount == pressedFrame && pressed.Contains(key);
    }
}
