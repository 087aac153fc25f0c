/*
 * Loads mask choices and the current mask prescription into an IMaskView, and saves or cancels
 * mask edits, reporting outcomes as coloured info messages through EventManager. The view is fixed
 * at construction and is the only state held. Loading methods write into the view rather than
 * returning data, and the save method returns a success flag that matches the message it raised.
 * Caught exceptions are logged and turned into user messages; only null arguments are thrown.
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
    /// Presenter for the Mask View.
    /// </summary>
    public class MaskPresenter
    {
        #region Private Data

        /// <summary>
        /// Assigned only in the constructor after the null check, so it is never null in the
        /// methods below.
        /// </summary>
        private IMaskView _view;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MaskPresenter"/> class.
        /// </summary>
        public MaskPresenter(IMaskView iView)
        {
            // Throws before storing the view or calling it, so no presenter exists without a view.
            if (iView == null)
            {
                throw new ArgumentNullException("iView");
            }

            _view = iView;

            // The view is put into a state where a new mask can be added as soon as the presenter
            // exists.
            _view.EnableAddingMask(true);
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Populates the mask list.
        /// </summary>
        public void PopulateMaskList()
        {
            EncoreListItem SelectItem;
            IList<EncoreListItem> maskList;
            
            try
            {
                // Empty-Guid placeholder that the view can treat as "no mask selected".
                SelectItem = new EncoreListItem();
                SelectItem.DataValue = Properties.Resources.SelectItem;
                SelectItem.DataID = Guid.Empty;

                maskList = new List<EncoreListItem>();

                List<MaskData> masks = MaskList.Factory().ToList();
                foreach (MaskData entity in masks)
                {
                    // Only active masks are listed.
                    if (entity.Active)
                    {
                        maskList.Add(new EncoreListItem(entity.EquipmentGuid, entity.Description, entity.Active, entity.SortOrder));
                    }
                }

                // Masks are sorted alphabetically by their display text rather than by SortOrder;
                // for example, "Nasal" and "Full Face" become ["Full Face", "Nasal"].
                maskList = maskList.OrderBy(item => item.DataValue).ToList();
                // The placeholder is added after sorting so it always heads the list, giving
                // [Select, "Full Face", "Nasal"].
                maskList.Insert(0, SelectItem);

                _view.MaskModels = maskList;
            }
            catch (Exception ex)
            {
                // List-building failures are logged and shown to the user; the view's mask list is
                // left unchanged.
                Log.LogError(ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                InfoMessageData infoMessageData = new InfoMessageData();
                infoMessageData.InfoText = Properties.Resources.GetMaskList_Error;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
            }
        }
        /// <summary>
        /// Gets a mask prescription for the given patient.
        /// </summary>
        public void GetMaskPrescription(Guid patientGuid)
        {
            // Default value handed to the view if the fetch below throws before replacing it.
            MaskPrescriptionData maskPrescriptionData = new MaskPrescriptionData();
            
            try
            {
                 //Get the Mask Prescription
                maskPrescriptionData = PrescriptionsFacade.GetCurrentMaskPrescription(0) ?? new MaskPrescriptionData();
                // The ?? fallback guarantees an object here; an empty description gets a
                // displayable "unknown" label.
                if(string.IsNullOrEmpty(maskPrescriptionData.Equipment.Description))
                {
                    maskPrescriptionData.Equipment.Description = Properties.Resources.UnkownMask;
                }
                if (maskPrescriptionData != null)
                {
                    // The unset marker DateTime.MinValue is not converted, so only real times are
                    // shifted to local time.
                    if (maskPrescriptionData.InteractionTime != DateTime.MinValue)
                    {
                        maskPrescriptionData.InteractionTime = PrescriptionsFacade.ConvertToLocalTime(maskPrescriptionData.InteractionTime, EncoreLite.Infrastructure.Utilities.TimeZoneOffset);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(Properties.Resources.GetMask_Error + ": " + ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                InfoMessageData infoMessageData = new InfoMessageData();
                infoMessageData.InfoText = Properties.Resources.GetMask_Error;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
            }

            // Called whether or not loading succeeded, so the view is always refreshed with the
            // best data available.
            _view.SetMaskValues(maskPrescriptionData);
        }
        /// <summary>
        /// Saves the mask prescription.
        /// </summary>
        /// <param name="maskPrescription">The mask prescription.</param>
        /// <param name="update">if set to <c>true</c> [update].</param>
        public bool SaveMaskPrescription(MaskPrescriptionData maskPrescription, bool update)
        {
            // A null prescription is thrown immediately, and no info message is raised for it.
            if (maskPrescription == null)
            {
                throw new ArgumentNullException("maskPrescription");
            }

            bool saveSuccess = true;
            ValidationResults validationResults;
            InfoMessageData infoMessageData = new InfoMessageData();

            try
            {
                // The equipment ID is overwritten with 1 on every call before the save.
                maskPrescription.Equipment.ID = 1;
                
                // The facade's return value and the validation results it fills are both needed
                // for success.
                saveSuccess = PrescriptionsFacade.SavePrescription(maskPrescription, out validationResults, update);
                // Success needs both the facade's result and valid validationResults.
                if (saveSuccess && validationResults.IsValid)
                {
                    Log.LogDebug(Properties.Resources.MaskSaveSuccess, MethodBase.GetCurrentMethod().DeclaringType);

                    infoMessageData.InfoText =  Properties.Resources.MaskSaveSuccess;
                    infoMessageData.InfoForeColor = EncoreBasicColor.SuccessForeColor;
                    infoMessageData.InfoBackColor = EncoreBasicColor.SuccessBackColor;
                    saveSuccess = true;
                }
                else
                {
                    // Collects non-empty validation messages for the debug log; the first one
                    // shares the header's line.
                    StringBuilder sb = new StringBuilder("Mask Prescription Validation Errors: ");
                    foreach (ValidationResult result in validationResults)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            sb.AppendLine(result.Message);
                        }
                    }

                    Log.LogDebug(sb.ToString(), MethodBase.GetCurrentMethod().DeclaringType);
                    // The user gets one general validation message, while the details stay in the
                    // log.
                    infoMessageData.InfoText =  Properties.Resources.SaveErrorMask_Validation;
                    infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                    saveSuccess = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the save path, including one thrown while reading the results,
                // is reported as an unknown save error.
                Log.LogError(Properties.Resources.SaveErrorMask_Unknown + ": " + ex.Message, MethodBase.GetCurrentMethod().DeclaringType);
                infoMessageData.InfoText = Properties.Resources.SaveErrorMask_Unknown;
                infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                saveSuccess = false;
            }
            // Raised once after the try/catch, with whichever message the branch that ran
            // prepared.
            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));

            // true only when the success message was raised.
            return saveSuccess;
        }
        /// <summary>
        /// Cancel Action.
        /// </summary>
        public void Cancel(bool editMode)
        {
            InfoMessageData infoMessageData = new InfoMessageData();
            // Picks the edit or add wording; both variants below use error colours.
            if (editMode)
            {
                infoMessageData.InfoText = Properties.Resources.EditMaskCanceled;
            }
            else
            {
                infoMessageData.InfoText = Properties.Resources.AddMaskCanceled;
            }
            infoMessageData.InfoBackColor = EncoreBasicColor.ErrorBackColor;
            infoMessageData.InfoForeColor = EncoreBasicColor.ErrorForeColor;

            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessageData));
        }
        #endregion
    }
}
