using System;
using System.Collections.Generic;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// A device prescription: entry 0 of DeviceRxSettings holds the primary mode's settings, entry 1 the
    /// secondary mode's in dual mode. Each entry holds "Mode" and "ModeAttribute" besides the settings.
    /// </summary>
    public class DeviceRxData : PrescriptionData
    {
        public DeviceRxData() : base(PrescriptionTypes.DevicePrescription)
        {
            DeviceRxSettings = new List<IDictionary<string, DeviceRxSetting>>();
            CircuitType = string.Empty;
        }

        public string Device { get; set; }

        public string CircuitType { get; set; }

        public string ModelNumber { get; set; }

        public IList<IDictionary<string, DeviceRxSetting>> DeviceRxSettings { get; private set; }

        /// <summary>
        /// Adds an empty settings entry and returns its index.
        /// </summary>
        public int CreatePrescription()
        {
            DeviceRxSettings.Add(new Dictionary<string, DeviceRxSetting>());
            return DeviceRxSettings.Count - 1;
        }
    }

    /// <summary>
    /// One stored setting value.
    /// </summary>
    public class DeviceRxSetting
    {
        public DeviceRxSetting(string id, Type valueType, object currentValue)
        {
            Id = id;
            ValueType = valueType;
            CurrentValue = currentValue;
        }

        public string Id { get; private set; }

        public Type ValueType { get; private set; }

        public object CurrentValue { get; set; }
    }
}
