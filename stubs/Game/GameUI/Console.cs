// Stand-in for the game's Console: the one terminal the player types into; its lines also go to the host's output.
using System;
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    /// <summary>Every console line and hud message as it is written; the host prints them.</summary>
    public static event Action<string> Output;

    /// <summary>A new console is a new session: cheats start off.</summary>
    private void Awake()
    {
        instance = this;
        m_cheat = false;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static void Emit(string line)
    {
        Output?.Invoke(line);
    }
}
