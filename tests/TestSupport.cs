/*
 * Provides the shared test base and fake views that the presenter tests drive. DatabaseTest points
 * the static database path at a private copy of the shipped XML, fixes the time zone offset and
 * subscribes to EventManager before each test; Dispose unsubscribes and deletes the copy. Each
 * fake view stores whatever the presenter pushes into it in public fields, so tests can assert on
 * it. TestDeviceRxView goes further: its selection setters and Change call back into its
 * Presenter, which must be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using EncoreLite.DataContainers.ListManagement;
using EncoreLite.Infrastructure;
using Obtedex.EncoreBasic.Infrastructure.DataContainers;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter;
using Obtedex.EncoreBasic.PrescriptionViewInterface;
using Xunit;

// The database path and EventManager are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrescriptionPresenter.Tests
{
    /// <summary>
    /// Each test works on its own copy of the shipped database in a temp folder, in a time zone five hours behind
    /// UTC, and collects the messages that EventManager raises.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        /// <summary>
        /// Collects messages in the order EventManager raises them. LastMessage and the tests'
        /// Single and Select calls read from it.
        /// </summary>
        protected readonly List<InfoMessageData> Messages = new List<InfoMessageData>();
        /// <summary>
        /// The "N" format gives a bare 32-digit hex name, so every test instance gets its own
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected DatabaseTest()
        {
            Directory.CreateDirectory(_folder);
            // The path must be set before the copy, because the copy's destination is read back
            // from this same static.
            Utilities.DatabasePath = Path.Combine(_folder, "EncoreLite.xml");
            Utilities.TimeZoneOffset = TimeSpan.FromHours(-5);
            // The source is the EncoreLite folder under the test output directory. The target
            // folder was just created and is empty, so File.Copy never finds an existing file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EncoreLite", "EncoreLite.xml"), Utilities.DatabasePath);
            // Because the event is static, Dispose has to remove this handler; otherwise a
            // finished test would keep collecting messages raised by later tests.
            EventManager.DisplayInfoMessage += OnMessage;
        }

        protected string LastMessage
        {
            // Last throws when no message was raised, so only call this after an action that
            // reports something.
            get { return Messages.Last().InfoText; }
        }

        /// <summary>
        /// Records what a patient's device reported, as reading the device would.
        /// </summary>
        protected static void AddDownload(string serialNumber, string device, int? trialDays, string features = "", string firmware = "1.0")
        {
            // When trialDays is null the conditional gives null, which XElement ignores, so the
            // autoIQTrialDays attribute is left out rather than written empty.
            EditDatabase(d => d.Root.Element("downloads").Add(new XElement("download",
                new XAttribute("serialNumber", serialNumber), new XAttribute("device", device), new XAttribute("firmware", firmware),
                new XAttribute("features", features), new XAttribute("time", DateTime.UtcNow), trialDays == null ? null : new XAttribute("autoIQTrialDays", trialDays))));
        }

        /// <summary>
        /// Loads the whole file, applies the edit and saves it back to the same path. It is static
        /// so static helpers such as AddDownload can use it, and it always edits the current test's
        /// copy.
        /// </summary>
        protected static void EditDatabase(Action<XDocument> edit)
        {
            XDocument database = XDocument.Load(Utilities.DatabasePath);
            edit(database);
            database.Save(Utilities.DatabasePath);
        }

        public void Dispose()
        {
            EventManager.DisplayInfoMessage -= OnMessage;
            // Deleting recursively removes the database copy and anything else written into the
            // folder.
            Directory.Delete(_folder, true);
        }

        private void OnMessage(object sender, InfoMessageEventArgs e)
        {
            Messages.Add(e.InfoMessage);
        }
    }

    /// <summary>
    /// Records what the presenter sets: the item list, the table of saved prescriptions, and
    /// whether adding is enabled.
    /// </summary>
    public class TestAccessoryView : IAccessoryView
    {
        public bool AddingEnabled;

        public IList<EncoreListItem> AccessoryItems { get; set; }

        public DataView AccessoryDataView { get; set; }

        public void EnableAddingAnAccessory(bool enable)
        {
            AddingEnabled = enable;
        }
    }

    /// <summary>
    /// SetHumidifierValues keeps the last prescription passed in, so Shown stays null until the
    /// presenter reads one.
    /// </summary>
    public class TestHumidifierView : IHumidifierView
    {
        public bool AddingEnabled;
        public HumidifierPrescriptionData Shown;

        public IList<EncoreListItem> HumidifierModels { get; set; }

        public void EnableAddingHumidifier(bool enable)
        {
            AddingEnabled = enable;
        }

        public void SetHumidifierValues(HumidifierPrescriptionData humidifierPrescription)
        {
            Shown = humidifierPrescription;
        }
    }

    /// <summary>
    /// Works like the humidifier fake: Shown holds the last prescription the presenter displayed.
    /// </summary>
    public class TestMaskView : IMaskView
    {
        public bool AddingEnabled;
        public MaskPrescriptionData Shown;

        public IList<EncoreListItem> MaskModels { get; set; }

        public void EnableAddingMask(bool enable)
        {
            AddingEnabled = enable;
        }

        public void SetMaskValues(MaskPrescriptionData maskPrescription)
        {
            Shown = maskPrescription;
        }
    }

    public class TestDisplayDeviceRxView : IDisplayDeviceRxView
    {
        public IDictionary<string, string> Translations;
        public IList<DeviceUIPrescriptionDefinition> Definitions;
        /// <summary>
        /// These are nullable so a test can tell whether the presenter never made the call (null)
        /// or turned the option off (false).
        /// </summary>
        public bool? AddEditAllowed;
        public bool? SendAllowed;

        public DeviceRxData DeviceRx { get; set; }

        public void DisplayRx(IDictionary<string, string> translations, DeviceRxData deviceRx, IList<DeviceUIPrescriptionDefinition> definitions)
        {
            Translations = translations;
            DeviceRx = deviceRx;
            Definitions = definitions;
        }

        public void AllowAddEdit(bool allow)
        {
            AddEditAllowed = allow;
        }

        public void AllowSend(bool allow)
        {
            SendAllowed = allow;
        }
    }

    /// <summary>
    /// The editing screen: choosing an item runs the presenter's handling of it, as a user's choice would.
    /// </summary>
    public class TestDeviceRxView : IDeviceRxView
    {
        /// <summary>
        /// Every Selected* setter and Change call into this, so it must be assigned before any of
        /// them runs.
        /// </summary>
        public DeviceRxPresenter Presenter;
        public IList<KeyValuePair<string, string>> PrimaryModes, SecondaryModes, Devices, CircuitTypes, PrimaryComfortTypes, SecondaryComfortTypes;
        public DeviceUIPrescriptionDefinition Primary, Secondary;
        /// <summary>
        /// HandlingChanges starts true so Change forwards to the presenter until the presenter
        /// calls HandleSettingChanges(false). The test sets AnswerSaveWithInvalidSerialNumber, and
        /// SaveWithInvalidSerialNumber returns it as the answer to the presenter's prompt.
        /// </summary>
        public bool SaveAllowed, HandlingChanges = true, AnswerSaveWithInvalidSerialNumber;
        public Color IssuedOnBackColor;
        private string _primaryMode, _secondaryMode, _device, _circuitType, _primaryComfortType, _secondaryComfortType;

        /// <summary>
        /// Starts with an empty serial number rather than null, the primary side marked as changed,
        /// and an issue date of yesterday in local time.
        /// </summary>
        public TestDeviceRxView(string deviceType)
        {
            DeviceType = deviceType;
            SerialNumber = string.Empty;
            PrimarySettingChagned = true;
            IssuedOnDate = DateTime.Now.AddDays(-1);
        }

        public string DeviceType { get; set; }
        public Guid PatientGUID { get; set; }
        public IDictionary<string, string> Translations { get; set; }
        public bool InDualMode { get; set; }
        public bool InEditMode { get; set; }
        public string SerialNumber { get; set; }
        public bool SerialNumberRequired { get; set; }
        public bool PrimarySettingChagned { get; set; }
        public DateTime IssuedOnDate { get; set; }
        public bool IssuedOnDateReverted { get; set; }
        public string RevertedIssuedOnText { get; set; }
        public string InfoText { get; set; }
        public Color InfoForeColor { get; set; }
        public Color InfoBackColor { get; set; }

        public string SelectedPrimaryMode
        {
            get { return _primaryMode; }
            // The value is stored before the presenter is notified, so when the presenter reads
            // the getter it sees the new choice.
            set { _primaryMode = value; Presenter.ProcessPrimaryModeChanged(); }
        }

        public string SelectedDevice
        {
            get { return _device; }
            set { _device = value; Presenter.ProcessDeviceSelected(); }
        }

        public string SelectedCircuitType
        {
            get { return _circuitType; }
            set { _circuitType = value; Presenter.ProcessCircuitTypeChanged(); }
        }

        public string SelectedPrimaryComfortType
        {
            get { return _primaryComfortType; }
            set { _primaryComfortType = value; Presenter.ProcessPrimaryModeAttributeChanged(); }
        }

        public string SelectedSecondaryMode
        {
            get { return _secondaryMode; }
            set { _secondaryMode = value; Presenter.ProcessSecondaryModeChanged(); }
        }

        public string SelectedSecondaryComfortType
        {
            get { return _secondaryComfortType; }
            set { _secondaryComfortType = value; Presenter.ProcessSecondaryModeAttributeChanged(); }
        }

        /// <summary>
        /// The user changes a setting of one side.
        /// </summary>
        public void Change(string id, object value, bool primary = true)
        {
            // The side is recorded before the value changes, so the presenter can tell which side
            // the change came from.
            PrimarySettingChagned = primary;
            // GetDeviceSetting returns null when that side has no definition or no setting with
            // this id, and the assignment then throws.
            GetDeviceSetting(id, primary).CurrentValue = value;
            if (HandlingChanges)
            {
                // The presenter receives a property name formed from the id: an id X arrives as
                // "X.CurrentValue".
                Presenter.ProcessSettingChanged(id + ".CurrentValue");
            }
        }

        public object Value(string id, bool primary = true)
        {
            return GetDeviceSetting(id, primary).CurrentValue;
        }

        public void SetPrimaryModeList(IList<KeyValuePair<string, string>> modes) { PrimaryModes = modes; }
        public void SetSecondaryModeList(IList<KeyValuePair<string, string>> modes) { SecondaryModes = modes; }
        public void SetDeviceList(IList<KeyValuePair<string, string>> devices) { Devices = devices; }
        public void SetCircuitType(IList<KeyValuePair<string, string>> circuitTypes) { CircuitTypes = circuitTypes; }
        public void SetPrimaryComfortTypeList(IList<KeyValuePair<string, string>> comfortTypes) { PrimaryComfortTypes = comfortTypes; }
        public void SetSecondaryComfortTypeList(IList<KeyValuePair<string, string>> comfortTypes) { SecondaryComfortTypes = comfortTypes; }
        public void ShowSingleModeRxEntry() { InDualMode = false; }
        public void ShowDualModeRxEntry() { InDualMode = true; }
        /// <summary>
        /// Whatever primary is, this clears only the device list.
        /// </summary>
        public void ClearModeRelatedItems(bool primary) { Devices = null; }
        public void ClearDevices() { Devices = null; }
        public void ClearCircuitType() { CircuitTypes = null; }
        /// <summary>
        /// Whatever primary is, only the primary comfort list is cleared.
        /// </summary>
        public void ClearComfortType(bool primary) { PrimaryComfortTypes = null; }
        public void ClearSecondaryRxItems() { SecondaryModes = null; }
        /// <summary>
        /// Clearing a side stores a null definition, so GetCurrentSettings and GetDeviceSetting
        /// then return null for that side.
        /// </summary>
        public void ClearDeviceSettings(bool primary) { DisplayDeviceDefinition(null, primary); }
        public void DisplayDeviceDefinition(DeviceUIPrescriptionDefinition definition, bool primary) { if (primary) Primary = definition; else Secondary = definition; }
        public DeviceUIPrescriptionDefinition GetCurrentSettings(bool primary) { return primary ? Primary : Secondary; }
        public void UpdateDeviceSetting(DeviceDisplaySetting setting, bool primary) { }
        public void HandleSettingChanges(bool handle) { HandlingChanges = handle; }
        public void AllowSave(bool allow) { SaveAllowed = allow; }
        /// <summary>
        /// Returns whatever AllowSave last set, which starts false.
        /// </summary>
        public bool GetSaveButtonEnabledStatus() { return SaveAllowed; }
        public void ChangeSerialNumberRequired(bool required) { SerialNumberRequired = required; }
        public bool SaveWithInvalidSerialNumber() { return AnswerSaveWithInvalidSerialNumber; }
        public void SetIssuedOnBackColor(Color color) { IssuedOnBackColor = color; }
        public void SetFocusToIssedOn() { }

        public DeviceDisplaySetting GetDeviceSetting(string id, bool primary)
        {
            DeviceUIPrescriptionDefinition definition = GetCurrentSettings(primary);
            // Searches every group's settings for the first one whose Id matches exactly, and
            // gives null when none matches or the side has no definition.
            return definition == null ? null : definition.DisplaySettingsGroups.Values.SelectMany(g => g.DisplaySettings).FirstOrDefault(s => s.Id == id);
        }
    }
}
