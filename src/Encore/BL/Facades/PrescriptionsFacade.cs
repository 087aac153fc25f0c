using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Workflow.Activities.Rules;
using System.Xml.Linq;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.Exception;
using Encore.MediaController.Common;
using EncoreLite.DAL;
using EncoreLite.DataContainers;
using EncoreLite.DataContainers.ListManagement;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Obtedex.EncoreBasic.Infrastructure.Utilities;

namespace Encore.BL.Facades
{
    /// <summary>
    /// The business facade of the prescription screens: the prescriptions of the patient in hand, read from and
    /// saved to the database, and what the device catalogue offers. The patient id arguments name the patient in
    /// hand, whose prescriptions the database holds.
    /// </summary>
    public static class PrescriptionsFacade
    {
        #region Equipment prescriptions

        public static IList<AccessoryPrescriptionData> GetCurrentAccessoryPrescriptions(int patientId)
        {
            return WithDescriptions(PrescriptionStore.GetCurrent<AccessoryPrescriptionData>());
        }

        /// <summary>
        /// The newest current humidifier prescription, or an empty one.
        /// </summary>
        public static HumidifierPrescriptionData GetCurrentHumidifierPrescription(int patientId)
        {
            return WithDescriptions(PrescriptionStore.GetCurrent<HumidifierPrescriptionData>()).LastOrDefault() ?? new HumidifierPrescriptionData();
        }

        /// <summary>
        /// The newest current mask prescription, or an empty one.
        /// </summary>
        public static MaskPrescriptionData GetCurrentMaskPrescription(int patientId)
        {
            return WithDescriptions(PrescriptionStore.GetCurrent<MaskPrescriptionData>()).LastOrDefault() ?? new MaskPrescriptionData();
        }

        /// <summary>
        /// Validates an equipment prescription and stores it when it is valid; with update it replaces the
        /// current one. Returns whether it was stored.
        /// </summary>
        public static bool SavePrescription(PrescriptionData prescription, out ValidationResults validationResults, bool update = false)
        {
            validationResults = new ValidationResults();

            if (!EquipmentList(prescription.PrescriptionType).Any(e => e.Active && e.EquipmentGuid == prescription.Equipment.EquipmentGuid))
            {
                validationResults.AddResult(new ValidationResult("An item of the list must be selected."));
            }

            ValidateIssuedOn(prescription, validationResults);

            if (!validationResults.IsValid)
            {
                return false;
            }

            PrescriptionStore.Add(prescription, update);
            return true;
        }

        #endregion

        #region Device prescriptions

        /// <summary>
        /// The newest current device prescription, or an empty one.
        /// </summary>
        public static DeviceRxData GetCurrentDevicePrescription(int patientId)
        {
            return PrescriptionStore.GetCurrent<DeviceRxData>().LastOrDefault() ?? new DeviceRxData();
        }

        /// <summary>
        /// Validates a device prescription against the catalogue and stores it when it is valid and differs from
        /// the current one (alreadyProcessed tells that it does not); with update it replaces the current one.
        /// Returns whether the prescription stands stored.
        /// </summary>
        public static bool SavePrescription(DeviceRxData prescription, ref ValidationResults validationResults, bool update, ref bool alreadyProcessed)
        {
            validationResults = new ValidationResults();

            if (DeviceCatalogue.Device(prescription.Device) == null)
            {
                validationResults.AddResult(new ValidationResult("A device must be selected."));
            }
            else if (prescription.DeviceRxSettings.Count == 0)
            {
                validationResults.AddResult(new ValidationResult("A therapy mode must be selected."));
            }

            foreach (IDictionary<string, DeviceRxSetting> entry in prescription.DeviceRxSettings)
            {
                DeviceUIPrescriptionDefinition definition;
                try
                {
                    definition = GetDeviceUIRXDefinition(Text(entry, "Mode"), prescription.Device, Text(entry, "ModeAttribute"), prescription.CircuitType);
                }
                catch (EncoreNetException exc)
                {
                    validationResults.AddResult(new ValidationResult(exc.Message));
                    continue;
                }

                foreach (DeviceDisplaySetting setting in Settings(definition))
                {
                    DeviceRxSetting stored;
                    if (entry.TryGetValue(setting.Id, out stored))
                    {
                        stored.CurrentValue = PlainValue(stored.CurrentValue);
                        if (!IsWithinLimits(setting, stored.CurrentValue))
                        {
                            validationResults.AddResult(new ValidationResult(setting.Id + " is outside its limits."));
                        }
                    }
                }
            }

            ValidateIssuedOn(prescription, validationResults);

            if (!validationResults.IsValid)
            {
                return false;
            }

            alreadyProcessed = PrescriptionStore.IsCurrent(prescription);
            if (!alreadyProcessed)
            {
                PrescriptionStore.Add(prescription, update);
            }

            return true;
        }

