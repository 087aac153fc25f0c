/*
 * Exercises the prescription editing presenter through a view double, where each selection narrows
 * the lists offered for the next. The selections go primary mode, device, circuit type for vent
 * devices, comfort type, then secondary mode and comfort type in dual mode. Once a mode's choices
 * are complete, the presenter shows the device settings and runs presentation rules when a setting
 * changes. It also checks serial numbers against stored downloads, validates the issue date, and
 * saves or reloads the prescription. Settings are changed through view.Change and read through
 * view.Value, where a false argument selects the secondary definition. Downloads added with
 * AddDownload feed the serial number, trial day and firmware checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Workflow.Activities.Rules;
using Encore.BL.Facades;
using Encore.DataContainers.Prescription;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter;
using Xunit;

namespace PrescriptionPresenter.Tests
{
    /// <summary>
    /// Shares the store of DatabaseTest, so a prescription one presenter saves is what GetCurrentRx
    /// on a fresh view loads back.
    /// </summary>
    public class DeviceRxPresenterTests : DatabaseTest
    {
        /// <summary>
        /// Whole message expected when a rule action fails during a setting change.
        /// </summary>
        private const string SettingChangeError = "Error processing device settings change. The 'DeviceSettingChangedProcessing' thread reported an unhandled exception";

        /// <summary>
        /// The presenter is set on the view before dual mode is switched, since the switch is made
        /// through view.Presenter; deviceType is Sleep or Vent in these tests.
        /// </summary>
        private static TestDeviceRxView Open(string deviceType = "Sleep", bool dualMode = false)
        {
            var view = new TestDeviceRxView(deviceType);
            view.Presenter = new DeviceRxPresenter(view);
            view.Presenter.ProcessDualModeSupportChanged(dualMode);
            return view;
        }

        /// <summary>
        /// The serial number is set after the device because choosing a different device clears it.
        /// The comfort type, passed as modeAttribute, comes last and completes the choice that
        /// displays the definition.
        /// </summary>
        private static TestDeviceRxView Choose(string mode, string device, string modeAttribute, string serialNumber = "")
        {
            TestDeviceRxView view = Open();
            view.SelectedPrimaryMode = mode;
            view.SelectedDevice = device;
            view.SerialNumber = serialNumber;
            view.SelectedPrimaryComfortType = modeAttribute;
            return view;
        }

        /// <summary>
        /// Tests compare keys only but in order, so each list assert also checks ordering and the
        /// leading SelectAnItem entry.
        /// </summary>
        private static IEnumerable<string> Keys(IEnumerable<KeyValuePair<string, string>> items)
        {
            return items.Select(i => i.Key);
        }

        [Fact]
        public void Constructing_LoadsTranslations_AndHidesTheSerialNumber()
        {
            // Preset values show that the constructor itself clears the serial number flag and
            // empties the info text.
            var view = new TestDeviceRxView("Sleep") { SerialNumberRequired = true, InfoText = "old" };
            new DeviceRxPresenter(view);

            Assert.Equal("Basic CPAP", view.Translations["CPAPBasic"]);
            Assert.False(view.SerialNumberRequired);
            Assert.Equal(string.Empty, view.InfoText);
        }

        [Fact]
        public void PrimaryModes_AreTheScreensDeviceTypes_SortedByName_WithoutASVwAutoEPAP()
        {
            TestDeviceRxView sleep = Open();
            TestDeviceRxView vent = Open("Vent", true);

            // Each screen category gets its own mode list, led by SelectAnItem, and the dual-mode
            // argument shows up in InDualMode.
            Assert.False(sleep.InDualMode);
            Assert.Equal(new[] { "SelectAnItem", "AutoCPAP", "AutoTrial", "CPAP", "ASV" }, Keys(sleep.PrimaryModes));
            Assert.True(vent.InDualMode);
            Assert.Equal(new[] { "SelectAnItem", "PC", "VC" }, Keys(vent.PrimaryModes));
        }

        [Fact]
        public void PrimaryModeChanged_ListsTheDevicesSoldHere_ThatSupportTheScreensMode()
        {
            TestDeviceRxView single = Open();
            TestDeviceRxView dual = Open("Sleep", true);

            single.SelectedPrimaryMode = "CPAP";
            dual.SelectedPrimaryMode = "CPAP";

            // Single mode lists every device offering CPAP, dual mode only the dual-mode device;
            // choosing a mode alone does not allow saving.
            Assert.Equal(new[] { "SelectAnItem", "CPAPBasic", "DualModeCPAP", "REMstarProWithAutoIQ", "REMstarProWithCFlexPlusNirvana_Full_US" }, Keys(single.Devices));
            Assert.Equal(new[] { "SelectAnItem", "DualModeCPAP" }, Keys(dual.Devices));
            Assert.False(single.SaveAllowed);

            // Going back to the placeholder sets Devices to null, not to an empty list.
            single.SelectedPrimaryMode = "SelectAnItem";
            Assert.Null(single.Devices);
        }

        [Fact]
        public void SleepDeviceSelected_ListsComfortTypes_AndSecondaryModes_AndClearsTheSerialNumberOfAnotherDevice()
        {
            TestDeviceRxView view = Open("Sleep", true);
            view.SelectedPrimaryMode = "CPAP";
            view.SelectedDevice = "DualModeCPAP";

            Assert.Equal(new[] { "SelectAnItem", "None", "CFlex" }, Keys(view.PrimaryComfortTypes));
            Assert.Equal(new[] { "SelectAnItem", "CPAP", "AutoCPAP" }, Keys(view.SecondaryModes));

            // Reselecting the same device keeps the typed serial number, while switching to
            // another device clears it to empty.
            view.SerialNumber = "P12345678901";
            view.SelectedDevice = "DualModeCPAP";
            Assert.Equal("P12345678901", view.SerialNumber);
            view.SelectedDevice = "CPAPBasic";
            Assert.Equal(string.Empty, view.SerialNumber);
        }

        [Fact]
        public void VentDevice_ListsCircuitTypes_AndTheCircuitLimitsComfortTypesAndSecondaryModes()
        {
            TestDeviceRxView view = Open("Vent", true);
            view.SelectedPrimaryMode = "PC";
            view.SelectedDevice = "VentDevice";

            // For the vent device the circuit type comes between device and comfort type, and the
            // circuit decides what follows.
            Assert.Equal(new[] { "SelectAnItem", "Passive", "Active" }, Keys(view.CircuitTypes));

            // Active offers two comfort types and both secondary modes.
            view.SelectedCircuitType = "Active";
            Assert.Equal(new[] { "SelectAnItem", "Standard", "AVAPS" }, Keys(view.PrimaryComfortTypes));
            Assert.Equal(new[] { "SelectAnItem", "PC", "VC" }, Keys(view.SecondaryModes));

            // Passive offers only Standard and PC.
            view.SelectedCircuitType = "Passive";
            Assert.Equal(new[] { "SelectAnItem", "Standard" }, Keys(view.PrimaryComfortTypes));
            Assert.Equal(new[] { "SelectAnItem", "PC" }, Keys(view.SecondaryModes));

            // The placeholder sets both lists to null.
            view.SelectedCircuitType = "SelectAnItem";
            Assert.Null(view.PrimaryComfortTypes);
            Assert.Null(view.SecondaryModes);
        }

        [Fact]
        public void ModeAttributesChanged_DisplayTheDefinitions_AndAllowSavingAsTheyTell()
        {
            // A complete CPAP choice shows pressure 10, may be saved at once and needs no serial
            // number.
            TestDeviceRxView plain = Choose("CPAP", "CPAPBasic", "CFlex");
            Assert.Equal(10m, plain.Value("Pressure"));
            Assert.True(plain.SaveAllowed);
            Assert.False(plain.SerialNumberRequired);

            // An AutoTrial choice shows 30 trial days but needs a serial number, so saving stays
            // off until one is accepted.
            TestDeviceRxView trial = Choose("AutoTrial", "REMstarProWithCFlexPlusNirvana_Full_US", "None");
            Assert.Equal(30, trial.Value("AutoTrialDays"));
            Assert.True(trial.SerialNumberRequired);
            Assert.False(trial.SaveAllowed);

            // In dual mode the primary choice is not enough: saving waits for the secondary mode
            // and its comfort type, after which the secondary definition holds MaxPressure 20.
            TestDeviceRxView dual = Open("Sleep", true);
            dual.SelectedPrimaryMode = "CPAP";
            dual.SelectedDevice = "DualModeCPAP";
            dual.SelectedPrimaryComfortType = "None";
            Assert.False(dual.SaveAllowed);
            dual.SelectedSecondaryMode = "AutoCPAP";
            Assert.Equal(new[] { "SelectAnItem", "None" }, Keys(dual.SecondaryComfortTypes));
            dual.SelectedSecondaryComfortType = "None";
            Assert.Equal(20m, dual.Value("MaxPressure", false));
            Assert.True(dual.SaveAllowed);
        }

        [Fact]
        public void SettingChanged_RunsTheRulesNamingIt_AndAMissingMethodEndsInTheErrorMessage()
        {
            TestDeviceRxView view = Choose("CPAP", "CPAPBasic", "None");
            // Lowering Pressure to 6 below the ramp start of 8 pulls RampStartPressure down to 6,
            // through the rules that name Pressure.
            view.Change("RampStartPressure", 8m);
            view.Change("Pressure", 6m);

            Assert.Equal(6m, view.Value("RampStartPressure"));

            // The rule is found through its Description naming Pressure.CurrentValue, and its
            // action calls SetNoSuchValue.
            var broken = new Rule("Broken") { Description = "Pressure.CurrentValue" };
            broken.ThenActions.Add("SetNoSuchValue(\"Pressure.CurrentValue\", 5)");
            view.Primary.DevicePresentetionRules.Rules.Add(broken);
            // The next Pressure change therefore shows the error message in the error color.
            view.Change("Pressure", 9m);

            Assert.Equal(SettingChangeError, view.InfoText);
            Assert.Equal(EncoreBasicColor.ErrorBackColor, view.InfoBackColor);
            // RampStartPressure still reads 6 after the failed change.
            Assert.Equal(6m, view.Value("RampStartPressure"));
        }

        [Fact]
        public void ASVPressures_AreKeptConsistent()
        {
            TestDeviceRxView view = Choose("ASV", "ASVDevice", "None");

            // Each step fits MaxPressure minus MinEPAP equal to MaxPressureSupport: with
            // MaxPressure 12 and MinEPAP 4, support is 8.
            view.Change("MaxPressure", 12m);
            Assert.Equal(4m, view.Value("MinEPAP"));
            Assert.Equal(8m, view.Value("MaxPressureSupport"));

            // Raising MinEPAP to 10 lifts MaxEPAP to 10 and cuts support to 12 - 10 = 2.
            view.Change("MinEPAP", 10m);
            Assert.Equal(10m, view.Value("MaxEPAP"));
            Assert.Equal(2m, view.Value("MaxPressureSupport"));

            // Raising support to 20 pushes MaxPressure to 25 and MinEPAP to 5, since 25 - 5 = 20.
            view.Change("MaxPressureSupport", 20m);
            Assert.Equal(25m, view.Value("MaxPressure"));
            Assert.Equal(5m, view.Value("MinEPAP"));
        }

        [Fact]
        public void AutoIQSerialNumber_MustBeAQSeriesNumber_AndSetsTheTrialDaysLeft()
        {
            // The download is stored for the 13-character serial with 25.
            AddDownload("Q123456789012", "REMstarProWithAutoIQ", 25);
            // Choosing the mode and device without a serial shows the required-serial message and
            // no primary definition.
            TestDeviceRxView view = Choose("AutoCPAP", "REMstarProWithAutoIQ", "None");
            Assert.True(view.SerialNumberRequired);
            Assert.Equal("Please enter a valid serial number. Serial number is required for this device and therapy mode.", view.InfoText);
            Assert.Null(view.Primary);

            // A Q number one character short (12 characters) is still refused, and Primary stays
            // null.
            view.SerialNumber = "Q12345678901";
            view.Presenter.ProcessSerialNumberEntered(false);
            Assert.Null(view.Primary);

            view.SerialNumber = "Q123456789012";
            // The matching serial shows the definition with 5 trial days, from the 25 stored; the
            // AutoTrial test below turns 10 stored into 20.
            view.Presenter.ProcessSerialNumberEntered(false);
            Assert.Equal(5, view.Value("AutoIQTrialDays"));
            Assert.True(view.SaveAllowed);

            view.Change("MaxPressure", 15m);
            Assert.True(view.Presenter.Save());
            // A fresh view restores the choice but shows no definition until the serial is entered
            // again; after that, both the saved MaxPressure and the trial days return.
            TestDeviceRxView loaded = Open();
            loaded.Presenter.GetCurrentRx();
            Assert.Null(loaded.Primary);
            loaded.Presenter.ProcessSerialNumberEntered(false);
            Assert.Equal(15m, loaded.Value("MaxPressure"));
            Assert.Equal(5, loaded.Value("AutoIQTrialDays"));
        }

        [Fact]
        public void AutoTrialSerialNumber_AllowsSavingWhileTrialDaysAreLeft()
        {
            AddDownload("P12345678901", "REMstarProWithCFlexPlusNirvana_Full_US", 10);
            AddDownload("P99999999999", "REMstarProWithCFlexPlusNirvana_Full_US", 30);
            TestDeviceRxView view = Choose("AutoTrial", "REMstarProWithCFlexPlusNirvana_Full_US", "None");

            // With 10 stored, 20 trial days are left and saving is allowed.
            view.SerialNumber = "P12345678901";
            view.Presenter.ProcessSerialNumberEntered(false);
            Assert.Equal(20, view.Value("AutoTrialDays"));
            Assert.True(view.SaveAllowed);

            // With 30 stored, saving is refused and the Auto-Trial notice is shown.
            view.SerialNumber = "P99999999999";
            view.Presenter.ProcessSerialNumberEntered(false);
            Assert.False(view.SaveAllowed);
            Assert.Equal("Settings applied after 3 days of Auto-Trial therapy", view.InfoText);

            // A serial that does not fit the form gets the required-serial message in the error
            // color.
            view.SerialNumber = "12345";
            view.Presenter.ProcessSerialNumberEntered(false);
            Assert.False(view.SaveAllowed);
            Assert.Equal("Please enter a valid serial number. Serial number is required for this device and therapy mode.", view.InfoText);
            Assert.Equal(EncoreBasicColor.ErrorBackColor, view.InfoBackColor);
        }

        [Fact]
        public void IssuedOnDate_MustBeInRangeAndNotInTheFuture()
        {
            var view = new TestDeviceRxView("Sleep");
            var presenter = new DeviceRxPresenter(view);
            // A new view's default date passes and keeps the normal back color.
            Assert.True(presenter.ValidateIssuedOnDate());
            Assert.Equal(EncoreBasicColor.Solstice, view.IssuedOnBackColor);

            // A day ahead fails as a future date.
            view.IssuedOnDate = DateTime.Now.AddDays(1);
            Assert.False(presenter.ValidateIssuedOnDate());
            Assert.Equal("Therapy date cannot be the future", view.InfoText);

            // A date far back fails as a past date and sets the error color.
            view.IssuedOnDate = new DateTime(1999, 1, 1);
            Assert.False(presenter.ValidateIssuedOnDate());
            Assert.Equal("Therapy date cannot be past", view.InfoText);
            Assert.Equal(EncoreBasicColor.UIValidationError, view.IssuedOnBackColor);

            // When the view reports a reverted date, the revert notice replaces the range message,
            // RevertedIssuedOnText is cleared, and the result is still false.
            view.IssuedOnDateReverted = true;
            view.RevertedIssuedOnText = "1/1/1999";
            Assert.False(presenter.ValidateIssuedOnDate());
            Assert.Equal("Selected therapy date was out of range. Reverting back to default therapy date for this control", view.InfoText);
            Assert.Equal(string.Empty, view.RevertedIssuedOnText);
        }

        [Fact]
        public void SingleModePrescription_IsSaved_AndLoadedBackWithItsModelNumber()
        {
            TestDeviceRxView view = Choose("CPAP", "CPAPBasic", "CFlex", "P12345678901");
            view.Change("Pressure", 12.5m);
            // The model number is entered like any setting but saved on the prescription itself,
            // and it reloads into the setting.
            view.Change("ModelNumber", "M-200");

            Assert.True(view.Presenter.Save());
            Assert.Equal("M-200", PrescriptionsFacade.GetCurrentDevicePrescription(0).ModelNumber);

            TestDeviceRxView loaded = Open();
            // Loading into a fresh view restores the mode, device, comfort type, serial number and
            // both values.
            loaded.Presenter.GetCurrentRx();

            Assert.Equal("CPAP", loaded.SelectedPrimaryMode);
            Assert.Equal("CPAPBasic", loaded.SelectedDevice);
            Assert.Equal("CFlex", loaded.SelectedPrimaryComfortType);
            Assert.Equal("P12345678901", loaded.SerialNumber);
            Assert.Equal(12.5m, loaded.Value("Pressure"));
            Assert.Equal("M-200", loaded.Value("ModelNumber"));
        }

        [Fact]
        public void DualModePrescription_IsSaved_AndLoadedBackOnBothSides()
        {
            TestDeviceRxView view = Open("Sleep", true);
            view.SelectedPrimaryMode = "CPAP";
            view.SelectedDevice = "DualModeCPAP";
            view.SelectedPrimaryComfortType = "None";
            view.SelectedSecondaryMode = "AutoCPAP";
            view.SelectedSecondaryComfortType = "None";
            view.Change("Pressure", 8m);
            // false targets the secondary definition, so MinPressure 6 is saved on the AutoCPAP
            // side and read back there.
            view.Change("MinPressure", 6m, false);

            Assert.True(view.Presenter.Save());

            TestDeviceRxView loaded = Open();
            loaded.Presenter.GetCurrentRx();

            Assert.True(loaded.InDualMode);
            Assert.Equal("AutoCPAP", loaded.SelectedSecondaryMode);
            Assert.Equal(8m, loaded.Value("Pressure"));
            Assert.Equal(6m, loaded.Value("MinPressure", false));
        }

        [Fact]
        public void PrescriptionOfAnotherCategory_IsNotLoadedIntoTheScreen()
        {
            Assert.True(Choose("CPAP", "CPAPBasic", "None").Presenter.Save());

            // A Vent screen asked to load a saved Sleep prescription chooses no device and keeps
            // its own mode list.
            TestDeviceRxView vent = Open("Vent");
            vent.Presenter.GetCurrentRx();

            Assert.Null(vent.SelectedDevice);
            Assert.Equal(new[] { "SelectAnItem", "PC", "VC" }, Keys(vent.PrimaryModes));
        }

        [Fact]
        public void Save_RefusesAnInvalidRequiredSerialNumber_AndValuesOutsideTheLimits()
        {
            TestDeviceRxView trial = Choose("AutoTrial", "REMstarProWithCFlexPlusNirvana_Full_US", "None", "P123");
            // A required serial only four characters long fails the save with the device
            // validation message.
            Assert.False(trial.Presenter.Save());
            Assert.Equal("Device validation error, please correct the following:", trial.InfoText);

            TestDeviceRxView plain = Choose("CPAP", "CPAPBasic", "None");
            // Pressure 30 lies outside the limits and fails the same way.
            plain.Change("Pressure", 30m);
            Assert.False(plain.Presenter.Save());
            Assert.Equal("Device validation error, please correct the following:", plain.InfoText);

            plain.Change("Pressure", 10m);
            // A malformed serial that this device does not require still blocks the save, and
            // nothing is stored.
            plain.SerialNumber = "bad";
            Assert.False(plain.Presenter.Save());
            Assert.Null(PrescriptionsFacade.GetCurrentDevicePrescription(0).Device);

            // Once AnswerSaveWithInvalidSerialNumber is true, the save goes through and keeps the
            // serial as typed.
            plain.AnswerSaveWithInvalidSerialNumber = true;
            Assert.True(plain.Presenter.Save());
            Assert.Equal("bad", PrescriptionsFacade.GetCurrentDevicePrescription(0).Equipment.SerialNumber);
        }

        [Fact]
        public void DecimalListValues_GivenAsText_AreReadAsDecimals_InAnyCulture_WithOrWithoutASelection()
        {
            TestDeviceRxView view = Choose("CPAP", "CPAPBasic", "None");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The list text uses dots as decimal separators; setting it under German culture,
            // where the separator is a comma, checks that parsing ignores the current culture. The
            // finally block restores the culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                view.Presenter.SetStringValues("FlexLevel.Values", "(Low,1.5),(High,2.5)");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Selecting the second entry makes the current value 2.5.
            view.Change("FlexLevel", view.GetDeviceSetting("FlexLevel", true).Values[1]);

            Assert.Equal(2, view.Presenter.GetCountOfRxSettingValues("FlexLevel.Values"));
            Assert.Equal(2.5m, view.Presenter.GetDecimalValue("FlexLevel.CurrentValue"));

            // Clearing CurrentValue first shows that a list can be replaced with nothing selected:
            // the two entries become three.
            view.GetDeviceSetting("FlexLevel", true).CurrentValue = null;
            view.Presenter.SetStringValues("FlexLevel.Values", "(Low,1),(Mid,2),(High,3)");
            Assert.Equal(3, view.Presenter.GetCountOfRxSettingValues("FlexLevel.Values"));
        }

        [Fact]
        public void RuleWrappers_ReadTheDeviceDownloads()
        {
            // The download carries Humidifier Ramp and 2.5. The wrapper calls read 2.5 back as
            // firmware, find Ramp but not AutoTrial as a capability, and return 0 firmware for a
            // device with no download.
            AddDownload("P12345678901", "CPAPBasic", null, "Humidifier Ramp", "2.5");
            TestDeviceRxView view = Choose("CPAP", "CPAPBasic", "None", "P12345678901");

            Assert.Equal(2.5m, view.Presenter.GetFirmwareFromSerialNumber());
            Assert.Equal(2.5m, view.Presenter.GetPatientDownloadFirmware("CPAPBasic"));
            Assert.True(view.Presenter.GetPatientDeviceCapable("CPAPBasic", "Ramp"));
            Assert.False(view.Presenter.GetPatientDeviceCapable("CPAPBasic", "AutoTrial"));
            Assert.Equal(0m, view.Presenter.GetPatientDownloadFirmware("ASVDevice"));
        }
    }
}
