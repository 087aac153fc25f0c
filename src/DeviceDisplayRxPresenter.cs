namespace Obtedex.EncoreBasic.PrescriptionPresenter
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obtedex.EncoreBasic.Infrastructure.DataContainers;
    using Obtedex.EncoreBasic.Infrastructure.Utilities;
    using Obtedex.EncoreBasic.PrescriptionViewInterface;

    using Encore.MediaController.Common;

    using Encore.BL;
    using Encore.BL.Facades;
    using Encore.DataContainers.Prescription;
    using EncoreLite.Infrastructure;
    using Encore.Logger;

    using System.Reflection;

    using PrescriptionProperties = Obtedex.EncoreBasic.PrescriptionPresenter.Properties;

    #endregion

    /// <summary>
    /// Presenter to display patient device definition
    /// </summary>
    public class DeviceDisplayRxPresenter
    {
        /// <summary>
        /// View for displaying of device RX (non editable)
        /// </summary>
        private readonly IDisplayDeviceRxView view;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDisplayRxPresenter"/> class.
        /// </summary>
        /// <param name="view">View for displaying device patients RX</param>
        public DeviceDisplayRxPresenter(IDisplayDeviceRxView view)
        {
            // The view is not checked for null, so a null view only fails when a method first uses
            // it.
            this.view = view;
        }

        /// <summary>
        /// Event handler for showing and hiding the tabs depending on whether 
        /// or not the patient is in autoIQ trial or not
        /// </summary>
        public void DisplayTrialStatuses()
        {
            var stuckInAutoIQ = PatientFacade.Factory().IsPatientStuckInAutoIQTrial(0);

            EventManager.RaiseDisplayStuckInAutoIQ(this, stuckInAutoIQ);
        }


        /// <summary>
        /// Checks if patient is allowed to edit rx (LOA)
        /// </summary>
        public void CheckAllowedToEdit()
        {
            view.AllowAddEdit(true);
        }

        /// <summary>
        /// Determines if there is a need to display the send prescription button   
        /// </summary>
        public void ShouldAllowToSendToMedia()
        {
            // The send button is hidden unless the prescription passes the validity check and the
            // device supports USB or OTG transport.
            var showSendButton = false;
            var prescriptionDAL = Encore.BL.Facades.PrescriptionsFacade.GetCurrentDevicePrescription(0);

            // With no device on the current prescription, sending is disabled and no message is
            // shown.
            if (string.IsNullOrEmpty(prescriptionDAL.Device))
            {
                view.AllowSend(false);
                return;
            }
            else 
            {
                var transportMedia = PrescriptionsFacade.GetValidTransportMedia(prescriptionDAL.Device);
                bool hasValues;
                bool hasNoBlankValues;

                // Both out flags are set here and feed the validity decision and the choice of
                // error message below.
                PrescriptionsFacade.CheckPrescriptionValidity(prescriptionDAL, out hasValues, out hasNoBlankValues);
                var validPrescription = hasValues && hasNoBlankValues;

                // check valid transport medium
                if (validPrescription)
                {
                    // Any other transport media listed for the device leave the button hidden.
                    if (transportMedia.Contains(MCTransportTypes.USBTransportType) || transportMedia.Contains(MCTransportTypes.OTGTransportType))
                    {
                        showSendButton = true;
                    }
                }

                if (!validPrescription && !string.IsNullOrEmpty(prescriptionDAL.Device))
                {
                    var infoMessage = new InfoMessageData();
                    if (!hasValues)
                    {
                        infoMessage = PresenterUtilities.CreateErrorMessage(PrescriptionProperties.Resources.StoredPrescriptionInvalid);
                    }
                    else if (!hasNoBlankValues)
                    {
                        infoMessage = PresenterUtilities.CreateErrorMessage(PrescriptionProperties.Resources.DevicePrescriptionCorruptedMessage);
                    }

                    EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(infoMessage));
                }
            }

            // This is reached only when a device is present. The no-device case returned earlier.
            view.AllowSend(showSendButton);
        }

        /// <summary>
        /// Get current patients RX from database 
        /// </summary>
        public void GetCurrentRx()
        {
            try
            {
                IDictionary<string, string> translation = PrescriptionsFacade.GetTranslations();
                DeviceRxData prescriptionDAL = PrescriptionsFacade.GetCurrentDevicePrescription(0) ?? new DeviceRxData();
                prescriptionDAL.InteractionTime = PrescriptionsFacade.ConvertToLocalTime(prescriptionDAL.InteractionTime, Utilities.TimeZoneOffset);
                IList<DeviceUIPrescriptionDefinition> list = new List<DeviceUIPrescriptionDefinition>();

                if (prescriptionDAL != null)
                {
                    int count = 0;
                    // count is the position of each settings set and is passed so the facade fills
                    // the definition from that set. Each set must hold "Mode" and "ModeAttribute"
                    // keys, or the lookup throws and the catch below handles it.
                    foreach (IDictionary<string, DeviceRxSetting> rxDevice in prescriptionDAL.DeviceRxSettings)
                    {
                        string mode = rxDevice["Mode"].CurrentValue.ToString();
                        string modeAttribute = rxDevice["ModeAttribute"].CurrentValue.ToString();
                        // Values are trimmed before the definition lookup, so padded values from
                        // storage still match.
                        var deviceDef = PrescriptionsFacade.GetDeviceUIRXDefinition(mode.Trim(), prescriptionDAL.Device.Trim(), modeAttribute.Trim(), prescriptionDAL.CircuitType.Trim());
                        var deviceDefWithData = PrescriptionsFacade.UpdateDeviceDefWithData(prescriptionDAL, deviceDef, count, false);
                        list.Add(deviceDefWithData);
                        count++;
                    }
                }

                view.DisplayRx(translation, prescriptionDAL, list);
            }
            catch (Exception e)
            {
                Log.LogDebug(e.Message, e, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                // On any failure the view is cleared with nulls before the error message is
                // raised.
                view.DisplayRx(null, null, null);
                var info = new InfoMessageData
                    {
                    InfoBackColor = EncoreBasicColor.ErrorBackColor,
                    InfoForeColor = EncoreBasicColor.ErrorForeColor,
                    InfoText = PrescriptionProperties.Resources.ErrorGettingDeviceRx
                    };
                EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(info));
            }
        }

        /// <summary>
        /// To catch the event from the view when one shows that 
        /// the device has been saved successfully
        /// </summary>
        public void DeviceSaved()
        {
            // The success message is raised before the refresh. If the refresh fails, its error
            // message follows this one.
            var info = PresenterUtilities.CreateSuccessMessage(PrescriptionProperties.Resources.DeviceSaveSuccess);

            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(info));
            this.GetCurrentRx();
        }

        /// <summary>
        /// The add edit canceled.
        /// </summary>
        /// <param name="edit">true, if the user canceled editing. False if just canceled adding.</param>
        public void AddEditCanceled(bool edit)
        {
            InfoMessageData info;
            if (edit == true)
            {
                info = PresenterUtilities.CreateErrorMessage(PrescriptionProperties.Resources.EditDeviceCanceled);
            }
            else
            {
                info = PresenterUtilities.CreateErrorMessage(PrescriptionProperties.Resources.AddDeviceCanceled);
            }

            EventManager.RaiseDisplayInfoMessage(this, new InfoMessageEventArgs(info));
            
        }

        /// <summary>
        /// Gets the information for rx delivery.
        /// </summary>
        /// <param name="transportTypeForDevice">The transport type for device.</param>
        /// <param name="deviceDBID">The device database ID.</param>
        public void GetInformationForRxDelivery(out IList<MCTransportTypes> transportTypeForDevice, out int deviceDBID)
        {
            // deviceDBID is always returned as 0.
            deviceDBID = 0;

            // The transport media are those of the device currently held by the view.
            transportTypeForDevice = PrescriptionsFacade.GetValidTransportMedia(this.view.DeviceRx.Device);
        }

    }
}
