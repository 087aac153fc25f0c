using System;
using System.Collections.Generic;

namespace Encore.DataContainers
{
    /// <summary>
    /// One setting of a device prescription as the screen shows it. Presentation rules reach its properties by
    /// name through reflection ("MaxPressure.CurrentValue", "MaxPressure.Max").
    /// </summary>
    public class DeviceDisplaySetting
    {
        public DeviceDisplaySetting(string id, Type valueType)
        {
            Id = id;
            ValueType = valueType;
            Values = new List<KeyValuePair<string, object>>();
        }

        public string Id { get; private set; }

        public Type ValueType { get; private set; }

        /// <summary>
        /// The value, or the chosen entry of Values.
        /// </summary>
        public object CurrentValue { get; set; }

        public object Min { get; set; }

        public object Max { get; set; }

        public object Increment { get; set; }

        /// <summary>
        /// The values to choose from, by display text; empty where the setting takes any value in its limits.
        /// </summary>
        public IList<KeyValuePair<string, object>> Values { get; private set; }

        public void ClearValues()
        {
            Values.Clear();
        }

        public void AddValue(IEnumerable<KeyValuePair<string, object>> values)
        {
            foreach (var value in values)
            {
                Values.Add(value);
            }
        }
    }

    /// <summary>
    /// Settings the screen shows together.
    /// </summary>
    public class DeviceDisplaySettingsGroup
    {
        public DeviceDisplaySettingsGroup(string name)
        {
            Name = name;
            DisplaySettings = new List<DeviceDisplaySetting>();
        }

        public string Name { get; private set; }

        public IList<DeviceDisplaySetting> DisplaySettings { get; private set; }
    }
}
