using System;
using System.Collections.Generic;
using System.Drawing;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;

namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// The screen that edits a device prescription, as its presenter sees it. A "primary" argument picks the
    /// primary mode's side of the screen, else the secondary mode's. Setting a selection runs the presenter's
    /// handling of that selection, as the user choosing it would.
    /// </summary>
    public interface IDeviceRxView
    {
        /// <summary>
        /// The category of devices the screen prescribes: "Sleep" or "Vent".
        /// </summary>
        string DeviceType { get; }

        Guid PatientGUID { get; }

        IDictionary<string, string> Translations { get; set; }

        bool InDualMode { get; }

        bool InEditMode { get; }

        string SelectedPrimaryMode { get; set; }

        string SelectedSecondaryMode { get; set; }

        string SelectedDevice { get; set; }

        string SelectedCircuitType { get; set; }

        string SelectedPrimaryComfortType { get; set; }

        string SelectedSecondaryComfortType { get; set; }

        string SerialNumber { get; set; }

        bool SerialNumberRequired { get; }

        /// <summary>
        /// Whether the setting that changed last is on the primary side.
        /// </summary>
        bool PrimarySettingChagned { get; }

        DateTime IssuedOnDate { get; }

        /// <summary>
        /// Whether the date control put back its default after an out-of-range date, and the text it put back.
        /// </summary>
        bool IssuedOnDateReverted { get; }

        string RevertedIssuedOnText { get; set; }

        string InfoText { get; set; }

        Color InfoForeColor { get; set; }

        Color InfoBackColor { get; set; }

        void SetPrimaryModeList(IList<KeyValuePair<string, string>> modes);

        void SetSecondaryModeList(IList<KeyValuePair<string, string>> modes);

        void SetDeviceList(IList<KeyValuePair<string, string>> devices);

        void SetCircuitType(IList<KeyValuePair<string, string>> circuitTypes);

        void SetPrimaryComfortTypeList(IList<KeyValuePair<string, string>> comfortTypes);

        void SetSecondaryComfortTypeList(IList<KeyValuePair<string, string>> comfortTypes);

        void ShowSingleModeRxEntry();

        void ShowDualModeRxEntry();

        void ClearModeRelatedItems(bool primary);

        void ClearDevices();

        void ClearCircuitType();

        void ClearComfortType(bool primary);

        void ClearSecondaryRxItems();

        void ClearDeviceSettings(bool primary);

        void DisplayDeviceDefinition(DeviceUIPrescriptionDefinition definition, bool primary);

        DeviceUIPrescriptionDefinition GetCurrentSettings(bool primary);

        /// <summary>
        /// The setting with this id on one side; null where that side has none.
        /// </summary>
        DeviceDisplaySetting GetDeviceSetting(string id, bool primary);

        /// <summary>
        /// Shows a setting again after the presenter changed it.
        /// </summary>
        void UpdateDeviceSetting(DeviceDisplaySetting setting, bool primary);

        /// <summary>
        /// Turns the view's reporting of setting changes to the presenter on or off.
        /// </summary>
        void HandleSettingChanges(bool handle);

        void AllowSave(bool allow);

        bool GetSaveButtonEnabledStatus();

        void ChangeSerialNumberRequired(bool required);

        /// <summary>
        /// Asks the user whether to save with a serial number of the wrong format.
        /// </summary>
        bool SaveWithInvalidSerialNumber();

        void SetIssuedOnBackColor(Color color);

        void SetFocusToIssedOn();
    }
}
