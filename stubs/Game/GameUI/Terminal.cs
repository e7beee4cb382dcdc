// Stand-in for the game's Terminal: the command line behind the console; runs the built-in commands and the ones mods registered through Jotunn.
using System.Collections.Generic;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    /// <summary>On after `devcommands`: cheat commands may run.</summary>
    public static bool m_cheat;

    /// <summary>Every line written to this terminal, oldest first.</summary>
    public List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        foreach (string line in (text ?? "").Split('\n'))
        {
            m_chatBuffer.Add(line);
            Console.Emit(line);
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }

    /// <summary>Runs one command line: a built-in command, or a command registered through Jotunn with the words after its name.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        List<string> words = SplitWords(text);
        if (words.Count == 0)
        {
            return false;
        }
        AddString("> " + text.Trim());
        string name = words[0];
        string[] args = words.GetRange(1, words.Count - 1).ToArray();
        try
        {
            if (BuiltinCommands.TryRun(this, name, args))
            {
                return true;
            }
            ConsoleCommand command = FindModCommand(name);
            if (command == null)
            {
                if (!silentFail)
                {
                    AddString("Unknown command: " + name);
                }
                return false;
            }
            if (command.IsCheat && !m_cheat && !skipAllowedCheck)
            {
                AddString("Cheats are not enabled: run devcommands first.");
                return false;
            }
            command.Run(args);
            return true;
        }
        catch (System.Exception e)
        {
            AddString("Error running " + name + ": " + e);
            return false;
        }
    }

    public static ConsoleCommand FindModCommand(string name)
    {
        foreach (ConsoleCommand command in Jotunn.Managers.CommandManager.Instance.CustomCommands)
        {
            if (string.Equals(command.Name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return command;
            }
        }
        return null;
    }

    /// <summary>Words split at spaces; "double quotes" keep a phrase with spaces as one word.</summary>
    public static List<string> SplitWords(string text)
    {
        List<string> words = new List<string>();
        StringBuilder word = new StringBuilder();
        bool quoted = false;
        bool any = false;
        foreach (char c in text ?? "")
        {
            if (c == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any)
                {
                    words.Add(word.ToString());
                }
                word.Clear();
                any = false;
            }
            else
            {
                word.Append(c);
                any = true;
            }
        }
        if (any)
        {
            words.Add(word.ToString());
        }
        return words;
    }
}
