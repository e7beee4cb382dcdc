// Stand-in for the mod loader's ConfigEntry<T>: one bound setting with a typed Value and a SettingChanged event.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = (T)DefaultValue;
        }

        /// <summary>Setting a value clamps it to the acceptable values; a real change raises SettingChanged.</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString()
        {
            return Definition + ": " + GetSerializedValue();
        }
    }
}
