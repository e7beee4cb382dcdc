// Stand-in for the mod loader's ConfigEntryBase: one bound setting, untyped (definition, description, boxed value).
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Unlike BepInEx, which throws ArgumentNullException for a null file, definition or type,
        /// this stub stores them unchecked.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            var acceptable = Description.AcceptableValues;
            if (acceptable != null && !settingType.IsAssignableFrom(acceptable.ValueType))
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + settingType);
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value.Trim(), SettingType);
            }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.CreateLogSource("Config").LogWarning(
                    "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }

        /// <summary>Raises the change on the file (and the typed entry's own event) and saves if the file says so.</summary>
        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }
    }
}
