using System.Collections.Generic;
using System.Workflow.Activities.Rules;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// What the screen shows for one device, mode and mode attribute: the settings by group, the rules that keep
    /// them consistent, and whether a serial number is needed and the prescription may be saved.
    /// </summary>
    public class DeviceUIPrescriptionDefinition
    {
        public DeviceUIPrescriptionDefinition()
        {
            DisplaySettingsGroups = new Dictionary<string, DeviceDisplaySettingsGroup>();
            DevicePresentetionRules = new RuleSet();
        }

        public DeviceCategory DeviceCategory { get; set; }

        public IDictionary<string, DeviceDisplaySettingsGroup> DisplaySettingsGroups { get; private set; }

        public RuleSet DevicePresentetionRules { get; set; }

        public bool SerialNumberRequired { get; set; }

        /// <summary>
        /// The name of the serial-number format the device's serial numbers follow.
        /// </summary>
        public string SerialNumberType { get; set; }

        public bool SaveAble { get; set; }
    }
}
