// Stand-in for Jotunn's CustomLocalization: a mod's texts per language, token (without '$') to text.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds (or replaces) texts for a language; texts in the game's language reach the game at once.</summary>
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (!languages.TryGetValue(language, out var texts))
            {
                languages[language] = texts = new Dictionary<string, string>();
            }
            foreach (var pair in tokenValue)
            {
                texts[pair.Key] = pair.Value;
                if (language == LocalizationManager.GameLanguage)
                {
                    LocalizationManager.Texts[pair.Key] = pair.Value;
                }
            }
        }

        public IEnumerable<string> GetLanguages()
        {
            return languages.Keys;
        }

        public Dictionary<string, string> GetTranslations(in string language)
        {
            return languages.TryGetValue(language, out var texts) ? texts : null;
        }
    }
}
