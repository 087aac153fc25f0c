/*
 * Tests how the accessory, humidifier and mask presenters fill their item lists, save
 * prescriptions, read them back and report results through EventManager messages. Each test builds
 * a presenter around a fake view, drives it, and then checks the fake's recorded state, the
 * collected messages or the database file directly. Because the base class sets the offset five
 * hours behind UTC, dates saved as UTC come back five hours earlier. Some tests edit or read the
 * database XML between presenter calls to set up cases the presenter cannot make itself.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Encore.DataContainers.Prescription;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter;
using Xunit;

namespace PrescriptionPresenter.Tests
{
    /// <summary>
    /// Each test gets a fresh copy of the database and an empty message list from DatabaseTest, so
    /// saves in one test never show up in another.
    /// </summary>
    public class EquipmentPrescriptionTests : DatabaseTest
    {
        /// <summary>
        /// The tests expect these ids to be listed items in the copied database; a later test
        /// deletes the chinstrap entry by this id.
        /// </summary>
        private static readonly Guid Chinstrap = new Guid("3f1c2a10-7d4e-4b8a-9c61-0a1b2c3d4e01");
        private static readonly Guid HeatedTubing = new Guid("3f1c2a10-7d4e-4b8a-9c61-0a1b2c3d4e03");
        private static readonly Guid HeatedHumidifier = new Guid("5a2d3b20-8e5f-4c9b-8d72-1b2c3d4e5f01");
        private static readonly Guid PassoverHumidifier = new Guid("5a2d3b20-8e5f-4c9b-8d72-1b2c3d4e5f02");
        private static readonly Guid FullFaceMask = new Guid("7b3e4c30-9f60-4dac-9e83-2c3d4e5f6002");

        /// <summary>
        /// Builds a prescription for one item, issued at a time the tests treat as UTC. It assumes
        /// a new T already has a non-null Equipment, since it assigns to its fields without
        /// creating it. The serial number defaults to null.
        /// </summary>
        private static T Prescription<T>(Guid item, DateTime issuedOnUtc, string serialNumber = null) where T : PrescriptionData, new()
        {
            var prescription = new T { InteractionTime = issuedOnUtc };
            prescription.Equipment.EquipmentGuid = item;
            prescription.Equipment.SerialNumber = serialNumber;
            return prescription;
        }

        [Fact]
        public void AccessoryList_HoldsActiveItemsBySortOrder_AfterThePlaceholder()
        {
            // Populating the list also turns adding on in the view, which the first assertion
            // checks.
            var view = new TestAccessoryView();
            var presenter = new AccessoryPresenter(view);

            presenter.PopulateAccessoryList();

            Assert.True(view.AddingEnabled);
            // The placeholder comes first, followed by the active items in sort order rather than
            // alphabetically (tubing before chinstrap).
            Assert.Equal(new[] { "Select an Item", "Disposable filter", "Heated tubing", "Chinstrap" }, view.AccessoryItems.Select(i => i.DataValue));
            // The placeholder's id is Guid.Empty, the same value the validation test treats as no
            // item chosen.
            Assert.Equal(Guid.Empty, view.AccessoryItems[0].DataID);
        }

        [Fact]
        public void AccessorySaved_IsListedOldestFirst_InLocalTime_AndAnUnlistedItemAsUnknown()
        {
            var view = new TestAccessoryView();
            var presenter = new AccessoryPresenter(view);

            // A successful save returns true, shows the success text and uses the success
            // background colour.
            Assert.True(presenter.SaveAccessoryPrescription(Prescription<AccessoryPrescriptionData>(HeatedTubing, new DateTime(2026, 3, 2, 12, 0, 0), "T-77")));
            Assert.Equal("Accessory Saved Successfully!", LastMessage);
            Assert.Equal(EncoreBasicColor.SuccessBackColor, Messages.Last().InfoBackColor);
            Assert.True(presenter.SaveAccessoryPrescription(Prescription<AccessoryPrescriptionData>(Chinstrap, new DateTime(2026, 1, 5, 12, 0, 0))));
            // Deleting the chinstrap's list entry after its prescription is saved leaves a stored
            // prescription whose item the presenter can no longer name.
            EditDatabase(d => d.Root.Element("accessories").Elements().First(e => (Guid)e.Attribute("id") == Chinstrap).Remove());

            // Guid.Empty is passed here as in every other read in these tests.
            presenter.GetAccessoryPrescription(Guid.Empty);

            DataRowView[] rows = view.AccessoryDataView.Cast<DataRowView>().ToArray();
            Assert.Equal(2, rows.Length);
            // Rows come oldest first, so the January chinstrap row sorts before the March tubing
            // row, and it carries the unknown-item text in place of a name.
            Assert.Equal("Unknown Accessory. Please ask patient for header with ID", rows[0]["Accessory Type"]);
            // The stored 12:00 UTC, shifted by the minus five hour offset, is shown as 07:00 local
            // time.
            Assert.Equal(new DateTime(2026, 1, 5, 7, 0, 0), rows[0]["Accessory Issued On"]);
            // A full row holds four values in order. The first is 1 for this row, then the item
            // name, the serial number given at save time, and the local issue time: 12:00 UTC less
            // five hours gives 07:00.
            Assert.Equal(new object[] { 1, "Heated tubing", "T-77", new DateTime(2026, 3, 2, 7, 0, 0) }, rows[1].Row.ItemArray);
        }

        [Fact]
        public void AccessoryBreakingAValidationRule_IsNotStored()
        {
            var presenter = new AccessoryPresenter(new TestAccessoryView());
            var noItem = Prescription<AccessoryPrescriptionData>(Guid.Empty, DateTime.UtcNow.AddDays(-1));
            // Named as an inactive item; it is rejected the same way as having no item.
            var inactiveItem = Prescription<AccessoryPrescriptionData>(new Guid("3f1c2a10-7d4e-4b8a-9c61-0a1b2c3d4e04"), DateTime.UtcNow.AddDays(-1));
            // Two days ahead of now is in the future, so it fails validation.
            var future = Prescription<AccessoryPrescriptionData>(Chinstrap, DateTime.UtcNow.AddDays(2));
            // This date is expected to be earlier than the presenter accepts.
            var tooOld = Prescription<AccessoryPrescriptionData>(Chinstrap, new DateTime(1999, 12, 1));

            foreach (var prescription in new[] { noItem, inactiveItem, future, tooOld })
            {
                Assert.False(presenter.SaveAccessoryPrescription(prescription));
                // The exact text ends with a colon and a space, unlike the humidifier and mask
                // messages.
                Assert.Equal("Accessory validation error, please correct the following: ", LastMessage);
            }

            // After four failed saves the facade returns nothing, which shows that a rejected
            // prescription is never written.
            Assert.Empty(Encore.BL.Facades.PrescriptionsFacade.GetCurrentAccessoryPrescriptions(0));
        }

        [Fact]
        public void AccessoryCancelAdd_ShowsTheCancelMessageInErrorColours()
        {
            new AccessoryPresenter(new TestAccessoryView()).CancelAdd();

            Assert.Equal("Add Accessory Prescription Canceled", LastMessage);
            // Single also proves that cancelling raises exactly one message.
            Assert.Equal(EncoreBasicColor.ErrorBackColor, Messages.Single().InfoBackColor);
        }

        [Fact]
        public void HumidifierList_HoldsActiveItemsBySortOrder()
        {
            var view = new TestHumidifierView();
            new HumidifierPresenter(view).PopulateHumidifierList();

            Assert.True(view.AddingEnabled);
            // Humidifiers also follow sort order: passover comes before heated even though heated
            // is saved first elsewhere.
            Assert.Equal(new[] { "Select an Item", "Passover humidifier", "Heated humidifier" }, view.HumidifierModels.Select(i => i.DataValue));
        }

        [Fact]
        public void Humidifier_NothingStored_ShowsAnEmptyUnknownPrescription()
        {
            var view = new TestHumidifierView();
            // With nothing stored, the presenter still calls the view, so Shown is not null.
            new HumidifierPresenter(view).GetHumidifierPrescription(Guid.Empty);

            Assert.Equal("Unknown Humidifier. Please ask patient for humidifier information", view.Shown.Equipment.Description);
            // The empty prescription keeps DateTime.MinValue, and Messages being empty shows that
            // no warning is raised.
            Assert.Equal(DateTime.MinValue, view.Shown.InteractionTime);
            Assert.Empty(Messages);
        }

        [Fact]
        public void HumidifierUpdate_ReplacesTheCurrentOne()
        {
            var view = new TestHumidifierView();
            var presenter = new HumidifierPresenter(view);

            // The false flag adds the first humidifier. The true flag on the next save updates,
            // which replaces the current one.
            Assert.True(presenter.SaveHumidifierPrescription(Prescription<HumidifierPrescriptionData>(HeatedHumidifier, new DateTime(2026, 2, 1, 10, 0, 0)), false));
            Assert.True(presenter.SaveHumidifierPrescription(Prescription<HumidifierPrescriptionData>(PassoverHumidifier, new DateTime(2026, 2, 3, 10, 0, 0)), true));
            Assert.Equal("Humidifier Saved Successfully!", LastMessage);

            presenter.GetHumidifierPrescription(Guid.Empty);

            Assert.Equal("Passover humidifier", view.Shown.Equipment.Description);
            // 10:00 UTC on 3 February less five hours gives 05:00.
            Assert.Equal(new DateTime(2026, 2, 3, 5, 0, 0), view.Shown.InteractionTime);
            // The file is read directly to check that the update keeps the old prescription,
            // marked inactive, rather than deleting it.
            XElement[] stored = XDocument.Load(EncoreLite.Infrastructure.Utilities.DatabasePath).Root.Element("prescriptions").Elements().ToArray();
            // Document order matters: the replaced prescription comes first and the new active one
            // second.
            Assert.Equal(new[] { "Inactive", "Active" }, stored.Select(p => (string)p.Attribute("state")));
        }

        [Fact]
        public void HumidifierBreakingAValidationRule_ShowsTheHumidifierMessage()
        {
            var presenter = new HumidifierPresenter(new TestHumidifierView());

            Assert.False(presenter.SaveHumidifierPrescription(Prescription<HumidifierPrescriptionData>(Guid.Empty, DateTime.UtcNow.AddDays(-1)), false));
            Assert.Equal("Humidifier validation error, please correct the following:", LastMessage);
        }

        [Fact]
        public void EquipmentCancel_TellsAddFromEdit()
        {
            // Passing true yields the Edit text and false yields the Add text, for both
            // presenters. Messages keep the order of these four calls.
            new HumidifierPresenter(new TestHumidifierView()).Cancel(true);
            new HumidifierPresenter(new TestHumidifierView()).Cancel(false);
            new MaskPresenter(new TestMaskView()).Cancel(true);
            new MaskPresenter(new TestMaskView()).Cancel(false);

            Assert.Equal(new[] { "Edit Humidifier Prescription Canceled", "Add Humidifier Prescription Canceled", "Edit Mask Prescription Canceled", "Add Mask Prescription Canceled" },
                Messages.Select(m => m.InfoText));
        }

        [Fact]
        public void MaskList_HoldsActiveItemsAlphabetically()
        {
            var view = new TestMaskView();
            new MaskPresenter(view).PopulateMaskList();

            Assert.True(view.AddingEnabled);
            // Masks, unlike the other two lists, come out alphabetically after the placeholder.
            Assert.Equal(new[] { "Select an Item", "Full face mask", "Nasal mask", "Nasal pillows" }, view.MaskModels.Select(i => i.DataValue));
        }

        [Fact]
        public void MaskSaved_IsReadBackAfterTheStoreIsReopened()
        {
            // The save uses a throwaway presenter and view, and the read below uses new ones, so
            // the value shown has to come back through the stored data.
            Assert.True(new MaskPresenter(new TestMaskView()).SaveMaskPrescription(Prescription<MaskPrescriptionData>(FullFaceMask, new DateTime(2026, 4, 1, 8, 30, 0)), false));
            Assert.Equal("Mask Saved Successfully!", LastMessage);

            var view = new TestMaskView();
            new MaskPresenter(view).GetMaskPrescription(Guid.Empty);

            Assert.Equal("Full face mask", view.Shown.Equipment.Description);
            Assert.Equal(FullFaceMask, view.Shown.Equipment.EquipmentGuid);
            // 08:30 UTC less five hours gives 03:30 local time.
            Assert.Equal(new DateTime(2026, 4, 1, 3, 30, 0), view.Shown.InteractionTime);
        }

        [Fact]
        public void MaskBreakingAValidationRule_IsNotStored()
        {
            var view = new TestMaskView();
            var presenter = new MaskPresenter(view);

            // A date one day ahead fails validation, so the save returns false.
            Assert.False(presenter.SaveMaskPrescription(Prescription<MaskPrescriptionData>(FullFaceMask, DateTime.UtcNow.AddDays(1)), false));
            Assert.Equal("Mask validation error, please correct the following:", LastMessage);

            presenter.GetMaskPrescription(Guid.Empty);
            // Since nothing was stored, reading back gives the unknown-mask placeholder text.
            Assert.Equal("Unknown Mask Type. Please ask patient for mask type.", view.Shown.Equipment.Description);
        }
    }
}
