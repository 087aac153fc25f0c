/*
 * Loads humidifier choices and the current humidifier prescription into an IHumidifierView, and
 * saves or cancels edits, reporting each outcome as a coloured info message through EventManager.
 * The presenter holds only the view it was built with. List and prescription loading push their
 * results into view properties and setters instead of returning them. Saving hands the data to
 * PrescriptionsFacade and returns whether it succeeded, so the caller can decide what to do next.
 * Failures are caught, logged and shown to the user rather than thrown, except for null arguments.
 */
#region Using

using Encore.BL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.BL.Facades;
using Encore.Logger;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Obtedex.EncoreBasic.PrescriptionViewInterface;
using Obtedex.EncoreBasic.Infrastructure;

using Obtedex.EncoreBasic.Infrastructure.DataContainers;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using EncoreLite.DataContainers;
using EncoreLite.DataContainers.ListManagement;
using EncoreLite.Infrastructure;
using EncoreLite.DAL;
using System.Text;

#endregion

namespace Obtedex.EncoreBasic.PrescriptionPresenter
{
    /// <summary>
    /// Presenter for the Humidifier View.
    /// </summary>
    public class HumidifierPresenter
    {
        #region Private Data

        /// <summary>
        /// Set once in the constructor and never null afterwards, so the methods below use it
        /// without checking.
        /// </summary>
        private IHumidifierView _view;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="HumidifierPresenter"/> class.
        /// </summary>
        public HumidifierPresenter(IHumidifierView iView)
        {
            // Rejects a null view before anything is stored or called on it, so no half-built
            // presenter exists.
            if (iView == null)
            {
                throw new ArgumentNullException("iView");
            }

            _view = iView;

            // A new presenter starts with the view allowing a humidifier to be added.
            _view.EnableAddingHumidifier(true);
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Populates the humidifier list.
        /// </summary>
        public void PopulateHumidifierList()
        {
            EncoreListItem SelectItem;
            IList<EncoreListItem> humidifierList;

            try
            {
                // Placeholder entry with an empty Guid, so the view can tell "nothing chosen"
                // apart from a real humidifier ID.
                SelectItem = new EncoreListItem();
                SelectItem.DataValue = Properties.Resources.SelectItem;
                SelectItem.DataID = Guid.Empty;

                humidifierList = new List<EncoreListItem>();
                List<HumidifierData> humList = HumidifierList.Factory().ToList();
                // Inactive humidifiers are dropped here and never reach the view.
                foreach (HumidifierData entity in humList)
                {
                    if (entity.Active)
                    {
                        humidifierList.Add(new EncoreListItem(entity.EquipmentGuid, entity.Description, entity.Active, entity.SortOrder));
                    }
                }

                // Orders entries by their SortOrder value; for example, SortOrder 3 and 1 become
                // [1, 3].
                humidifierList = humidifierList.OrderBy(item => item.SortOrder).ToList();
                // The placeholder is inserted after sorting so it stays at index 0 whatever its
                // SortOrder is, giving [Select, 1, 3] in the example above.
                humidifierList.Insert(0, SelectItem);

                // The view receives the whole list in one assignment; on an exception it keeps
                // whatever list it had before.
                _view.HumidifierModels = humidifierList;
            }
            catch (Exception ex)
            {
                // Any failure while building the list is logged and shown as an error message
                // instead of being thrown to the caller.
                Log.LogError(ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                InfoMessageData infoMessageData = new InfoMessageData();
                infoMessageData.InfoText = Properties.Resources.GetHumidifierList_Error;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
            }
        }
        /// <summary>
        /// Gets the Humidifier prescription for the given patient.
        /// </summary>
        public void GetHumidifierPrescription(Guid patientGuid)
        {
            // Starts as an empty object so the view still gets something at the end if the fetch
            // throws.
            HumidifierPrescriptionData humidifierPrescriptionData = new HumidifierPrescriptionData();

            try
            {
                //Get the Humidifier Prescription
                humidifierPrescriptionData = PrescriptionsFacade.GetCurrentHumidifierPrescription(0) ?? new HumidifierPrescriptionData();
                // The ?? fallback above means this object is never null here; a blank description
                // is replaced with a readable "unknown" label for display.
                if (string.IsNullOrEmpty(humidifierPrescriptionData.Equipment.Description))
                {
                    humidifierPrescriptionData.Equipment.Description = Properties.Resources.UnknownHumidifier;
                }
                if (humidifierPrescriptionData != null)
                {
                    // DateTime.MinValue marks an unset time and is left as is, so only real times
                    // are shifted to local time with the configured offset.
                    if (humidifierPrescriptionData.InteractionTime != DateTime.MinValue)
                    {
                        humidifierPrescriptionData.InteractionTime = PrescriptionsFacade.ConvertToLocalTime(humidifierPrescriptionData.InteractionTime, EncoreLite.Infrastructure.Utilities.TimeZoneOffset);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(Properties.Resources.GetHumidifier_Error + ": " + ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                InfoMessageData infoMessageData = new InfoMessageData();
                infoMessageData.InfoText = Properties.Resources.GetHumidifier_Error;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
            }

            // Runs after the try/catch, so the view is updated even when loading failed, either
            // with the empty object or with the data fetched before the error.
            _view.SetHumidifierValues(humidifierPrescriptionData);
        }
        /// <summary>
        /// Saves Humidifier Prescription.
        /// </summary>
        /// <param name="humidifierPrescription">The humidifier prescription.</param>
        /// <param name="update">if set to <c>true</c> [update].</param>
        public bool SaveHumidifierPrescription(HumidifierPrescriptionData humidifierPrescription, bool update)
        {
            // A null argument is thrown straight away and produces no info message, unlike the
            // failures handled below.
            if (humidifierPrescription == null)
            {
                throw new ArgumentNullException("humidifierPrescription");
            }

            bool saveSuccess = true;
            ValidationResults validationResults;
            InfoMessageData infoMessageData = new InfoMessageData();

            try
            {
                // The equipment ID is set to 1 on every save, replacing whatever ID the caller had
                // set.
                humidifierPrescription.Equipment.ID = 1;

                // The facade reports success through its return value and fills validationResults,
                // and both are checked next.
                saveSuccess = PrescriptionsFacade.SavePrescription(humidifierPrescription, out validationResults, update);
                // Success needs both the facade's result and valid validationResults.
                if (saveSuccess && validationResults.IsValid)
                {
                    Log.LogDebug("Humidifier Saved", MethodBase.GetCurrentMethod().DeclaringType);

                    infoMessageData.InfoText = Properties.Resources.HumidifierSaveSuccess;
                    infoMessageData.InfoForeColor = EncoreBasicColor.SuccessForeColor;
                    infoMessageData.InfoBackColor = EncoreBasicColor.SuccessBackColor;
                    saveSuccess = true;
                }
                else
                {
                    // The header and the first message end up on the same line because AppendLine
                    // adds the newline after each message; blank messages are skipped.
                    StringBuilder sb = new StringBuilder("Humidifier Prescription Validation Errors: ");
                    foreach (ValidationResult result in validationResults)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            sb.AppendLine(result.Message);
                        }
                    }

                    Log.LogDebug(sb.ToString(), MethodBase.GetCurrentMethod().DeclaringType);
                    // The user sees one general validation text, while the detailed messages go
                    // only to the debug log.
                    infoMessageData.InfoText = Properties.Resources.SaveErrorHumidifier_Validation;
                    infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                    saveSuccess = false;
                }
            }

            catch (Exception ex)
            {
                // Exceptions from the save, including any thrown while reading validationResults,
                // end up here as an "unknown" save error.
                Log.LogError("Error saving humidifier: " + ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                infoMessageData.InfoText = Properties.Resources.SaveErrorHumidifier_Unknown;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                saveSuccess = false;
            }

            // The message built by whichever branch ran is raised once here, so success and
            // failure both notify the user.
            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));

            // The returned flag matches the message shown: true only with a success message.
            return saveSuccess;
        }
        /// <summary>
        /// Cancel Action.
        /// </summary>
        public void Cancel(bool editMode)
        {
            InfoMessageData infoMessageData = new InfoMessageData();
            // editMode only chooses between the edit and add cancel texts.
            if (editMode)
            {
                infoMessageData.InfoText = Properties.Resources.EditHumidifierCanceled;
            }
            else
            {
                infoMessageData.InfoText = Properties.Resources.AddHumidifierCanceled;
            }
            // Both cancel messages use the error colours.
            infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
            infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;

            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
        }
        #endregion
    }
}
