// Stand-in for the game's Localization: `$word` tokens to texts (Jotunn's words over the game's own), `$1..$n` arguments.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    private static Localization m_instance;

    public static Localization instance => m_instance ??= new Localization();

    /// <summary>The game's own words (keys without '$'); mods' words come from Jotunn's LocalizationManager.</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "inventory_activeeffects", "Active effects" },
        { "inventory_noeffects", "No active effects" },
        { "inventory_pickup", "Pick up" },
        { "piece_container_open", "Open" },
        { "piece_container_empty", "Empty" },
        { "raven_interact", "Talk" },
        { "location_enter", "Enter" },
        { "location_exit", "Exit" },
        { "msg_added", "Added" },
        { "msg_equipped", "Equipped" },
        { "msg_noroom", "No room" },
        { "msg_inuse", "In use" },
        { "msg_cantuseitem", "You can't use that here" },
        { "msg_youdied", "You died" },
        { "msg_linebroke", "The line broke" },
        { "msg_staminarequired", "Not enough stamina" },
        { "msg_eitrrequired", "Not enough eitr" },
        { "item_stack", "Stack" },
        { "item_weight", "Weight" },
        { "item_value", "Value" },
        { "item_quality", "Quality" },
        { "item_durability", "Durability" },
        { "item_armor", "Armor" },
        { "item_blockpower", "Block power" },
        { "item_parrybonus", "Parry bonus" },
        { "item_staminause", "Stamina use" },
        { "item_eitruse", "Eitr use" },
        { "item_movement_modifier", "Movement" },
        { "item_seteffect", "Set effect" },
    };

    public Localization()
    {
        // Biome names: "$biome_blackforest" reads "Black Forest".
        foreach (string name in System.Enum.GetNames(typeof(Heightmap.Biome)))
        {
            StringBuilder words = new StringBuilder();
            foreach (char c in name)
            {
                words.Append(char.IsUpper(c) && words.Length > 0 ? " " + c : c.ToString());
            }
            m_translations["biome_" + name.ToLowerInvariant()] = words.ToString();
        }
        ContentWords.AddTo(this);
    }

    public void AddWord(string key, string value)
    {
        m_translations[key.TrimStart('$')] = value;
    }

    /// <summary>Replaces every `$word` in the text by its translation; an unknown word shows as `[word]`.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        return Token.Replace(text, match => TryTranslate(match.Groups[1].Value, out string word) ? word : "[" + match.Groups[1].Value + "]");
    }

    /// <summary>Localizes the text, then puts the words in for `$1`, `$2`... (from the highest number down, so `$1` never eats `$10`).</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--)
        {
            result = result.Replace("$" + (i + 1), words[i]);
        }
        return result;
    }

    public bool TryTranslate(string key, out string word)
    {
        key = key.TrimStart('$');
        return Jotunn.Managers.LocalizationManager.Texts.TryGetValue(key, out word) || m_translations.TryGetValue(key, out word);
    }
}
