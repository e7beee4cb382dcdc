// Stand-in for Jotunn's LocalizationManager: mods' texts, which the game's Localization reads through Texts.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        /// <summary>The stand-in game plays in English.</summary>
        public const string GameLanguage = "English";

        private static LocalizationManager instance;

        public static LocalizationManager Instance
        {
            get => instance ??= new LocalizationManager();
            internal set
            {
                instance = value;
                Texts.Clear();
            }
        }

        /// <summary>Every mod's texts in the game's language: token (without '$') to text.</summary>
        public static Dictionary<string, string> Texts { get; } = new Dictionary<string, string>();

        private readonly Dictionary<Assembly, CustomLocalization> localizations = new Dictionary<Assembly, CustomLocalization>();

        /// <summary>The calling mod's own localization, made on first use.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            var mod = Assembly.GetCallingAssembly();
            if (!localizations.TryGetValue(mod, out var localization))
            {
                localizations[mod] = localization = new CustomLocalization();
            }
            return localization;
        }
    }
}