        /// <summary>
        /// Whether the prescription has setting values, and whether none of its values is blank.
        /// </summary>
        public static void CheckPrescriptionValidity(DeviceRxData prescription, out bool hasValues, out bool hasNoBlankValues)
        {
            var values = prescription.DeviceRxSettings.SelectMany(e => e.Values).ToList();
            hasValues = values.Any(s => s.Id != "Mode" && s.Id != "ModeAttribute");
            hasNoBlankValues = values.All(s => !string.IsNullOrWhiteSpace(Convert.ToString(s.CurrentValue, CultureInfo.InvariantCulture)));
        }

        #endregion

        #region Device catalogue

        /// <summary>
        /// The display name of every code of the catalogue.
        /// </summary>
        public static IDictionary<string, string> GetTranslations()
        {
            return DeviceCatalogue.Root.Element("names").Elements().ToDictionary(n => (string)n.Attribute("code"), n => n.Value);
        }

        /// <summary>
        /// The therapy modes of the devices of a category (Sleep or Vent).
        /// </summary>
        public static IList<KeyValuePair<string, string>> GetTherapyModes(string deviceType)
        {
            return Named(DeviceCatalogue.Devices().Where(d => DeviceCatalogue.Is(d, "category", deviceType)).SelectMany(d => DeviceCatalogue.Modes(d, null)), "code");
        }

        /// <summary>
        /// The devices of a category that offer a mode; in dual mode only those that support it, and with
        /// countrySupportedOnly only those the device list marks as sold in this country.
        /// </summary>
        public static IList<KeyValuePair<string, string>> GetSupportedDevice(string mode, string deviceType, bool inDualModeSupport, bool countrySupportedOnly)
        {
            DeviceList devices = DeviceList.Factory();

            return Named(DeviceCatalogue.Devices().Where(d =>
                DeviceCatalogue.Is(d, "category", deviceType) &&
                DeviceCatalogue.Modes(d, null).Any(m => DeviceCatalogue.Is(m, "code", mode)) &&
                (!inDualModeSupport || (bool)d.Attribute("dualMode")) &&
                (!countrySupportedOnly || devices.Any(l => l.SupportedInCountry && DeviceCatalogue.Is(d, "code", l.DeviceCode)))), "code");
        }

        /// <summary>
        /// The mode attributes (comfort types) a device offers in a mode, for the circuit type where one is given.
        /// </summary>
        public static IList<KeyValuePair<string, string>> GetSupportedModeAttributes(string mode, string device, string circuitType = null)
        {
            return Named(DeviceCatalogue.Modes(DeviceCatalogue.Device(device), circuitType).Where(m => DeviceCatalogue.Is(m, "code", mode)), "attributes");
        }

        public static IList<KeyValuePair<string, string>> GetTherapyModesForDevice(string device, string circuitType)
        {
            return Named(DeviceCatalogue.Modes(DeviceCatalogue.Device(device), circuitType), "code");
        }

