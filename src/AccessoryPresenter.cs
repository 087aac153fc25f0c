/*
 * Builds the data the accessory view shows and reports each outcome through the shared
 * display-message event. The constructor stores the view and turns on adding. The list method
 * fills the picker with active catalogue items in sort order, behind a select prompt. The
 * prescription method turns current accessory prescriptions into a four-column table ordered by
 * issue time. The save method hands one prescription to the facade and turns the result into a
 * success or error message. Failures are logged and shown as error messages rather than thrown;
 * only a null argument throws, before any work is done.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Obtedex.EncoreBasic.Infrastructure.DataContainers;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionViewInterface;
using Encore.BL.Facades;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.Logger;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using EncoreLite.DataContainers;
using EncoreLite.DataContainers.ListManagement;
using EncoreLite.DAL;
using EncoreLite.Infrastructure;
using PrescriptionProperties = Obtedex.EncoreBasic.PrescriptionPresenter.Properties;

#endregion

namespace Obtedex.EncoreBasic.PrescriptionPresenter
{
    /// <summary>
    /// Presenter for AccessoryView
    /// </summary>
    public class AccessoryPresenter
    {
        #region Private Fields

        /// <summary>
        /// The view.
        /// </summary>
        private IAccessoryView _view;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessoryPresenter"/> class.
        /// </summary>
        /// <param name="view">The view.</param>
        public AccessoryPresenter(IAccessoryView view)
        {
            // Validate
            if (view == null)
            {
                // A null view throws at once, so every later method can use _view without checking
                // it.
                throw new ArgumentNullException("view");
            }

            _view = view;

            // Adding is enabled as soon as the presenter exists, and nothing in this class turns
            // it off again.
            _view.EnableAddingAnAccessory(true);
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Populates the accessory list.
        /// </summary>
        public void PopulateAccessoryList()
        {
            // If fetching or building fails, the view's list is left as it was and an error
            // message is raised instead.
            try
            {
                EncoreListItem selectItem;

                // The prompt entry carries Guid.Empty as its ID, while every real entry carries
                // its equipment GUID.
                selectItem = new EncoreListItem();
                selectItem.DataValue = PrescriptionProperties.Resources.SelectItem;
                selectItem.DataID = Guid.Empty;

                var list = new List<EncoreListItem>();
                foreach (var accessory in AccessoryList.Factory().ToList())
                {
                    // Inactive catalogue items are skipped, so they never reach the picker.
                    if (accessory.Active)
                    {
                        list.Add(new EncoreListItem(accessory.EquipmentGuid, accessory.Description, accessory.Active, accessory.SortOrder));
                    }
                }

                // OrderBy is stable, so items with equal SortOrder keep catalogue order; for
                // example, sort orders 3, 1, 3 become 1, 3, 3, with the two 3s in their original
                // order.
                list = list.OrderBy(item => item.SortOrder).ToList();

                // The prompt is inserted after sorting so it always stays first, whatever its own
                // SortOrder.
                list.Insert(0, selectItem);
                _view.AccessoryItems = list;
            }
            catch (Exception e)
            {
                Log.LogError(e.Message, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                var info = new InfoMessageData();
                info.InfoText = PrescriptionProperties.Resources.GetAccessoryList_Error;
                info.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                info.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(info));
            }
        }

        /// <summary>
        /// Gets the accessory prescription.
        /// </summary>
        /// <param name="patientGuid">The patient unique identifier.</param>
        public void GetAccessoryPrescription(Guid patientGuid)
        {
            // The table is created before the try block but is handed to the view only if every
            // step succeeds.
            DataTable dt = new DataTable();
            try
            {
                IList<AccessoryPrescriptionData> accessoryPrescriptions = PrescriptionsFacade.GetCurrentAccessoryPrescriptions(0);

                foreach (var accessory in accessoryPrescriptions)
                {
                    // Blank descriptions are replaced in the fetched objects themselves, so the
                    // placeholder text is what ends up in the table rows.
                    if (string.IsNullOrEmpty(accessory.Equipment.Description))
                    { 
                        accessory.Equipment.Description = PrescriptionProperties.Resources.UnknownAccessory;
                    }
                }

                // Rows are ordered oldest first by the stored interaction time, before that time
                // is converted to local time below.
                accessoryPrescriptions = accessoryPrescriptions.OrderBy(item => item.InteractionTime).ToList();

                // The column names come from resources and are reused as the row keys below, so
                // changing one resource renames both the header and the key.
                dt.Columns.Add(new DataColumn(PrescriptionProperties.Resources.AccessoryId, typeof(System.Int32)));
                dt.Columns.Add(new DataColumn(PrescriptionProperties.Resources.AccessoryItemDescription, typeof(System.String)));
                dt.Columns.Add(new DataColumn(PrescriptionProperties.Resources.AccessorySerialNumber, typeof(System.String)));
                dt.Columns.Add(new DataColumn(PrescriptionProperties.Resources.AccessoryIssuedOn, typeof(DateTime)));

                foreach (AccessoryPrescriptionData accessory in accessoryPrescriptions)
                {
                    DataRow dr = dt.NewRow();
                    dr[PrescriptionProperties.Resources.AccessoryId] = accessory.ID;
                    dr[PrescriptionProperties.Resources.AccessoryItemDescription] = accessory.Equipment.Description;
                    dr[PrescriptionProperties.Resources.AccessorySerialNumber] = accessory.Equipment.SerialNumber;
                    // The issued-on value is the stored interaction time shifted by the
                    // application's time-zone offset, so the table shows local times.
                    dr[PrescriptionProperties.Resources.AccessoryIssuedOn] = PrescriptionsFacade.ConvertToLocalTime(accessory.InteractionTime, Utilities.TimeZoneOffset);
                    dt.Rows.Add(dr);
                }

                // The view receives a DataView over the table, which it can sort or filter without
                // changing the underlying rows.
                _view.AccessoryDataView = new DataView(dt);
            }
            catch (Exception e)
            {
                Log.LogError(PrescriptionProperties.Resources.GetAccessory_Error + ": " + e.Message, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                var info = new InfoMessageData();
                info.InfoText = PrescriptionProperties.Resources.GetAccessory_Error;
                info.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                info.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(info));
            }
        }

        /// <summary>
        /// Saves the accessory prescription.
        /// </summary>
        /// <param name="accessoryPrescription">The accessory prescription.</param>
        /// <returns>True if prescription was saved.</returns>
        public bool SaveAccessoryPrescription(AccessoryPrescriptionData accessoryPrescription)
        {
            // Validate
            if (accessoryPrescription == null)
            {
                throw new ArgumentNullException("accessoryPrescription");
            }

            var infoData = new InfoMessageData();
            bool saved;
            try
            {
                accessoryPrescription.Equipment.ID = 1;
                ValidationResults results;
                // Success needs both the flag returned here and valid results.
                saved = PrescriptionsFacade.SavePrescription(accessoryPrescription, out results);
                if (saved && results.IsValid)
                {
                    Log.LogDebug(PrescriptionProperties.Resources.AccessorySaveSuccess, MethodBase.GetCurrentMethod().DeclaringType);
                    infoData.InfoText = PrescriptionProperties.Resources.AccessorySaveSuccess;
                    infoData.InfoForeColor = EncoreBasicColor.SuccessForeColor;
                    infoData.InfoBackColor = EncoreBasicColor.SuccessBackColor;
                    saved = true;
                }
                else
                {
                    // The first message follows the prefix on the same line, and AppendLine ends
                    // each message with a line break.
                    var errors = new StringBuilder("Accessory Prescription Validation Errors: ");

                    // Results with no message are skipped.
                    foreach (ValidationResult item in results)
                    {
                        if (!string.IsNullOrEmpty(item.Message))
                        {
                            errors.AppendLine(item.Message);
                        }
                    }

                    // The collected messages go only to the debug log; the user sees one general
                    // validation text.
                    Log.LogDebug(errors.ToString(), System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                    infoData.InfoText = PrescriptionProperties.Resources.SaveErrorAccessory_Validation;
                    infoData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    infoData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                    saved = false;
                }
            }
            catch (Exception e)
            {
                // Any exception raises its own unknown-error message and returns false at once, so
                // the message raised below is reached only on the success and validation paths.
                Log.LogError(PrescriptionProperties.Resources.SaveErrorAccessory_Unknown + ": " + e.Message, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                infoData.InfoText = PrescriptionProperties.Resources.SaveErrorAccessory_Unknown;
                infoData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoData.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoData));

                return false;
            }

            // One message is raised per call on the non-exception paths, green for success and red
            // for validation failure.
            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoData));

            return saved;
        }

        /// <summary>
        /// Cancels the add.
        /// </summary>
        public void CancelAdd()
        {
            // Cancelling uses the error colours, the same as the failure messages elsewhere in
            // this class.
            var infoData = new InfoMessageData();
            infoData.InfoText = PrescriptionProperties.Resources.AddAccessoryPrescriptionCanceled;
            infoData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
            infoData.InfoForeColor = EncoreBasicColor.ErrorForeColor;

            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoData));

        }
        #endregion Public methods
    }
}
