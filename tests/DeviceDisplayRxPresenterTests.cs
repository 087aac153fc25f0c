/*
 * Drives the read-only prescription presenter against a view double and the shared test store.
 * Tests that need stored data first save a dual-mode prescription through the editing presenter,
 * then read back what the display presenter pushes into the view or into Messages. The areas
 * covered are loading, the send-to-media check, trial status events, save and cancel notices,
 * delivery media and edit permission. Each test builds its own view and presenter, and any stored
 * data must be saved before the presenter call that reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Encore.BL.Facades;
using Encore.DataContainers.Prescription;
using Encore.MediaController.Common;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter;
using Xunit;

namespace PrescriptionPresenter.Tests
{
    /// <summary>
    /// Inherits from DatabaseTest the Messages and LastMessage values the asserts read, and the
    /// EditDatabase and AddDownload helpers used to change stored data between presenter calls.
    /// </summary>
    public class DeviceDisplayRxPresenterTests : DatabaseTest
    {
        /// <summary>
        /// Whole text expected when a stored setting has a blank value, compared exactly so any
        /// change in wording fails the test.
        /// </summary>
        private const string CorruptedMessage = "The previous prescription appears to be corrupted and needs to be recreated. Please select new therapy settings and save the prescription";

        /// <summary>
        /// Saves a dual-mode prescription through the editing screen.
        /// </summary>
        private static void SaveDualModePrescription()
        {
            var view = new TestDeviceRxView("Sleep");
            // The presenter is attached before any selection is made, and dual mode is switched on
            // before the secondary mode and comfort type are chosen.
            view.Presenter = new DeviceRxPresenter(view);
            view.Presenter.ProcessDualModeSupportChanged(true);
            // Selections go mode, device, comfort type, secondary mode, secondary comfort type,
            // because each choice fills the list the next one is picked from.
            view.SelectedPrimaryMode = "CPAP";
            view.SelectedDevice = "DualModeCPAP";
            view.SelectedPrimaryComfortType = "CFlex";
            view.SelectedSecondaryMode = "AutoCPAP";
            view.SelectedSecondaryComfortType = "None";
            // A fixed issue time lets the display test compare InteractionTime exactly.
            view.IssuedOnDate = new DateTime(2026, 5, 1, 9, 0, 0);
            // Pressure goes to the primary definition and MaxPressure to the secondary one (the
            // false argument), so the display test finds 7 at index 0 and 15 at index 1.
            view.Change("Pressure", 7m);
            view.Change("MaxPressure", 15m, false);
            // Asserting the save here makes a failed setup stop the calling test at once, instead
            // of in a later and less clear assert.
            Assert.True(view.Presenter.Save());
        }

        [Fact]
        public void CurrentRx_IsShownWithOneFilledDefinitionPerMode()
        {
            SaveDualModePrescription();
            var view = new TestDisplayDeviceRxView();

            // GetCurrentRx fills view.Translations, view.DeviceRx and view.Definitions from the
            // stored prescription, and the asserts check all three.
            new DeviceDisplayRxPresenter(view).GetCurrentRx();

            Assert.Equal("Dual-mode CPAP", view.Translations["DualModeCPAP"]);
            Assert.Equal("DualModeCPAP", view.DeviceRx.Device);
            Assert.Equal(new DateTime(2026, 5, 1, 9, 0, 0), view.DeviceRx.InteractionTime);
            // One definition per mode, primary first: Pressure 7 from the primary side,
            // MaxPressure 15 from the secondary side.
            Assert.Equal(2, view.Definitions.Count);
            Assert.Equal(7m, view.Definitions[0].DisplaySettingsGroups["Pressure"].DisplaySettings.Single().CurrentValue);
            Assert.Equal(15m, view.Definitions[1].DisplaySettingsGroups["Pressure"].DisplaySettings.Single(s => s.Id == "MaxPressure").CurrentValue);
            Assert.Empty(Messages);
        }

        [Fact]
        public void CurrentRx_NothingStored_ShowsAnEmptyPrescription()
        {
            var view = new TestDisplayDeviceRxView();

            new DeviceDisplayRxPresenter(view).GetCurrentRx();

            // With nothing stored, DeviceRx is still set, with a null Device, and Definitions is
            // empty rather than null.
            Assert.Null(view.DeviceRx.Device);
            Assert.Empty(view.Definitions);
            Assert.Empty(Messages);
        }

        [Fact]
        public void SendToMedia_IsAllowedForACompletePrescription_OnAUsbDevice()
        {
            var view = new TestDisplayDeviceRxView();
            var presenter = new DeviceDisplayRxPresenter(view);

            // Refused while the store is empty, then allowed by the same presenter once the
            // prescription is saved, so the check rereads the store on every call.
            presenter.ShouldAllowToSendToMedia();
            Assert.False(view.SendAllowed);

            SaveDualModePrescription();
            presenter.ShouldAllowToSendToMedia();
            Assert.True(view.SendAllowed);
            Assert.Empty(Messages);
        }

        [Fact]
        public void SendToMedia_IsRefusedForAStoredPrescriptionWithBlankOrNoValues()
        {
            SaveDualModePrescription();
            var view = new TestDisplayDeviceRxView();
            var presenter = new DeviceDisplayRxPresenter(view);

            // Blanking only Pressure's value leaves the setting in place, and this draws the
            // corrupted-prescription message.
            EditDatabase(d => d.Descendants("setting").First(s => (string)s.Attribute("id") == "Pressure").SetAttributeValue("value", ""));
            presenter.ShouldAllowToSendToMedia();
            Assert.False(view.SendAllowed);
            Assert.Equal(CorruptedMessage, LastMessage);

            // Removing every setting whose id does not start with Mode leaves only mode entries,
            // which is reported as invalid stored media rather than as corruption.
            EditDatabase(d => d.Descendants("setting").Where(s => !((string)s.Attribute("id")).StartsWith("Mode")).Remove());
            presenter.ShouldAllowToSendToMedia();
            Assert.False(view.SendAllowed);
            Assert.Equal("The prescription stored on the storage media is invalid for the following reason:", LastMessage);
        }

        [Fact]
        public void TrialStatuses_TellWhetherTheLastReadDeviceIsInItsAutoIQTrial()
        {
            var raised = new List<bool>();
            EventHandler<bool> handler = (sender, stuck) => raised.Add(stuck);
            // The event is static, so the handler is removed below, before the asserts, to keep
            // later tests from adding to this list.
            EventManager.DisplayStuckInAutoIQ += handler;
            var presenter = new DeviceDisplayRxPresenter(new TestDisplayDeviceRxView());

            // Each call raises the event once: false with no download, true after a download with
            // 12, false after one with 30, all for the same serial and device.
            presenter.DisplayTrialStatuses();
            AddDownload("Q123456789012", "REMstarProWithAutoIQ", 12);
            presenter.DisplayTrialStatuses();
            AddDownload("Q123456789012", "REMstarProWithAutoIQ", 30);
            presenter.DisplayTrialStatuses();
            EventManager.DisplayStuckInAutoIQ -= handler;

            Assert.Equal(new[] { false, true, false }, raised);
        }

        [Fact]
        public void DeviceSaved_ShowsSuccess_ThenTheStoredPrescription()
        {
            SaveDualModePrescription();
            var view = new TestDisplayDeviceRxView();

            // DeviceSaved posts exactly one notice, in the success color, and also reloads the
            // stored prescription into the view.
            new DeviceDisplayRxPresenter(view).DeviceSaved();

            Assert.Equal("Device settings prescribed successfully", LastMessage);
            Assert.Equal(EncoreBasicColor.SuccessBackColor, Messages.Single().InfoBackColor);
            Assert.Equal("DualModeCPAP", view.DeviceRx.Device);
        }

        [Fact]
        public void AddEditCanceled_TellsAddFromEdit()
        {
            var presenter = new DeviceDisplayRxPresenter(new TestDisplayDeviceRxView());

            // true marks a canceled edit and false a canceled add, and the notices arrive in call
            // order.
            presenter.AddEditCanceled(true);
            presenter.AddEditCanceled(false);

            Assert.Equal(new[] { "Edit Device Prescription Canceled", "Add Device Prescription Canceled" }, Messages.Select(m => m.InfoText));
        }

        [Fact]
        public void RxDelivery_OffersTheShownDevicesTransportMedia()
        {
            // Nothing is stored here; the device named in view.DeviceRx still yields USB then
            // smart card media, and a device id of 0.
            var view = new TestDisplayDeviceRxView { DeviceRx = new DeviceRxData { Device = "VentDevice" } };
            IList<MCTransportTypes> media;
            int deviceId;

            new DeviceDisplayRxPresenter(view).GetInformationForRxDelivery(out media, out deviceId);

            Assert.Equal(new[] { MCTransportTypes.USBTransportType, MCTransportTypes.SmartCardTransportType }, media);
            Assert.Equal(0, deviceId);
        }

        [Fact]
        public void CheckAllowedToEdit_AllowsAddingAndEditing()
        {
            var view = new TestDisplayDeviceRxView();

            new DeviceDisplayRxPresenter(view).CheckAllowedToEdit();

            Assert.True(view.AddEditAllowed);
        }
    }
}