        public static IList<KeyValuePair<string, string>> GetSupportedCircuitTypes(string device)
        {
            return Named(new[] { DeviceCatalogue.Device(device) }, "circuits");
        }

        public static IList<MCTransportTypes> GetValidTransportMedia(string device)
        {
            return DeviceCatalogue.Codes(DeviceCatalogue.Device(device), "media").Select(m => (MCTransportTypes)Enum.Parse(typeof(MCTransportTypes), m)).ToList();
        }

        /// <summary>
        /// Builds the definition of a device, mode and mode attribute anew from the catalogue, with the default
        /// values and the presentation rules. Throws EncoreNetException where the device offers no such mode.
        /// </summary>
        public static DeviceUIPrescriptionDefinition GetDeviceUIRXDefinition(string mode, string device, string modeAttribute, string circuitType)
        {
            XElement deviceElement = DeviceCatalogue.Device(device);
            XElement modeElement = DeviceCatalogue.Modes(deviceElement, circuitType).FirstOrDefault(m =>
                DeviceCatalogue.Is(m, "code", mode) && DeviceCatalogue.Is(m, "attributes", modeAttribute));

            if (modeElement == null)
            {
                throw new EncoreNetException(string.Format("Device {0} offers no mode {1} with mode attribute {2} for circuit type {3}.", device, mode, modeAttribute, circuitType));
            }

            var definition = new DeviceUIPrescriptionDefinition
            {
                DeviceCategory = (DeviceCategory)Enum.Parse(typeof(DeviceCategory), (string)deviceElement.Attribute("category")),
                SerialNumberRequired = (bool?)modeElement.Attribute("serialNumberRequired") ?? false,
                SerialNumberType = (string)deviceElement.Attribute("serialNumberType"),
                SaveAble = (bool?)modeElement.Attribute("saveAble") ?? true
            };

            foreach (XElement group in modeElement.Elements("group"))
            {
                var settingsGroup = new DeviceDisplaySettingsGroup((string)group.Attribute("name"));
                foreach (XElement element in group.Elements("setting"))
                {
                    Type valueType = Type.GetType("System." + (string)element.Attribute("type"));
                    var setting = new DeviceDisplaySetting((string)element.Attribute("id"), valueType)
                    {
                        CurrentValue = Parse((string)element.Attribute("default"), valueType),
                        Min = Parse((string)element.Attribute("min"), valueType),
                        Max = Parse((string)element.Attribute("max"), valueType),
                        Increment = Parse((string)element.Attribute("increment"), valueType)
                    };
                    setting.AddValue(element.Elements("value").Select(v => new KeyValuePair<string, object>((string)v.Attribute("key"), Parse(v.Value, valueType))));
                    settingsGroup.DisplaySettings.Add(setting);
                }

                definition.DisplaySettingsGroups.Add(settingsGroup.Name, settingsGroup);
            }

            foreach (XElement element in modeElement.Elements("rule"))
            {
                var rule = new Rule((string)element.Attribute("name")) { Description = (string)element.Attribute("on"), Condition = (string)element.Attribute("if") };
                foreach (XElement action in element.Elements("then"))
                {
                    rule.ThenActions.Add(action.Value);
                }

                foreach (XElement action in element.Elements("else"))
                {
                    rule.ElseActions.Add(action.Value);
                }

                definition.DevicePresentetionRules.Rules.Add(rule);
            }

            return definition;
        }

        /// <summary>
        /// The definition a new prescription starts from, for the patient in hand.
        /// </summary>
        public static DeviceUIPrescriptionDefinition GetInitialDeviceUIRxDefinition(string mode, string device, string modeAttribute, string circuitType, int patientId)
        {
            return GetDeviceUIRXDefinition(mode, device, modeAttribute, circuitType);
        }

        /// <summary>
        /// Copies the values of settings entry <paramref name="index"/> of a prescription into a definition (the
        /// model number into the primary entry's ModelNumber setting). With keepWithinLimits a value outside the
        /// setting's limits is left at the definition's value.
        /// </summary>
        public static DeviceUIPrescriptionDefinition UpdateDeviceDefWithData(DeviceRxData prescription, DeviceUIPrescriptionDefinition definition, int index, bool keepWithinLimits)
        {
            IDictionary<string, DeviceRxSetting> entry = prescription.DeviceRxSettings[index];

            foreach (DeviceDisplaySetting setting in Settings(definition))
            {
                DeviceRxSetting stored;
                if (index == 0 && string.Compare(setting.Id, "ModelNumber", true) == 0 && !string.IsNullOrEmpty(prescription.ModelNumber))
                {
                    setting.CurrentValue = prescription.ModelNumber;
                }
                else if (entry.TryGetValue(setting.Id, out stored) && (!keepWithinLimits || IsWithinLimits(setting, stored.CurrentValue)))
                {
                    setting.CurrentValue = stored.CurrentValue;
                }
            }

            return definition;
        }

        public static bool IsValidSerialNumber(string serialNumber, string serialNumberType)
        {
            XElement format = DeviceCatalogue.Root.Element("serialNumberFormats").Elements().FirstOrDefault(f => DeviceCatalogue.Is(f, "type", serialNumberType));
            return format != null && !string.IsNullOrEmpty(serialNumber) && Regex.IsMatch(serialNumber, (string)format.Attribute("pattern"));
        }

        /// <summary>
        /// Whether a serial number follows the 13-character Q-series format.
        /// </summary>
        public static bool IsValidQSeriesSerialNumber(string serialNumber)
        {
            return IsValidSerialNumber(serialNumber, "QSeries");
        }

        #endregion

        #region Device downloads

        /// <summary>
        /// The firmware the device with this serial number last reported; 0 where it was never read.
        /// </summary>
        public static decimal GetFirmwareFromSerialNumber(string serialNumber)
        {
            DeviceDownloadData download = DownloadOf(serialNumber);
            return download == null ? 0 : download.Firmware;
        }

        /// <summary>
        /// The firmware of the last download of the patient's device of this code; 0 where there is none.
        /// </summary>
        public static decimal GetFrimwareFromLastPatientDownload(string deviceCode, int patientId)
        {
            DeviceDownloadData download = LastDownload(deviceCode);
            return download == null ? 0 : download.Firmware;
        }

        /// <summary>
        /// Whether the last download of the patient's device of this code lists the feature.
        /// </summary>
        public static bool GetPatientDeviceCapable(string deviceCode, string deviceFeatureId, int patientId)
        {
            DeviceDownloadData download = LastDownload(deviceCode);
            return download != null && download.Features.Contains(deviceFeatureId);
        }

        /// <summary>
        /// The trial days the device with this serial number last reported; null where it was never read.
        /// </summary>
        public static DeviceStatusDataContainer GetAutoTrialStatus(string serialNumber)
        {
            DeviceDownloadData download = DownloadOf(serialNumber);
            return download == null ? null : new DeviceStatusDataContainer { TotalAutoIQTrialDays = download.AutoIQTrialDays };
        }

        #endregion

        /// <summary>
        /// Turns a stored UTC time into the program's time zone. DateTime.MinValue marks a missing time and stays.
        /// </summary>
        public static DateTime ConvertToLocalTime(DateTime time, TimeSpan timeZoneOffset)
        {
            return time == DateTime.MinValue ? time : time + timeZoneOffset;
        }

        #region Private methods

        private static DeviceDownloadData DownloadOf(string serialNumber)
        {
            return DeviceDownloadList.Factory().LastOrDefault(d => d.SerialNumber == serialNumber);
        }

        private static DeviceDownloadData LastDownload(string deviceCode)
        {
            return DeviceDownloadList.Factory().LastOrDefault(d => string.Compare(d.DeviceCode, deviceCode, true) == 0);
        }

        private static IEnumerable<EquipmentItemData> EquipmentList(PrescriptionTypes prescriptionType)
        {
            switch (prescriptionType)
            {
                case PrescriptionTypes.AccessoryPrescription:
                    return AccessoryList.Factory();
                case PrescriptionTypes.HumidifierPrescription:
                    return HumidifierList.Factory();
                case PrescriptionTypes.MaskPrescription:
                    return MaskList.Factory();
                default:
                    return Enumerable.Empty<EquipmentItemData>();
            }
        }

        /// <summary>
        /// Fills in each prescription's equipment description from its list; blank where the item is not listed.
        /// </summary>
        private static IList<T> WithDescriptions<T>(IList<T> prescriptions) where T : PrescriptionData, new()
        {
            List<EquipmentItemData> items = EquipmentList(new T().PrescriptionType).ToList();

            foreach (T prescription in prescriptions)
            {
                EquipmentItemData item = items.FirstOrDefault(e => e.EquipmentGuid == prescription.Equipment.EquipmentGuid);
                prescription.Equipment.Description = item == null ? null : item.Description;
            }

            return prescriptions;
        }

        /// <summary>
        /// The issued-on date must lie in the program's range and not in the future.
        /// </summary>
        private static void ValidateIssuedOn(PrescriptionData prescription, ValidationResults validationResults)
        {
            DateTime issuedOn = ConvertToLocalTime(prescription.InteractionTime, EncoreLite.Infrastructure.Utilities.TimeZoneOffset);

            if (issuedOn < ViewUtilities.MIN_ENCORE_DATE || issuedOn > ViewUtilities.MAX_ENCORE_DATE)
            {
                validationResults.AddResult(new ValidationResult("The issued-on date is out of range."));
            }
            else if (prescription.InteractionTime > DateTime.UtcNow)
            {
                validationResults.AddResult(new ValidationResult("The issued-on date is in the future."));
            }
        }

        private static IList<KeyValuePair<string, string>> Named(IEnumerable<XElement> elements, string attribute)
        {
            IDictionary<string, string> names = GetTranslations();
            string name;

            return elements.SelectMany(e => DeviceCatalogue.Codes(e, attribute)).Distinct()
                .Select(c => new KeyValuePair<string, string>(c, names.TryGetValue(c, out name) ? name : c)).ToList();
        }

        private static IEnumerable<DeviceDisplaySetting> Settings(DeviceUIPrescriptionDefinition definition)
        {
            return definition.DisplaySettingsGroups.Values.SelectMany(g => g.DisplaySettings);
        }

        private static string Text(IDictionary<string, DeviceRxSetting> entry, string key)
        {
            DeviceRxSetting setting;
            return entry.TryGetValue(key, out setting) ? Convert.ToString(setting.CurrentValue, CultureInfo.InvariantCulture) : null;
        }

        private static object Parse(string text, Type valueType)
        {
            return text == null ? null : Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value chosen from a setting's list is its entry; the value is the entry's.
        /// </summary>
        private static object PlainValue(object value)
        {
            return value is KeyValuePair<string, object> ? ((KeyValuePair<string, object>)value).Value : value;
        }

        /// <summary>
        /// A value is within a setting's limits when it is one of its listed values, or else a number between its
        /// minimum and maximum on a step of its increment. A setting with neither takes any value.
        /// </summary>
        private static bool IsWithinLimits(DeviceDisplaySetting setting, object value)
        {
            value = PlainValue(value);
            decimal number;
            bool isNumber = decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number);

            if (setting.Values.Count > 0)
            {
                return setting.Values.Any(v => isNumber && !(v.Value is string) ? Convert.ToDecimal(v.Value) == number : Equals(v.Value, value));
            }

            if (setting.Min == null)
            {
                return true;
            }

            decimal min = Convert.ToDecimal(setting.Min);
            return isNumber && number >= min && number <= Convert.ToDecimal(setting.Max) &&
                (setting.Increment == null || (number - min) % Convert.ToDecimal(setting.Increment) == 0);
        }

        #endregion
    }
}
