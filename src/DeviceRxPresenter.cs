using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel.Compiler;
using System.Drawing;

using Encore.BL.Facades;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.Exception;
using Encore.Logger;
using Encore.Utilities;

using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter.Properties;
using Obtedex.EncoreBasic.PrescriptionViewInterface;

using EncoreLite.DAL;
using EncoreLite.DataContainers.ListManagement;

using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Obtedex.EncoreBasic.PrescriptionPresenter
{
    /// <summary>
    /// This is a presenter and is responsible for presenting device information.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Classes coupled are widely used")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Classes inheritance are widely used")]
    public class DeviceRxPresenter : IDeviceRxPresentationRuleHandler
    {
        #region Fields

        /// <summary>
        /// private device Rx view
        /// </summary>
        private IDeviceRxView _view;

        private bool _inDualModeSupport;
        private RuleSet _primarySettingsPresentationRuleSet;
        private RuleSet _secondarySettingsPresentationRuleSet;
        private string _lastDeviceCode;
        private DateTime _invalidDateTime;
        private DeviceRxData _lastAutoIQRx;

        #endregion

        #region Constants

        private const string SETTINGS_ATTRIBUTE_MODE = "Mode";
        private const string SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE = "ModeAttribute";
        private const string SELECT_AN_ITEM = "SelectAnItem";
        private const string SLEEP = "Sleep";
        private const string VENT = "Vent";
        private const string MODEL_NUMBER = "ModelNumber";

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="iView"></param>
        public DeviceRxPresenter(IDeviceRxView iView)
        {
            if (iView == null)
                throw new ArgumentNullException("iView");

            _view = iView;

            ////get the initial stuff going
            _inDualModeSupport = false;

            _lastDeviceCode = string.Empty;

            _invalidDateTime = DateTime.MinValue;

            // Translations are loaded before anything else, since device lists use them for
            // display names.
            iView.Translations = PrescriptionsFacade.GetTranslations();

            SetSerialNumberDisplay();
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Validates the Issued On Date.
        /// </summary>
        /// <returns></returns>
        public bool ValidateIssuedOnDate()
        {
            bool isValid = true;

            if (_view.IssuedOnDateReverted)
            {
                //reserved a date, we need to make it yellow
                _view.InfoText = string.Format(Resources.DateRevertedByControl, _view.RevertedIssuedOnText);

                //set the info pane text attributes with the error colors
                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                //record this time, so we can tell if the save action was the first after the error, or if they just mashed 
                //on the save button.  That way we can rest the flag after they just mash.
                _invalidDateTime = DateTime.Now;

                //reset the flag
                _view.RevertedIssuedOnText = String.Empty;

                isValid = false;
            }
            else
            {
                // A date outside the supported range is checked before the future-date check, so
                // it gets the range message.
                if (_view.IssuedOnDate.CompareTo(ViewUtilities.MIN_ENCORE_DATE) < 0 ||
                    _view.IssuedOnDate.CompareTo(ViewUtilities.MAX_ENCORE_DATE) > 0)
                {
                    //Date is outside valid range
                    _view.SetIssuedOnBackColor(EncoreBasicColor.UIValidationError);
                    _view.SetFocusToIssedOn();

                    _view.InfoText = Resources.DateOutOfRange;

                    //set the info pane text attributes with the error colors
                    _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                    isValid = false;
                }
                else if (_view.IssuedOnDate.CompareTo(DateTime.Now) > 0)
                {
                    ////set the control to red
                    _view.SetIssuedOnBackColor(EncoreBasicColor.UIValidationError);

                    //set message
                    _view.InfoText = Resources.DateInFuture;

                    ////set the info pane text attributes with the error colors
                    _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;

                    ////set focus to the issuedOn control
                    _view.SetFocusToIssedOn();

                    isValid = false;
                }
                else
                {
                    //set the control to green
                    _view.SetIssuedOnBackColor(EncoreBasicColor.Solstice);

                    //clear message
                    _view.InfoText = string.Empty;

                    ////set the info pane text attributes with the appropriate colors
                    _view.InfoForeColor = EncoreBasicColor.Solstice;
                    _view.InfoBackColor = EncoreBasicColor.TransparentColor;

                    isValid = true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Gets all the device modes base on device type
        /// </summary>
        public void GetPrimaryUnitModesList()
        {
            var items = (List<KeyValuePair<string, string>>)PrescriptionsFacade.GetTherapyModes(_view.DeviceType);

            ////manually remove the ASVwithAutoEPAP mode from the UI for 3.2
            RemoveNonViewableModes(items);

            // Modes are sorted by display text. The placeholder is inserted afterwards so it
            // always stays at the top.
            items.Sort((firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value));

            items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

            _view.SetPrimaryModeList(items);
        }

        /// <summary>
        /// Determine if the device is dual mode and show the appropriate device rx UI presentation.
        /// </summary>
        /// <param name="inDualModeSupport"></param>
        public void ProcessDualModeSupportChanged(bool inDualModeSupport)
        {
            _inDualModeSupport = inDualModeSupport;

            if (_inDualModeSupport)
            {
                _view.ShowDualModeRxEntry();
            }
            else
            {
                _view.ShowSingleModeRxEntry();                
            }

            GetPrimaryUnitModesList();
        }

        /// <summary>
        /// Takes the selected mode and stores it in the view.  Then It filters the device to supported devices
        /// in that mode.
        /// </summary>
        public void ProcessPrimaryModeChanged()
        {
            string mode = _view.SelectedPrimaryMode;

            // Saving stays off until a comfort type loads a definition that allows it.
            _view.AllowSave(false);

            // An empty selection or the placeholder clears everything that depends on the mode.
            if (string.IsNullOrEmpty(mode) || string.Compare(mode, SELECT_AN_ITEM, true) == 0)
            {
                _view.ClearModeRelatedItems(true);
                return;
            }

            IList<KeyValuePair<string, string>> items = PrescriptionsFacade.GetSupportedDevice(mode, _view.DeviceType, _inDualModeSupport, true);

            ////insert the select an item
            items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

            ////set the list
            _view.SetDeviceList(items);
        }

        /// <summary>
        /// Process the selected secondary mode, The attributes are not dependent on the device type so there
        /// is no point in loading them at this point on in the setting chagned step.
        /// </summary>
        public void ProcessSecondaryModeChanged()
        {
            string mode = _view.SelectedSecondaryMode;

            if (string.IsNullOrEmpty(mode) || string.Compare(mode, SELECT_AN_ITEM, true) == 0)
            {
                _view.ClearModeRelatedItems(false);
                return;
            }

            // Secondary comfort types depend only on mode and device, with no circuit type.
            IList<KeyValuePair<string, string>> items = PrescriptionsFacade.GetSupportedModeAttributes(_view.SelectedSecondaryMode, _view.SelectedDevice);
            items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));
            _view.SetSecondaryComfortTypeList(items);
        }

        /// <summary>
        /// Take the selected device.  This method will then GetSupportedComfortType with the
        /// device, mode, and machine variants.
        /// </summary>
        public void ProcessDeviceSelected()
        {
            // The serial number belongs to a device. Choosing a different device clears it, while
            // choosing the same device again keeps it.
            if (string.Compare(_view.SelectedDevice, SELECT_AN_ITEM, true) != 0)
            {
                ////clear out the serial number, device is tied to it
                if (string.Compare(_lastDeviceCode, _view.SelectedDevice, true) != 0)
                {
                    _view.SerialNumber = String.Empty;
                }

                _lastDeviceCode = _view.SelectedDevice;
            }

            ////we need to clear out the settings first.  IF we don't the table info will still be in memory and the table
            ////will not be cleared. this only affects the device table, because all the other tables are recreated when 
            ////the comfort type is selected
            _view.ClearDeviceSettings(true);
            _view.ClearDeviceSettings(false);

            if (string.Compare(_view.DeviceType, SLEEP, true) == 0)
            {
                ProcessSleepDeviceSelected();
            }
            else
            {
                ProcessVentDeviceSelected();
            }
        }

        /// <summary>
        /// Determines the view needs to show the serial number field and hides if not needed.
        /// </summary>
        public void SetSerialNumberDisplay()
        {
            //if this is AutoIQ device in AutoCPAP then need to show the Serial Number field, else hide the field
            if (IsAutoIQ())
            {
                SetSerialNumber(true);

                _view.InfoText = Resources.SerialNumberRequiredForThisDeviceAndMode;
                _view.InfoBackColor = Color.Transparent;
                _view.InfoForeColor = Color.Black;

                if (!string.IsNullOrEmpty(_view.SerialNumber))
                    ProcessSerialNumberEntered(true);
            }
            else
            {
                // Leaving AutoIQ drops the captured prescription, so it cannot be merged into
                // another device.
                _lastAutoIQRx = null;

                SetSerialNumber(false);

                _view.InfoText = string.Empty;
                _view.InfoBackColor = Color.Transparent;
                _view.InfoForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Take the selected mode attribute and determines the setting defintion
        /// </summary>
        public void ProcessPrimaryModeAttributeChanged()
        {
            //if this is AutoIQ device in AutoCPAP then need to show the Serial Number field, else hide the field
            if (IsAutoIQ())
            {
                SetSerialNumber(true);

                _view.InfoText = Resources.SerialNumberRequiredForThisDeviceAndMode;
                _view.InfoBackColor = Color.Transparent;
                _view.InfoForeColor = Color.Black;

                if (!string.IsNullOrEmpty(_view.SerialNumber))
                    ProcessSerialNumberEntered(true);
            }
            else
            {
                _lastAutoIQRx = null;

                SetSerialNumber(false);
                _view.ClearDeviceSettings(true);

                _view.InfoText = string.Empty;
                _view.InfoBackColor = Color.Transparent;
                _view.InfoForeColor = Color.Black;

                //pass nothing in the comfort type so we get ALL the device settings in the device category
                if (!string.IsNullOrEmpty(_view.SelectedPrimaryComfortType) &&
                    string.Compare(_view.SelectedPrimaryComfortType, SELECT_AN_ITEM, true) != 0)
                {
                    DisplayInitialDeviceDefinition();

                    //dream station there is an auto set device and all modes are hardware tied to serial number
                    //if serial number already in screen, need to process so rules are run properly.
                    if (_view.SerialNumberRequired || 
                        (IsDreamStationPro() && !string.IsNullOrEmpty(_view.SerialNumber)))
                    {
                        ProcessSerialNumberEntered(true);
                    }
                }
            }
        }

        public void ProcessSecondaryModeAttributeChanged()
        {
            _view.ClearDeviceSettings(false);
            
            if (!string.IsNullOrEmpty(_view.SelectedSecondaryComfortType) &&
                   string.Compare(_view.SelectedSecondaryComfortType, SELECT_AN_ITEM, true) != 0)
            {
                try
                {
                    DeviceUIPrescriptionDefinition settings = PrescriptionsFacade.GetInitialDeviceUIRxDefinition (_view.SelectedSecondaryMode,
                                                                                                                  _view.SelectedDevice,
                                                                                                                  _view.SelectedSecondaryComfortType,
                                                                                                                  _view.SelectedCircuitType,
                                                                                                                  0);
                    // Secondary rules replace the previous ones. Primary rules are left as they
                    // are.
                    _secondarySettingsPresentationRuleSet = settings.DevicePresentetionRules;                                            

                    ////Disable setting changes
                    _view.HandleSettingChanges(false);

                    ////Display settings
                    _view.DisplayDeviceDefinition(settings, false);

                    ////Enable setting changes
                    _view.HandleSettingChanges(true);

                    ////need to check if the secondary mode is valid
                    if (_view.InDualMode)
                    {
                        if (!string.IsNullOrEmpty(_view.SelectedSecondaryComfortType) &&
                       string.Compare(_view.SelectedSecondaryComfortType, SELECT_AN_ITEM, true) != 0)
                        {
                            _view.AllowSave(true);
                        }
                        else
                        {
                            _view.AllowSave(false);
                        }
                    }
                    else
                    {
                        _view.AllowSave(true);
                    }
                    
                }
                catch (System.Exception exc)
                {
                    var message = "Error getting initial device definition.  Device: {0}, Secondary Mode: {1}, Secondary Mode Attribute: {2}, CircuitType {3}";
                    message = string.Format(message, _view.SelectedDevice, _view.SelectedSecondaryMode, _view.SelectedSecondaryComfortType, _view.SelectedCircuitType);
                    Log.LogError(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                    _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                    _view.InfoText = Properties.Resources.ErrorGettingDeviceInformation;
                }
            }
        }

        /// <summary>
        /// Uses to the setting chagne to the ruleset and executes rules based on the property name.
        /// </summary>
        /// <param name="FullSettingPropName"></param>
        public void ProcessSettingChanged(string FullSettingPropName)
        {
            RuleSet settingPresentationRules;

            if (_view.PrimarySettingChagned)
            {
                settingPresentationRules = _primarySettingsPresentationRuleSet;
            }
            else
            {
                settingPresentationRules = _secondarySettingsPresentationRuleSet;
            }

            // A serial number change always uses the primary rules, whichever side the view marks
            // as changed.
            if (FullSettingPropName == "SerialNumber.CurrentValue")
            {
                //serial number is the first item on the screen - always on the primary rule set
                settingPresentationRules = _primarySettingsPresentationRuleSet;
            }

            // When no secondary rules are loaded yet, the primary rules are used, so a single-mode
            // screen still reacts.
            if (settingPresentationRules == null && _secondarySettingsPresentationRuleSet == null &&
                _primarySettingsPresentationRuleSet != null)
            {
                settingPresentationRules = _primarySettingsPresentationRuleSet;
            }

            if (settingPresentationRules == null)            
                return;

            ////there is a chance that another setting that changed earlier caused other setting to change.  This
            ////check will run those rules.  The top part of the if will run the rule based on the setting chagned.
            var changedPresenetationRules = settingPresentationRules.Rules.Where(r => string.Compare(r.Description, FullSettingPropName.Trim(), true) == 0);
                        
            //// create a new rule set holding this rule
            RuleSet runRule = new RuleSet();
            foreach (Rule r in changedPresenetationRules)
            {
                runRule.Rules.Add(r);
            }


            // Rules are validated against this presenter type and run with it as the target. The
            // public Get/Set/Round/Mod methods are what rule conditions and actions can call.
            RuleValidation validation = new RuleValidation(typeof(DeviceRxPresenter), null);
            RuleExecution execution = new RuleExecution(validation, this);

            try
            {
                runRule.Execute(execution);

                // For AutoIQ in AutoCPAP, the prescription as it now stands is captured after
                // every rule run. A later serial number entry can then restore it.
                if (IsAutoIQ())
                {
                    _lastAutoIQRx = GetDeviceDataToSave();
                }
            }
            catch (StackOverflowException exc)
            {
                var message = "In infinite loop for setting change: {0}, Device: {1}, Mode: {2}, ModeAttriubte: {3}";

                string mode = string.Empty;
                string comfortType = string.Empty;

                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;                    
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;                    
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                message = string.Format(message, FullSettingPropName, _view.SelectedDevice, mode, comfortType);
                Log.LogDebug(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.DeviceSettingChangedProcessingError;
            }
            catch (RuleSetValidationException exc)
            {
                var message = "Rule Validation Error processing setting change: {0}, Device: {1}, Mode: {2}, ModeAttriubte: {3}";

                string mode = string.Empty;
                string comfortType = string.Empty;
                
                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                message = string.Format(message, FullSettingPropName, _view.SelectedDevice, mode, comfortType);
                Log.LogError(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                foreach (ValidationError err in validation.Errors)
                {
                    string errorMessage = "Error Number: {0}, Error Text: {1}, Failed Property: {2}";
                    errorMessage = string.Format(errorMessage,  err.ErrorNumber.ToString(),err.ErrorText,err.PropertyName);
                    Log.LogError(errorMessage, MethodInfo.GetCurrentMethod().DeclaringType);
                }

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.DeviceSettingChangedProcessingError;
            }
            catch (System.Exception exc)
            {
                var message = "Error processing setting change: {0}, Device: {1}, Mode: {2}, ModeAttriubte: {3}";

                string mode = string.Empty;
                string comfortType = string.Empty;

                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;                    
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                message = string.Format(message, FullSettingPropName, _view.SelectedDevice, mode, comfortType);
                Log.LogError(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.DeviceSettingChangedProcessingError;
            }
        }

        public void ProcessCircuitTypeChanged()
        {
            string circuitType = _view.SelectedCircuitType;

            // Clearing the circuit type also clears the comfort type and, in dual mode, the
            // secondary items.
            if (string.IsNullOrEmpty(circuitType) || string.Compare(circuitType, SELECT_AN_ITEM, true) == 0)
            {
                 _view.ClearComfortType(true);

                 if (_inDualModeSupport)
                 {
                     _view.ClearSecondaryRxItems();
                 }
            }
            else
            {
                IList<KeyValuePair<string, string>> items = PrescriptionsFacade.GetSupportedModeAttributes(_view.SelectedPrimaryMode, _view.SelectedDevice, _view.SelectedCircuitType);
                
                ////insert the select an item
                items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));
                
                _view.SetPrimaryComfortTypeList(items);

                if (_inDualModeSupport)
                {
                    IList<KeyValuePair<string, string>> secondaryItems = PrescriptionsFacade.GetTherapyModesForDevice(_view.SelectedDevice, _view.SelectedCircuitType);

                    ////Insert 'Select an item'
                    secondaryItems.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

                    _view.SetSecondaryModeList(secondaryItems);
                }
            }
        }

        /// <summary>
        /// Saves the prescription
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            ////Timespan to track when the first save is clicked after invalid issued on date
            TimeSpan ts;
    
            ////if the date was reserved, check the  flag to see if the save button was entered within 2 seconds.  If so, just return false so the message is displayed
            ////again.  If not, just continue as normal. 
            if (_view.IssuedOnDateReverted)
            {
                ts = DateTime.Now.Subtract(_invalidDateTime);

                if (ts.TotalSeconds < 2)
                {
                    return false;
                }
            }

            bool saved = false;

            try
            {
                DeviceRxData Rx = GetDeviceDataToSave();

                ////if there is a serial number on the view, it has the be valid
                if (!String.IsNullOrEmpty(Rx.Equipment.SerialNumber) || _view.SerialNumberRequired)
                {
                    string serialNumType = _view.GetCurrentSettings(true).SerialNumberType;

                    bool validSerialNumber = PrescriptionsFacade.IsValidSerialNumber(Rx.Equipment.SerialNumber, serialNumType);

                    ////if serial number is not formatted properly, still save
                    if (!validSerialNumber && !_view.SerialNumberRequired)
                    {
                        if (!_view.SaveWithInvalidSerialNumber())
                        {
                            return saved;
                        }
                    }
                    ////if serial number is required but not formatted properly, a device still cannot be processed
                    else if (!validSerialNumber && _view.SerialNumberRequired)
                    {
                        _view.InfoText = Properties.Resources.SaveErrorDevice_Validation;

                        _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                        _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                        return saved;
                    }
                }

                bool alreadyProcessed = false;
                ValidationResults validationResults = null;

                // The facade fills validationResults, and the code expects a non-null result.
                // Validation errors take priority over a false return value in the messages below.
                bool stored = PrescriptionsFacade.SavePrescription(Rx, ref validationResults, _view.InEditMode, ref alreadyProcessed);

                if (!validationResults.IsValid)
                {
                    StringBuilder sbuilder = new StringBuilder("Device Prescription Validation Errors: ");
                    foreach (ValidationResult res in validationResults)
                    {
                        if (!string.IsNullOrEmpty(res.Message))
                        {
                            sbuilder.AppendLine(res.Message);
                        }
                    }
                    Log.LogDebug(sbuilder.ToString(), MethodInfo.GetCurrentMethod().DeclaringType);

                    _view.InfoText = Properties.Resources.SaveErrorDevice_Validation;

                    _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                }
                else if(!stored)
                {
                    _view.InfoText = Properties.Resources.SaveErrorDevice_Unknown;

                    _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                }
                else
                {
                    // The method returns true only when validation passed and the facade reported
                    // success. Every other path returns false.
                    saved = stored;
                }
            }
            catch (Exception exc)
            {
                Log.LogError("Error Saving device prescription.", exc, MethodInfo.GetCurrentMethod().DeclaringType);

                 _view.InfoText = Properties.Resources.SaveErrorDevice_Unknown;

                 _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                 _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
            }

            return saved;
        }

        /// <summary>
        /// Process HL7 order passed into the device Rx from the command line
        /// </summary>
        /// <returns></returns>
        public bool ProcessHL7Order()
        {
            return false;
        }

        /// <summary>
        /// Gets the current rx for the device and formats it for the UI.
        /// </summary>
        public void GetCurrentRx()
        {
            var currentRx = PrescriptionsFacade.GetCurrentDevicePrescription(0);

            if (currentRx != null && !String.IsNullOrEmpty(currentRx.Device))
            {
                //default to false, as we will set it to true if the device is dual mode
                _inDualModeSupport = false;
                var mode = String.Empty;
                var modeAttribute = String.Empty;
                var deviceCategoryIsValid = false;

                // Entry 0 of DeviceRxSettings is the primary mode. Its Mode and ModeAttribute
                // entries are needed to rebuild the screen. Without them the category check fails
                // and a blank single-mode screen is shown.
                if (currentRx.DeviceRxSettings[0].ContainsKey(SETTINGS_ATTRIBUTE_MODE) &&
                    currentRx.DeviceRxSettings[0].ContainsKey(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE))
                {
                    mode = currentRx.DeviceRxSettings[0][SETTINGS_ATTRIBUTE_MODE].CurrentValue.ToString();
                    modeAttribute = currentRx.DeviceRxSettings[0][SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE].CurrentValue.ToString();

                    var designInfo = PrescriptionsFacade.GetDeviceUIRXDefinition(mode, currentRx.Device, modeAttribute, currentRx.CircuitType);

                    // A stored prescription whose category does not match this screen's DeviceType
                    // (Sleep or Vent) is not loaded into it.
                    if ((designInfo.DeviceCategory == DeviceCategory.Sleep && String.Compare(_view.DeviceType, SLEEP, true) == 0)
                        || (designInfo.DeviceCategory == DeviceCategory.Vent && String.Compare(_view.DeviceType, VENT, true) == 0))
                    {
                        deviceCategoryIsValid = true;
                    }
                }

                //if the category is not valid, default whole UI to a Single Mode Rx
                if (!deviceCategoryIsValid)
                {
                    _view.ShowSingleModeRxEntry();
                    GetPrimaryUnitModesList();
                    return;
                }

                //if the device has more than one entry in the dictioanry, it is dual mode
                if (currentRx.DeviceRxSettings.Count > 1)
                {
                    _inDualModeSupport = true;
                    _view.ShowDualModeRxEntry();
                }
                else
                {
                    _view.ShowSingleModeRxEntry();
                }

                GetPrimaryUnitModesList();
                // The order matters. Mode, then device, then circuit, then comfort type are set
                // one after another, because each selection fills the list for the next one.
                _view.SelectedPrimaryMode = mode;


                IList<KeyValuePair<string, string>> deviceKeyList = PrescriptionsFacade.GetSupportedDevice(mode, _view.DeviceType, _inDualModeSupport, true);

                ////Add the device if it does not exist in the list and if the device type is country supported
                bool deviceExists = false;
                // The stored device may no longer appear in the supported list for this mode. If
                // it is supported in the country, it is added so the old prescription can still be
                // shown.
                foreach (KeyValuePair<string, string> keyValueKey in deviceKeyList)
                {
                    if (String.Compare(keyValueKey.Key, currentRx.Device, true) == 0)
                    {
                        deviceExists = true;
                        break;
                    }
                }


                DeviceList devices = DeviceList.Factory();

                DeviceData deviceData = devices.SingleOrDefault(d => String.Compare(d.DeviceCode, currentRx.Device, true) == 0);

                if (!deviceExists && deviceData.SupportedInCountry)
                {
                    ////insert the select an item
                    deviceKeyList.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

                    ////Add the missing device entry 
                    String deviceDisplayName;

                    // Uses the translated display name when there is one, and otherwise the raw
                    // device code.
                    if (!_view.Translations.TryGetValue(currentRx.Device, out deviceDisplayName))
                    {
                        deviceDisplayName = currentRx.Device;
                    }
                    
                    deviceKeyList.Add(new KeyValuePair<string, string>(currentRx.Device, deviceDisplayName));

                    ////set the list
                    _view.ClearDevices();
                    _view.SetDeviceList(deviceKeyList);
                }

                _view.SelectedDevice = currentRx.Device;

                //if vent, set the circuit type
                if (String.Compare(_view.DeviceType, VENT, true) == 0)
                {
                    _view.SelectedCircuitType = currentRx.CircuitType;
                }

                _view.SelectedPrimaryComfortType = modeAttribute;

                if (_inDualModeSupport && currentRx.DeviceRxSettings[1].ContainsKey(SETTINGS_ATTRIBUTE_MODE) &&
                    currentRx.DeviceRxSettings[1].ContainsKey(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE))
                {
                    var secondaryMode = currentRx.DeviceRxSettings[1][SETTINGS_ATTRIBUTE_MODE].CurrentValue.ToString();
                    _view.SelectedSecondaryMode = secondaryMode;

                    var secondaryModeAttribute = currentRx.DeviceRxSettings[1][SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE].CurrentValue.ToString();
                    _view.SelectedSecondaryComfortType = secondaryModeAttribute;
                }

                _view.SerialNumber = currentRx.Equipment.SerialNumber;

                // Change handling is off while stored values are copied in, so rules do not fire
                // on partly loaded data. All rules run once afterwards.
                _view.HandleSettingChanges(false);

                bool isPrimary = true;

                // The first settings entry fills the primary side and every later entry fills the
                // secondary side. Mode and ModeAttribute are skipped because they are already set
                // as selections.
                foreach (var mapRecord in currentRx.DeviceRxSettings)
                {
                    foreach (var keyValuePair in mapRecord)
                    {
                        if (String.Compare(keyValuePair.Key, SETTINGS_ATTRIBUTE_MODE, true) != 0 &&
                            String.Compare(keyValuePair.Key, SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, true) != 0)
                        {
                            var propName = keyValuePair.Key + ".CurrentValue";

                            // Only Decimal, Int32 and String settings are restored. Values of any
                            // other type are not copied.
                            if (keyValuePair.Value.ValueType == typeof(Decimal))
                            {
                                SetValue<decimal>(propName, Convert.ToDecimal(keyValuePair.Value.CurrentValue), isPrimary);
                            }
                            else if (keyValuePair.Value.ValueType == typeof(int))
                            {
                                SetValue<int>(propName, Convert.ToInt32(keyValuePair.Value.CurrentValue), isPrimary);
                            }
                            else if (keyValuePair.Value.ValueType == typeof(String))
                            {
                                SetValue<String>(propName, keyValuePair.Value.CurrentValue.ToString(), isPrimary);
                            }
                        }
                    }

                    isPrimary = false;
                }

                // The model number is stored on the prescription itself and is read from the
                // primary side when saving, so it is restored to the primary side after the loop.
                if (!String.IsNullOrEmpty(currentRx.ModelNumber))
                {
                    SetValue<String>("ModelNumber.CurrentValue", currentRx.ModelNumber, true);
                }

                _view.HandleSettingChanges(true);

                ////run all the presentation rules based on the currently selected device
                ////our primary set would always be AutoCPAP or whatever is there when doing Exam only (even if dual mode).
                ////for Dual mode, our secondary set load here.

                ////Runs All prsentation rules
                RunAllPresentationRules();

                // Keeps the loaded AutoIQ prescription so that entering a serial number can merge
                // it back.
                if (IsAutoIQ())
                {
                    _lastAutoIQRx = currentRx;
                }
            }
        }

        /// <summary>
        /// Uses QSR format to discover if the user has entered AutoIQ test time.
        /// </summary>
        public void ProcessSerialNumberEntered(bool maChanged)
        {
            ////if this is not an AutoIQ device, just process like any other setting
            ////for dream statioan, serial number can be any value. No need to do extra checks.
            if (IsAutoIQ())
            {
                var autoTestTime = _view.SerialNumber;

                ////check to see if this is a valid A15 value
                if (autoTestTime.Length == 13 && PrescriptionsFacade.IsValidQSeriesSerialNumber(autoTestTime))
                {
                    _view.ClearDeviceSettings(true);

                    // When the mode attribute itself did not change, the last captured AutoIQ
                    // prescription is merged back if there is one. Otherwise the initial
                    // definition is loaded. Either way the serial number rules run afterwards.
                    if (!maChanged)
                    {
                        ////If the selected MA and the tag code are both AutoCPAP, the MA definition does not have to be loaded, as this call is just record one time,
                        ////so the ruleset was not loaded at this point. In this case, we should not display any settings from the MA or the history RX.
                        ////We shuold only display the setting from related record one time.

                        if (_lastAutoIQRx != null && !String.IsNullOrEmpty(_lastAutoIQRx.Device))
                        {
                            DisplayMergedDeviceDefinition(_lastAutoIQRx);
                            ProcessSettingChanged("SerialNumber.CurrentValue");
                        }
                        else if (!string.IsNullOrEmpty(_view.SelectedPrimaryComfortType) &&
                                            string.Compare(_view.SelectedPrimaryComfortType, SELECT_AN_ITEM, true) != 0)
                        {
                            DisplayInitialDeviceDefinition();
                            ProcessSettingChanged("SerialNumber.CurrentValue");
                        }
                    }
                    else
                    {
                        ////The Device and MA are both AutoCPAP, but the current status is just key in new A15,
                        ////we should display the AutoIQ step one testing time setting information.
                        if (!string.IsNullOrEmpty(_view.SelectedPrimaryComfortType) &&
                                            string.Compare(_view.SelectedPrimaryComfortType, SELECT_AN_ITEM, true) != 0)
                        {
                            DisplayInitialDeviceDefinition();
                            ProcessSettingChanged("SerialNumber.CurrentValue");
                        }
                    }
                }
                else
                {
                    _view.ClearDeviceSettings(true);
                }
            }
            else
            {
                ProcessSettingChanged("SerialNumber.CurrentValue");

                //autotrial days check
                if (_view.SelectedPrimaryMode == "AutoTrial" && _view.SerialNumberRequired)
                {
                    bool validSerialNumber = PrescriptionsFacade.IsValidSerialNumber(_view.SerialNumber, _view.GetCurrentSettings(true).SerialNumberType);
                    if (!validSerialNumber)
                    {
                        _view.InfoText = Properties.Resources.SerialNumberRequiredForThisDeviceAndMode;
                        _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                        _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    }
                    else if (validSerialNumber && !_view.GetSaveButtonEnabledStatus())
                    {
                        _view.InfoText = Properties.Resources.AutoTrialDaysCompleted;
                        _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                        _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                    }
                    else if (_view.GetSaveButtonEnabledStatus())
                    {
                        _view.InfoText = Properties.Resources.SerialNumberRequiredForThisDeviceAndMode;
                        _view.InfoBackColor = Color.Transparent;
                        _view.InfoForeColor = Color.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Takes a decimal and returns is value rounded down to nearest half point.
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public decimal RoundDownNearestHalf(decimal num)
        {
            ////Remove the decimal points
            decimal leastNum = Math.Truncate(num);

            ////Next biggest half num.
            decimal roundUpNum = leastNum + 0.5m;

            decimal roundDownNum = num;
            
            ////We cannot do float point comparison directly here.
            if (num == roundUpNum)
            {
                roundDownNum = num;
            }
            else if (num == leastNum)
            {
                ////This is for zero
                roundDownNum = leastNum;
            }
            else if ((num > leastNum) && (num < roundUpNum))
            {
                roundDownNum = leastNum;
            }
            else if (num > roundUpNum)
            {
                roundDownNum = roundUpNum;
            }

            return Utility.Truncate(roundDownNum, 1);
        }

        /// <summary>
        /// Takes a decimal and returns is value rounded down to nearest half point, with a minimum value.
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public decimal RoundDownNearestHalfWithMinimum(decimal num, decimal minimum)
        {
            // Rounds down to the nearest 0.5 but never goes below minimum. Example: 2.3 with a
            // minimum of 4 gives 4.
            decimal result = RoundDownNearestHalf(num);

            if (result >= minimum)
                return result;
            else
                return minimum;
        }

        /// <summary>
        /// Runs the rules whose Name matches ruleID, trimmed and case-insensitive, against the side
        /// the view marks as changed. A rule can use this to call another rule.
        /// </summary>
        public void RunRule(string ruleID)
        {
            RuleSet settingPresentationRules;
            if (_view.PrimarySettingChagned)
            {
                settingPresentationRules = _primarySettingsPresentationRuleSet;
            }
            else
            {
                settingPresentationRules = _secondarySettingsPresentationRuleSet;
            }

            if (settingPresentationRules == null)
                return;

            // Names are trimmed on both sides, so padded rule names still match.
            IEnumerable<Rule> rulesToRun = settingPresentationRules.Rules.Where(r => string.Compare(r.Name.Trim(), ruleID.Trim(), true) == 0);

            ////create a new rule set holding this rule
            RuleSet ruleToRun = new RuleSet();            
            foreach (Rule r in rulesToRun)
            {
                ruleToRun.Rules.Add(r);
            }

            RuleValidation validation = new RuleValidation(typeof(DeviceRxPresenter), null);
            RuleExecution execution = new RuleExecution(validation, this);

            try
            {
                ruleToRun.Execute(execution);
            }
            catch (RuleSetValidationException exceptionResults)
            {
                Log.LogError(String.Format("Errors executing Run Rule for rule ID {0}.", ruleID), exceptionResults, MethodInfo.GetCurrentMethod().DeclaringType);

                foreach (ValidationError ve in validation.Errors)
                {
                    string exceptionMessage = "Rule Validation Error when running rule ID : {0}, Error Number: {1}, Error Text: {2}, Failed Property: {3}";
                    exceptionMessage = string.Format(exceptionMessage, ruleID, ve.ErrorNumber, ve.ErrorText, ve.PropertyName);
                    Log.LogError(exceptionMessage, MethodInfo.GetCurrentMethod().DeclaringType);
                }
            }
        }

        /// <summary>
        /// Wrappers for Property Utilities - used by device rx presenter RuleSets
        /// </summary>
        public Decimal GetFirmwareFromSerialNumber()
        {
            return PrescriptionsFacade.GetFirmwareFromSerialNumber(_view.SerialNumber.Trim());
        }

        public Boolean GetPatientDeviceCapable(String deviceCode, String deviceFeatureID)
        {
            return PrescriptionsFacade.GetPatientDeviceCapable(deviceCode, deviceFeatureID, 0);
        }

        public Decimal GetPatientDownloadFirmware(String deviceCode)
        {
            return PrescriptionsFacade.GetFrimwareFromLastPatientDownload(deviceCode, 0);
        }

        public bool GetIsSerialNumberValid()
        {
            return PrescriptionsFacade.IsValidSerialNumber(_view.SerialNumber, _view.GetCurrentSettings(true).SerialNumberType);
        }

        /// <summary>
        /// Sets the saveAble flag in the UI Rx definition.  The flag is checked in BuildRx on the view because it is set by
        /// a rule set and that is the only way to access the UI Rx definition.
        /// </summary>
        /// <param name="saveable"></param>
        public void SetSaveAble(bool saveable)
        {
            _view.AllowSave(saveable);
        }

        /// <summary>
        /// Gets the available duration based on AutoIQ future testing information
        /// </summary>
        /// <returns></returns>
        public int GetAvalaibleAutoTrialDuration()
        {
            // Up to 30 AutoIQ trial days are available. What remains is 30 minus the days used,
            // but never less than 3, until all 30 are used, when it drops to 0. Examples: 25 used
            // gives 5, 28 used gives 3, and 30 or more used gives 0. With no serial number or no
            // status, the full 30 is returned.
            int testingDays = 30;

            if (!string.IsNullOrEmpty(_view.SerialNumber))
            {
                DeviceStatusDataContainer status = PrescriptionsFacade.GetAutoTrialStatus(_view.SerialNumber);

                ////AutoIQ testing time total available days: 30, maximum testing time for User days: 30
                ////AI maximum available days = 30 - status.TotalAutoIQTrialDays
                ////So the minimal available AI test dayes should be 3 days.
                
                const int MINAUTOIQTRIALDAYS = 3;

                if (status != null && status.TotalAutoIQTrialDays.HasValue)
                {
                    if (status.TotalAutoIQTrialDays >= 30)
                    {
                        testingDays = 0;
                    }
                    else
                    {
                        testingDays = Math.Max(30 - status.TotalAutoIQTrialDays.Value, MINAUTOIQTRIALDAYS);
                    }
                }
            }

            return testingDays;
        }

        /// <summary>
        /// Gets the available duration for Nirvana device
        /// </summary>
        /// <param name="maxAutoTrialDuration">maxAutoTrialDuration can only be specified by what AT UI/code allows.</param>
        /// <returns></returns>
        public int GetAvalaibleAutoTrialDurationForNirvana(int maxAutoTrialDuration)
        {
            // Remaining days are maxAutoTrialDuration minus the days used, with no minimum, and 0
            // once the maximum is reached. Example: max 14 with 10 used gives 4. With no serial
            // number or no status, the maximum is returned.
            if (!string.IsNullOrEmpty(_view.SerialNumber))
            {
                DeviceStatusDataContainer status = PrescriptionsFacade.GetAutoTrialStatus(_view.SerialNumber);

                ////AI maximum available days = maxAutoTrialDuration - status.TotalAutoIQTrialDays

                if (status != null && status.TotalAutoIQTrialDays.HasValue)
                {
                    if (status.TotalAutoIQTrialDays >= maxAutoTrialDuration)
                    {
                        return 0;
                    }
                    else
                    {
                        return maxAutoTrialDuration - status.TotalAutoIQTrialDays.Value;
                    }
                }
            }

            return maxAutoTrialDuration;
        }

        /// <summary>
        /// Sets whether the serial number is required.
        /// </summary>
        /// <param name="serialNumberRequired"></param>
        public void SetSerialNumber(bool serialNumberRequired)
        {
            _view.ChangeSerialNumberRequired(serialNumberRequired);
        }

        /// <summary>
        /// Keeps the ASV pressures consistent after one of them changes. It enforces two rules:
        /// MaxPressure is at least MinEPAP + MaxPressureSupport, and at least MaxEPAP +
        /// MinPressureSupport. It also keeps MinEPAP at or below MaxEPAP, MinPressureSupport at or
        /// below MaxPressureSupport, and RampStartPressure at or below MinEPAP. Only the block
        /// whose Id matches the changed property runs.
        /// </summary>
        public void ProcessASVwithAutoEPAPSettingChange(string FullSettingPropertyName)
        {
            // Values are converted with en-US number formatting, so a decimal point is read the
            // same way whatever the user's locale is.
            CultureInfo enUsCulture = new CultureInfo("en-US");            

            DeviceDisplaySetting maxPressure = _view.GetDeviceSetting("MaxPressure", true);                                              
            DeviceDisplaySetting minEpap = _view.GetDeviceSetting("MinEPAP", true);            
            DeviceDisplaySetting maxEpap = _view.GetDeviceSetting("MaxEPAP", true);            
            DeviceDisplaySetting minPressureSupport = _view.GetDeviceSetting("MinPressureSupport", true);            
            DeviceDisplaySetting maxPressureSupport = _view.GetDeviceSetting("MaxPressureSupport", true);
                        
            bool hasRampStartPressure = false;
            DeviceDisplaySetting rampStartPressure = null;
            // RampStartPressure is optional. When the view has no such setting, the ramp checks
            // below are skipped and its compare value stays 0.
            rampStartPressure = _view.GetDeviceSetting("RampStartPressure", true);            
            
            if (rampStartPressure != null)
            {
                hasRampStartPressure = true;
            }

            // All current values are read once, before any change is made. Later branches compare
            // against these snapshots, not against values that SetDecimalValue has just written.
            decimal pHigherCur = Convert.ToDecimal(maxPressure.CurrentValue, enUsCulture.NumberFormat);
            decimal eLowerCur = Convert.ToDecimal(minEpap.CurrentValue, enUsCulture.NumberFormat);
            decimal eHigherCur = Convert.ToDecimal(maxEpap.CurrentValue, enUsCulture.NumberFormat);
            decimal psLowerCur = Convert.ToDecimal(minPressureSupport.CurrentValue, enUsCulture.NumberFormat);
            decimal psHigherCur = Convert.ToDecimal(maxPressureSupport.CurrentValue, enUsCulture.NumberFormat);            

            decimal rampStartCur = 0.0M;
            if(hasRampStartPressure)
            {
                rampStartCur = Convert.ToDecimal(rampStartPressure.CurrentValue, enUsCulture.NumberFormat);
            }

            if (FullSettingPropertyName == maxPressure.Id + ".CurrentValue")
            {
                // Example: MaxPressure 20, MinEPAP 5, MaxPressureSupport 16. Since 5 + 16 = 21 >
                // 20, MinEPAP is lowered to 20 - 16 = 4, clamped to MinEPAP's Min and Max.
                if (pHigherCur < eLowerCur + psHigherCur)
                {
                    decimal eLowerValueToSet = pHigherCur - psHigherCur;

                    if (eLowerValueToSet > Convert.ToDecimal(minEpap.Max, enUsCulture.NumberFormat))
                    {
                        eLowerValueToSet = Convert.ToDecimal(minEpap.Max, enUsCulture.NumberFormat);
                    }

                    decimal psHigherValueToSet = psHigherCur;
                    // If MinEPAP would fall under its minimum, it is held at that minimum and
                    // MaxPressureSupport gives up the difference instead. Example: MaxPressure 20,
                    // MinEPAP minimum 4, giving MaxPressureSupport 16.
                    if (eLowerValueToSet < Convert.ToDecimal(minEpap.Min, enUsCulture.NumberFormat))
                    {
                        eLowerValueToSet = Convert.ToDecimal(minEpap.Min, enUsCulture.NumberFormat);
                        psHigherValueToSet = pHigherCur - eLowerValueToSet;
                    }

                    SetDecimalValue(minEpap.Id + ".CurrentValue", eLowerValueToSet);

                    SetDecimalValue(maxPressureSupport.Id + ".CurrentValue", psHigherValueToSet);
                }

                if (pHigherCur < eHigherCur + psLowerCur)
                {
                    decimal eHigherValueToSet = pHigherCur - psLowerCur;

                    if(eHigherValueToSet > Convert.ToDecimal(maxEpap.Max, enUsCulture.NumberFormat))
                    {
                        eHigherValueToSet = Convert.ToDecimal(maxEpap.Max, enUsCulture.NumberFormat);
                    }

                    decimal psLowerValueToSet = psLowerCur;
                    if (eHigherValueToSet < Convert.ToDecimal(maxEpap.Min, enUsCulture.NumberFormat))
                    {
                        eHigherValueToSet = Convert.ToDecimal(maxEpap.Min, enUsCulture.NumberFormat);
                        psLowerValueToSet = pHigherCur - eHigherValueToSet;
                    }

                    SetDecimalValue(maxEpap.Id + ".CurrentValue", eHigherValueToSet);

                    SetDecimalValue(minPressureSupport.Id + ".CurrentValue", psLowerValueToSet);
                }
            }

            if (FullSettingPropertyName == minEpap.Id + ".CurrentValue")
            {
                // MaxPressureSupport may be at most MaxPressure - MinEPAP, clamped to its own Min
                // and Max. It is only ever lowered here, never raised.
                decimal psHigherValueToSet = pHigherCur - eLowerCur;

                if (psHigherValueToSet > Convert.ToDecimal(maxPressureSupport.Max, enUsCulture.NumberFormat))
                {
                    psHigherValueToSet = Convert.ToDecimal(maxPressureSupport.Max, enUsCulture.NumberFormat);
                }

                if (psHigherValueToSet < Convert.ToDecimal(maxPressureSupport.Min, enUsCulture.NumberFormat))
                {
                    psHigherValueToSet = Convert.ToDecimal(maxPressureSupport.Min, enUsCulture.NumberFormat);
                }

                if (psHigherCur > psHigherValueToSet)
                {
                   SetDecimalValue(maxPressureSupport.Id + ".CurrentValue", psHigherValueToSet);
                }

                // Keeps MinEPAP at or below MaxEPAP by pulling MaxEPAP up to the new MinEPAP.
                if (eLowerCur > eHigherCur)
                {
                    SetDecimalValue(maxEpap.Id + ".CurrentValue", eLowerCur);
                }

                // The ramp start must not exceed MinEPAP, so it follows MinEPAP down.
                if (hasRampStartPressure && eLowerCur < rampStartCur)
                {
                    SetDecimalValue(rampStartPressure.Id + ".CurrentValue", eLowerCur);
                }
            }

            if (FullSettingPropertyName == maxEpap.Id + ".CurrentValue")
            {
                if (eHigherCur < eLowerCur)
                {
                    SetDecimalValue(minEpap.Id + ".CurrentValue", eHigherCur);
                }

                // The room left for MinPressureSupport is MaxPressure - MaxEPAP. If that is below
                // the minimum, the minimum is kept and MaxPressure is raised to MaxEPAP + that
                // minimum.
                decimal psLowerValueToSet = pHigherCur - eHigherCur;

                if (psLowerValueToSet < Convert.ToDecimal(minPressureSupport.Min, enUsCulture.NumberFormat))
                {
                    psLowerValueToSet = Convert.ToDecimal(minPressureSupport.Min, enUsCulture.NumberFormat);
                    decimal pHigherValueToSet = eHigherCur + psLowerValueToSet;

                    SetDecimalValue(minPressureSupport.Id + ".CurrentValue", psLowerValueToSet);
                    SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                }
                else if (psLowerCur > psLowerValueToSet)
                {
                    SetDecimalValue(minPressureSupport.Id + ".CurrentValue", psLowerValueToSet);
                }
            }

            if (FullSettingPropertyName == maxPressureSupport.Id + ".CurrentValue")
            {
                // Raises MaxPressure to MinEPAP + MaxPressureSupport. When that would pass
                // MaxPressure's Max, MaxPressure is held at Max and MinEPAP is lowered so the sum
                // still fits. Example: Max 25, MaxPressureSupport 22, giving MinEPAP 3.
                if (eLowerCur + psHigherCur > pHigherCur)
                {
                    decimal pHigherValueToSet = eLowerCur + psHigherCur;

                    if (pHigherValueToSet > Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat))
                    {
                        pHigherValueToSet = Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat);
                        decimal eLowerValueToSet = pHigherValueToSet - psHigherCur;

                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                        SetDecimalValue(minEpap.Id + ".CurrentValue", eLowerValueToSet);
                    }
                    else
                    {
                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                    }
                }

                if (psHigherCur < psLowerCur)
                {
                    SetDecimalValue(minPressureSupport.Id + ".CurrentValue", psHigherCur);
                }
            }

            if (FullSettingPropertyName == minPressureSupport.Id + ".CurrentValue")
            {
                if (psLowerCur > psHigherCur)
                {
                    SetDecimalValue(maxPressureSupport.Id + ".CurrentValue", psLowerCur);
                }

                // This mirrors the MaxPressureSupport case. Here MaxEPAP gives way when
                // MaxPressure hits its Max.
                if (eHigherCur + psLowerCur > pHigherCur)
                {
                    decimal pHigherValueToSet = eHigherCur + psLowerCur;

                    if (pHigherValueToSet > Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat))
                    {
                        pHigherValueToSet = Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat);
                        decimal eHigherValueToSet = pHigherValueToSet - psLowerCur;

                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                        SetDecimalValue(maxEpap.Id + ".CurrentValue", eHigherValueToSet);
                    }
                    else
                    {
                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                    }
                }
            }

            if ( hasRampStartPressure && FullSettingPropertyName == rampStartPressure.Id + ".CurrentValue")
            {
                // Treats the ramp start as a floor for MinEPAP. MaxPressure must cover ramp start
                // + MaxPressureSupport. If MaxPressure is capped, MaxPressureSupport shrinks, but
                // never below its own Min.
                if (pHigherCur < rampStartCur + psHigherCur)
                {
                    decimal pHigherValueToSet = rampStartCur + psHigherCur;

                    if (pHigherValueToSet > Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat))
                    {
                        pHigherValueToSet = Convert.ToDecimal(maxPressure.Max, enUsCulture.NumberFormat);
                        decimal psHigherValueToSet = pHigherValueToSet - rampStartCur;

                        if (psHigherValueToSet < Convert.ToDecimal(maxPressureSupport.Min, enUsCulture.NumberFormat))
                        {
                            psHigherValueToSet = Convert.ToDecimal(maxPressureSupport.Min, enUsCulture.NumberFormat);
                        }

                        SetDecimalValue(maxPressureSupport.Id + ".CurrentValue", psHigherValueToSet);
                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                    }
                    else
                    {
                        SetDecimalValue(maxPressure.Id + ".CurrentValue", pHigherValueToSet);
                    }
                }

                // MinEPAP is raised to the ramp start, so the ramp start is never above MinEPAP.
                if (rampStartCur > eLowerCur)
                {
                    SetDecimalValue(minEpap.Id + ".CurrentValue", rampStartCur);
                }
            }
        }
        
        /// <summary>
        /// Determines if the value attribute is Null for the target field on the screen.
        /// </summary>
        /// <param name="FullSettingPropertyName">FullSettingPropertyName is the combined string name of the widget ID. i.e. "PatientPhone.CurrentValue" 
        /// is the convined id of the "PatientPhone" widget and "CurrentValue" is the value property of the widget.</param>
        /// <returns>return true if the widget value attribute is null.</returns>
        public bool IsValueNull(string fullSettingPropertyName)
        {
            if (String.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            var retVal = false;
            // The name must hold a dot (Setting.Property). Without one, the index below throws
            // before the try block.
            var propIDs = fullSettingPropertyName.Split('.');
            var settingId = propIDs[0];
            var propName = propIDs[1];

            // Reads from the side the view marks as changed. A setting missing from that side
            // counts as not null.
            DeviceDisplaySetting setting = _view.GetDeviceSetting(settingId, _view.PrimarySettingChagned);

            if (setting != null)
            {
                try
                {
                    Object value = setting.GetType().GetProperty(propName).GetValue(setting, BindingFlags.Default, 
                                                                                    null, 
                                                                                    null,
                                                                                    null);
                    retVal = (value == null);
                }
                catch (System.Exception exc)
                {
                    string message = "Error determing if setting value {0} is null.";
                    message = String.Format(message, fullSettingPropertyName);
                    Log.LogDebug(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Determines if the value attribute is not Null for the target field on the screen.
        /// </summary>
        /// <param name="FullSettingPropertyName">FullSettingPropertyName is the combined string name of the widget ID. i.e. "PatientPhone.CurrentValue" 
        /// is the convined id of the "PatientPhone" widget and "CurrentValue" is the value property of the widget.</param>
        /// <returns>return true if the widget value attribute is not null.</returns>
        public bool IsValueNotNull(string FullSettingPropertyName)
        {
            return !IsValueNull(FullSettingPropertyName);
        }

        /// <summary>
        /// Gets the length of the string value in the target field.
        /// </summary>
        /// <param name="FullSettingPropertyName">FullSettingPropertyName is the combined string name of the widget ID. i.e. "PatientPhone.CurrentValue" 
        /// is the convined id of the "PatientPhone" widget and "CurrentValue" is the value property of the widget.</param>
        /// <returns>return the length of the string value in the target field(widget).</returns>
        public int GetStringLength(string FullSettingPropertyName)
        {
            // Counts characters after trimming. GetStringValue already turns null into an empty
            // string, so a missing value counts as 0.
            string value = GetStringValue(FullSettingPropertyName);

            if (value != null)
            {
                return value.Trim().Length;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Determines if it is an AutoIQ prescription and the mode is AutoCPAP.
        /// </summary>
        /// <returns>Returns true if it's an AutoIQ device and the mode is AutoCPAP, else returns false.</returns>
        private bool IsAutoIQ()
        {
            // AutoIQ handling applies only to this exact device code with the AutoCPAP primary
            // mode. The comparison is case-sensitive.
            return _view.SelectedDevice == "REMstarProWithAutoIQ" && _view.SelectedPrimaryMode == "AutoCPAP";
        }

        /// <summary>
        /// Determines if this device is DreamStation Pro and an auto-set device 
        /// </summary>
        /// <returns>true if this device is DreamStation pro</returns>
        private bool IsDreamStationPro()
        {
            // These are the DreamStation Pro device codes. Here a serial number already on screen
            // is reprocessed after the mode attribute changes.
            return _view.SelectedDevice == "REMstarProWithCFlexPlusNirvana_Full_US" ||
                           _view.SelectedDevice == "REMstarProWithCFlexPlusNirvana_Full" ||
                           _view.SelectedDevice == "REMstarProWithCFlexPlusNirvana_Full_CA";
        }

        

        /// <summary>
        /// Returns true if the value is contained in the list of values.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valuesList"></param>
        /// <returns></returns>
        public bool Contains(string value, params String[] valuesList)
        {
            return valuesList.Contains(value);
        }

        /// <summary>
        /// This method takes two decimals and mods them
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="increment">increment</param>
        /// <returns>the mod</returns>
        public double ModDecimal(object value, object increment)
        {
            // Both values are converted to double before the modulus, so a decimal step such as
            // 0.1 can give a tiny remainder instead of exactly 0.
            var val = Convert.ToDouble(value);
            var inc = Convert.ToDouble(increment);

            return val % inc;
        }

        /// <summary>
        /// This method takes two Ints and mods them
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="increment">increment</param>
        /// <returns>mod</returns>
        public double ModInt(object value, object increment)
        {
            // Integer modulus computed in double. An increment of 0 gives NaN rather than an
            // exception.
            double val = Convert.ToInt32(value);
            double inc = Convert.ToInt32(increment);

            return val % inc;
        }

        public string GetStringValue(string fullSettingPropertyName)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            string retVal;

            // The serial number is a field on the view rather than a display setting, so it is
            // read straight from the view.
            if (string.Compare(fullSettingPropertyName, "SerialNumber.CurrentValue", true) == 0)
            {
                retVal = _view.SerialNumber;
            }
            else
            {
                retVal = GetValue<string>(fullSettingPropertyName, _view.PrimarySettingChagned);
            }

            if (retVal == null)
            {
                retVal = string.Empty;
            }
            else
            {
                retVal = retVal.Trim();
            }

            return retVal;
        }

        public decimal GetDecimalValue(string fullSettingPropertyName)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            return GetValue<decimal>(fullSettingPropertyName, _view.PrimarySettingChagned);
        }

        public int GetIntegerValue(string fullSettingPropertyName)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            return GetValue<int>(fullSettingPropertyName, _view.PrimarySettingChagned);
        }

        public bool GetBooleanValue(string fullSettingPropertyName)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            return GetValue<bool>(fullSettingPropertyName, _view.PrimarySettingChagned);
        }

        public int GetCountOfRxSettingValues(string fullSettingPropertyName)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            return GetCount(fullSettingPropertyName);
        }

        public void SetDecimalValue(string fullSettingPropertyName, decimal value)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            SetValue<decimal>(fullSettingPropertyName, value, _view.PrimarySettingChagned);

            // Setting CurrentValue relies on the view's own change handling. Only other properties
            // (Min, Max, Values and so on) run the rules for that property directly here.
            if (!fullSettingPropertyName.Contains(".CurrentValue"))
            {
                ProcessSettingChanged(fullSettingPropertyName);
            }
        }

        public void SetBooleanValue(string fullSettingPropertyName, bool value)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            SetValue<bool>(fullSettingPropertyName, value, _view.PrimarySettingChagned);

            if (!fullSettingPropertyName.Contains(".CurrentValue"))
            {
                ProcessSettingChanged(fullSettingPropertyName);
            }
        }

        public void SetIntegerValue(string fullSettingPropertyName, int value)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }

            SetValue<int>(fullSettingPropertyName, value, _view.PrimarySettingChagned);

            if (!fullSettingPropertyName.Contains(".CurrentValue"))
            {
                ProcessSettingChanged(fullSettingPropertyName);
            }
        }

        public void SetStringValue(string fullSettingPropertyName, string value)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }
            if (string.IsNullOrEmpty(value))
            {
                throw new System.ArgumentNullException("value", "Argument 'value' cannot be an empty string.");
            }

            SetValue<string>(fullSettingPropertyName, value, _view.PrimarySettingChagned);

            if (!fullSettingPropertyName.Contains(".CurrentValue"))
            {
                ProcessSettingChanged(fullSettingPropertyName);
            }
        }

        public void SetStringValues(string fullSettingPropertyName, List<KeyValuePair<string, object>> values)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }
            if (values == null)
            {
                throw new System.ArgumentNullException("values");
            }

            SetListValues<string>(fullSettingPropertyName, values, _view.PrimarySettingChagned);

            if (!fullSettingPropertyName.Contains(".CurrentValue"))
            {
                ProcessSettingChanged(fullSettingPropertyName);
            }
        }


        public void SetStringValues(string fullSettingPropertyName, string values)
        {
            if (string.IsNullOrEmpty(fullSettingPropertyName))
            {
                throw new System.ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");
            }
            if (string.IsNullOrEmpty(values))
            {
                throw new System.ArgumentNullException("values");
            }

            // The setting name is everything before the first dot of the full name.
            DeviceDisplaySetting setting = _view.GetDeviceSetting(fullSettingPropertyName.Substring(0, fullSettingPropertyName.IndexOf(".")), _view.PrimarySettingChagned);
            
            var keyValues = new List<KeyValuePair<string, object>>();
            
            int valuePosition = 0;
            int stopPosition = 0;
            string keyValueString = string.Empty;

            // Parses text of the form "(key,value),(key,value)". After each ")" two characters are
            // skipped, meaning the closing parenthesis and one separator. Example:
            // "(Low,1),(High,2)" becomes Low=1 and High=2 for an Int32 setting.
            valuePosition = values.IndexOf("(");
            
            while (valuePosition > -1)
            {
                stopPosition = values.IndexOf(")");
                keyValueString = values.Substring(valuePosition + 1, stopPosition - valuePosition - 1);
                var keyValuePair = keyValueString.Split(',');

                object value = null;

                // The value is parsed according to the setting's ValueType, decimals as invariant
                // text. Any type other than Int32 or Decimal leaves the value null.
                switch (setting.ValueType.ToString())
                {
                    case "System.Int32":
                        value = Int32.Parse(keyValuePair[1]);
                        break;

                    case "System.Decimal":
                        value = Decimal.Parse(keyValuePair[1], CultureInfo.InvariantCulture);
                        break;
                }

                var pair = new KeyValuePair<string, object>(keyValuePair[0], value);

                if (values.Length > (stopPosition + 2))
                {
                    values = values.Substring(stopPosition + 2);
                    valuePosition = values.IndexOf("(");
                }
                else
                {
                    values = String.Empty;
                    valuePosition = -1;
                }

                keyValues.Add(pair);
            }

            SetStringValues(fullSettingPropertyName, keyValues);
        }


        public void AddValidationError(string error)
        {
        }

        public decimal Truncate(decimal number, int digits)
        {
            return Utility.Truncate(number, digits);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Merges in a PrescriptionData into the current model. Used for loading the prescription from serial number for AutoindIQ
        /// </summary>
        /// <param name="dataToMerge"></param>
        private void DisplayMergedDeviceDefinition(DeviceRxData dataToMerge)
        {
            try
            {
               DeviceUIPrescriptionDefinition settings = PrescriptionsFacade.GetInitialDeviceUIRxDefinition(_view.SelectedPrimaryMode,
                                                                                                              _view.SelectedDevice,
                                                                                                              _view.SelectedPrimaryComfortType,
                                                                                                              _view.SelectedCircuitType,
                                                                                                              0);

               // Stored data is merged only when entry 0 holds more than Mode and ModeAttribute,
               // meaning real settings are present.
               if (dataToMerge != null && dataToMerge.DeviceRxSettings[0].Count > 2)
               {
                   settings = PrescriptionsFacade.UpdateDeviceDefWithData(dataToMerge, settings, 0, true);
               }

               _primarySettingsPresentationRuleSet = settings.DevicePresentetionRules;

               ////Disable setting changes
               _view.HandleSettingChanges(false);

               ////Display settings
               _view.DisplayDeviceDefinition(settings, true);

               ////Enable setting changes
               _view.HandleSettingChanges(true);

                        ////need to check if the secondary mode is valid
               if (_view.InDualMode)
               {
                   if (!string.IsNullOrEmpty(_view.SelectedSecondaryComfortType) &&
                  string.Compare(_view.SelectedSecondaryComfortType, SELECT_AN_ITEM, true) != 0)
                   {
                       _view.AllowSave(true);
                   }
                   else
                   {
                       _view.AllowSave(false);
                   }
               }
               else
               {
                   _view.AllowSave(true);
               }

               
            }
            catch (System.Exception exc)
            {
                var message = "Error getting initial device definition.  Device: {0}, Mode: {1}, Mode Attribute: {2}, CircuitType {3}";
                message = string.Format(message, _view.SelectedDevice, _view.SelectedPrimaryMode, _view.SelectedPrimaryComfortType, _view.SelectedCircuitType);
                Log.LogError(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.ErrorGettingDeviceInformation;
            }
        }

        /// <summary>
        /// Calls the facade to get the inital device UI definition
        /// </summary>
        private void DisplayInitialDeviceDefinition()
        {
            try
            {
                DeviceUIPrescriptionDefinition settings = PrescriptionsFacade.GetInitialDeviceUIRxDefinition(_view.SelectedPrimaryMode,
                                                                                                              _view.SelectedDevice,
                                                                                                              _view.SelectedPrimaryComfortType,
                                                                                                              _view.SelectedCircuitType,
                                                                                                              0);
                _primarySettingsPresentationRuleSet = settings.DevicePresentetionRules;

                ////Disable setting changes
                _view.HandleSettingChanges(false);

                ////Display settings
                _view.DisplayDeviceDefinition(settings, true);

                // The serial number requirement comes from the definition just loaded and replaces
                // the earlier state.
                SetSerialNumber(settings.SerialNumberRequired);

                ////Enable setting changes
                _view.HandleSettingChanges(true);

                ////need to check if the secondary mode is valid
                if (_view.InDualMode)
                {
                    if (!string.IsNullOrEmpty(_view.SelectedSecondaryComfortType) &&
                       string.Compare(_view.SelectedSecondaryComfortType, SELECT_AN_ITEM, true) != 0)
                    {
                        _view.AllowSave(true);
                    }
                    else
                    {
                        _view.AllowSave(false);
                    }
                }
                else if(settings.SerialNumberRequired)
                {
                    _view.InfoText = Properties.Resources.SerialNumberRequiredForThisDeviceAndMode;

                    PrescriptionsFacade.IsValidSerialNumber(_view.SerialNumber, settings.SerialNumberType);

                    _view.AllowSave(settings.SaveAble);
                }
                else
                {
                    _view.AllowSave(settings.SaveAble);
                }
            }
            catch (System.Exception exc)
            {
                var message = "Error getting initial device definition.  Device: {0}, Mode: {1}, Mode Attribute: {2}, CircuitType {3}";
                message = string.Format(message, _view.SelectedDevice, _view.SelectedPrimaryMode, _view.SelectedPrimaryComfortType, _view.SelectedCircuitType);
                Log.LogError(message, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.ErrorGettingDeviceInformation;
            }
        }

        /// <summary>
        /// This method is called for the current RX loading process. This forces most settings that can be locked out
        /// to be locked out in the UI.
        /// </summary>
        private void RunAllPresentationRules()
        {
            // Used when loading a stored prescription. Primary rules run first and secondary rules
            // second, in one execution context.
            RuleValidation validation = new RuleValidation(typeof(DeviceRxPresenter), null);
            RuleExecution execution = new RuleExecution(validation, this);

            try
            {
                if (_primarySettingsPresentationRuleSet != null)
                {
                    _primarySettingsPresentationRuleSet.Execute(execution);
                }

                if (_secondarySettingsPresentationRuleSet != null)
                {
                    _secondarySettingsPresentationRuleSet.Execute(execution);
                }
            }
            catch (StackOverflowException exc)
            {
                var logMessage = "In infinite loop for run all presnetation rules; Device: {0}, Mode: {1}, ModeAttriubte: {2}";

                string mode = string.Empty;
                string comfortType = string.Empty;

                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                logMessage = string.Format(logMessage, _view.SelectedDevice, mode, comfortType);
                Log.LogDebug(logMessage, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.DeviceSettingChangedProcessingError;
            }
            catch (RuleSetValidationException exc)
            {
                var logMessage = "Rule Validation Error for run all presnetation rules; Device: {0}, Mode: {1}, ModeAttriubte: {2}";

                string mode = string.Empty;
                string comfortType = string.Empty;

                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                logMessage = string.Format(logMessage, _view.SelectedDevice, mode, comfortType);
                Log.LogError(logMessage, exc, MethodInfo.GetCurrentMethod().DeclaringType);

                foreach (ValidationError err in validation.Errors)
                {
                    string exceptionMessage = "Error Number: {0}, Error Text: {1}, Failed Property: {2}";
                    exceptionMessage = string.Format(exceptionMessage, err.ErrorNumber.ToString(), err.ErrorText, err.PropertyName);
                    Log.LogError(exceptionMessage, MethodInfo.GetCurrentMethod().DeclaringType);
                }

                _view.InfoForeColor = EncoreBasicColor.ErrorForeColor;
                _view.InfoBackColor = EncoreBasicColor.ErrorBackColor;
                _view.InfoText = Properties.Resources.DeviceSettingChangedProcessingError;
            }
            catch (System.Exception exc)
            {
                var logMessage = "Error for run all presnetation rules; Device: {0}, Mode: {1}, ModeAttriubte: {2}";

                string mode = string.Empty;
                string comfortType = string.Empty;

                if (_view.PrimarySettingChagned)
                {
                    mode = _view.SelectedPrimaryMode;
                    comfortType = _view.SelectedPrimaryComfortType;
                }
                else
                {
                    mode = _view.SelectedSecondaryMode;
                    comfortType = _view.SelectedSecondaryComfortType;
                }

                logMessage = string.Format(logMessage, _view.SelectedDevice, mode, comfortType);
                Log.LogError(logMessage, exc, MethodInfo.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// This method removes modes from the UI that are not viewable
        /// </summary>
        /// <param name="modes">modes</param>
        private void RemoveNonViewableModes(IList<KeyValuePair<string, string>> modes)
        {
            int index = -1;
            bool foundRecord = false;

            foreach (KeyValuePair<string, string> keyValue in modes)
            {
                index += 1;

                // Only the first "ASVwAutoEPAP" entry is removed, case-insensitive. The list is
                // changed in place.
                if (String.Compare(keyValue.Key, "ASVwAutoEPAP", true) == 0)
                {
                    foundRecord = true;
                    break;
                }
            }

            if (foundRecord)
            {
                modes.RemoveAt(index);
            }
        }

        /// <summary>
        /// Helper method to get the device related info.
        /// </summary>
        private void ProcessSleepDeviceSelected()
        {
            string selectedDevice = _view.SelectedDevice;

            if (string.IsNullOrEmpty(selectedDevice) || string.Compare(selectedDevice, SELECT_AN_ITEM, true) == 0)
            {
                _view.ClearComfortType(true);

                if (_inDualModeSupport)
                {
                    _view.ClearSecondaryRxItems();
                }

                return;
            }

            IList<KeyValuePair<string, string>> items = PrescriptionsFacade.GetSupportedModeAttributes(_view.SelectedPrimaryMode,
                                                                                                       selectedDevice,
                                                                                                       _view.SelectedCircuitType);
            ////insert the select an item
            items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

            _view.SetPrimaryComfortTypeList(items);

            if (_inDualModeSupport)
            {
                IList<KeyValuePair<string, string>> modes = PrescriptionsFacade.GetTherapyModesForDevice(selectedDevice,
                                                                                                          _view.SelectedCircuitType);

                ////manually remove the ASVwithAutoEPAP mode from the UI for 3.2
                RemoveNonViewableModes(modes);

                ////Insert SelectAnItem
                modes.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

                _view.SetSecondaryModeList(modes);

            }
        }

        /// <summary>
        /// Helper method to set the vent device items
        /// </summary>
        private void ProcessVentDeviceSelected()
        {
            string currentDevice = _view.SelectedDevice;

            if (string.IsNullOrEmpty(currentDevice) || string.Compare(currentDevice, SELECT_AN_ITEM, true) == 0)
            {
                _view.ClearCircuitType();
                return;
            }

            IList<KeyValuePair<string, string>> items = PrescriptionsFacade.GetSupportedCircuitTypes(_view.SelectedDevice);

            ////insert the select an item
            items.Insert(0, new KeyValuePair<string, string>(SELECT_AN_ITEM, Resources.SelectItem));

            _view.SetCircuitType(items);
        }
        

        /// <summary>
        /// Builds a prescription based on the UI settings selected and returns it.
        /// </summary>
        /// <returns></returns>
        private DeviceRxData GetDeviceDataToSave()
        {
            DeviceRxData rx = new DeviceRxData();
            rx.RxState = PrescriptionState.Active;
            rx.Device = _view.SelectedDevice;

            rx.Equipment.SerialNumber = _view.SerialNumber.Trim();

            // Issued On is stored in UTC, using the configured time zone offset.
            rx.InteractionTime = Utility.ToUTCTime(_view.IssuedOnDate, EncoreLite.Infrastructure.Utilities.TimeZoneOffset); 

            // set vent device circuit type
            rx.CircuitType = _view.SelectedCircuitType;
            
            rx.PatientID = 0;
            rx.PrescriptionType = PrescriptionTypes.DevicePrescription;

            ////need to set the first key value pair which is the MODE and MODE Surrogate.
            if (_inDualModeSupport)
            {
                // The primary entry is always index 0 and, in dual mode, the secondary is index 1.
                // Mode and ModeAttribute come first in each. GetCurrentRx reads them back in this
                // layout.
                int index = rx.CreatePrescription();
                rx.DeviceRxSettings[index].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE, typeof(string), _view.SelectedPrimaryMode)));
                rx.DeviceRxSettings[index].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, typeof(string), _view.SelectedPrimaryComfortType)));

                DeviceUIPrescriptionDefinition settings = _view.GetCurrentSettings(true);
                foreach (var settingGroup in settings.DisplaySettingsGroups.Values)
                {
                    foreach (var setting in settingGroup.DisplaySettings)
                    {
                        // The model number is saved on the prescription itself, not as a setting.
                        // Only the primary side is checked for it.
                        if (String.Compare(setting.Id, MODEL_NUMBER, true) == 0)
                        {
                            rx.ModelNumber = Convert.ToString(setting.CurrentValue);
                        }
                        else
                        {
                            var pair = new KeyValuePair<string, DeviceRxSetting>(setting.Id, new DeviceRxSetting(setting.Id, setting.ValueType, setting.CurrentValue));
                            rx.DeviceRxSettings[index].Add(pair);
                        }
                    }
                }

                int index2 = rx.CreatePrescription();
                rx.DeviceRxSettings[index2].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE, typeof(string), _view.SelectedSecondaryMode)));
                rx.DeviceRxSettings[index2].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, typeof(string), _view.SelectedSecondaryComfortType)));

                DeviceUIPrescriptionDefinition settings2 = _view.GetCurrentSettings(false);
                foreach (var settingGroup in settings2.DisplaySettingsGroups.Values)
                {
                    foreach (var setting in settingGroup.DisplaySettings)
                    {
                        var pair = new KeyValuePair<string, DeviceRxSetting>(setting.Id, new DeviceRxSetting(setting.Id, setting.ValueType, setting.CurrentValue));
                        rx.DeviceRxSettings[index2].Add(pair);
                    }
                }
            }
            else
            {
                int index = rx.CreatePrescription();
                rx.DeviceRxSettings[index].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE, typeof(string), _view.SelectedPrimaryMode)));
                rx.DeviceRxSettings[index].Add(new KeyValuePair<string, DeviceRxSetting>(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, new DeviceRxSetting(SETTINGS_ATTRIBUTE_MODE_ATTRIBUTE, typeof(string), _view.SelectedPrimaryComfortType)));

                DeviceUIPrescriptionDefinition settings = _view.GetCurrentSettings(true);
                foreach (var settingGroup in settings.DisplaySettingsGroups.Values)
                {
                    foreach (var setting in settingGroup.DisplaySettings)
                    {
                        if (String.Compare(setting.Id, MODEL_NUMBER, true) == 0)
                        {
                            rx.ModelNumber = Convert.ToString(setting.CurrentValue);
                        }
                        else
                        {
                            var pair = new KeyValuePair<string, DeviceRxSetting>(setting.Id, new DeviceRxSetting(setting.Id, setting.ValueType, setting.CurrentValue));
                            rx.DeviceRxSettings[index].Add(pair);
                        }
                    }
                }
            }

            // PatientID is derived from the hash of the patient GUID, which replaces the 0 set
            // above.
            rx.PatientID = _view.PatientGUID.GetHashCode();

            return rx;
        }

        /// <summary>
        /// Used for getting values off the view. TYhis makes sure that the view returns the val needed.
        /// </summary>
        /// <typeparam name="T">Setting Type</typeparam>
        /// <param name="FullSettingPropertyName">FullSettingPropName is the combined string name of the widget ID. i.e. "PatientPhone.CurrentValue" is the convined id of the "PatientPhone" widget and "CurrentValue" is the value property of the widget.</param>
        /// <returns></returns>
        private T GetValue<T>(string fullSettingPropertyName, bool primarySettings)
        {
            T retVal = default(T);

            string[] propIDs = fullSettingPropertyName.Split('.');
            string settingId = propIDs[0];
            string propName = propIDs[1];

            DeviceDisplaySetting setting = _view.GetDeviceSetting(settingId, primarySettings);

            if (setting != null)
            {
                try
                {
                    ////Valitation : here we need to check the input property name excautly exists. 
                    ////because the GetValue does not need throw exception, and getvalue may be used for
                    ////checking the existance of the target property.
                    PropertyInfo[] settingPropInfo = setting.GetType().GetProperties();
                    bool propNameExists = false;
                    foreach(PropertyInfo sPropInfo in settingPropInfo)
                    {
                        if (String.Compare(sPropInfo.Name, propName) == 0)
                        {
                            propNameExists = true;
                            break;
                        }
                    }

                    if (!propNameExists)
                    {
                        throw new EncoreNetException("The property name: " + propName + " does not exist on a DeviceDisplaySetting.");
                    }
                    //// Check end....
                   
                    Object value = setting.GetType().GetProperty(propName).GetValue(setting, BindingFlags.Default,
                                                                                    null,
                                                                                    null,
                                                                                    null);
                    if (value != null)
                    {
                        if (value.GetType() == typeof(T))
                        {
                            // A setting whose value is a key/value pair gives the pair's Value to
                            // the rule, not the pair itself.
                            if (value.GetType() == typeof(KeyValuePair<string, object>))
                            {
                                retVal = (T) ((KeyValuePair<string, object>) value).Value;
                            }
                            else
                            {
                                retVal = (T) value;
                            }
                        }
                        else if (typeof(T) == typeof(decimal))
                        {
                            if (value.GetType() == typeof (KeyValuePair<string, object>))
                            {
                                retVal = (T)((KeyValuePair<string, object>)value).Value;
                            }
                            else
                            {

                                // Non-decimal values are parsed with en-US formatting, so "4.5"
                                // reads as 4.5 in any locale.
                                CultureInfo enUsCulture = new CultureInfo("en-US");

                                decimal convertedValue = Convert.ToDecimal(value, enUsCulture.NumberFormat);

                                retVal = (T)(object)convertedValue;
                            }
                        }
                        else if (typeof(T) == typeof(int))
                        {
                            if (value.GetType() == typeof (KeyValuePair<string, object>))
                            {
                                retVal = (T)((KeyValuePair<string, object>)value).Value;
                            }
                            else
                            {
                                int convertedValue = Convert.ToInt32(value);

                                retVal = (T)(object)convertedValue;
                            }
                            
                        }
                        else
                        {
                            // Other target types use the TypeDescriptor converter, which reads
                            // text into T. A failed conversion is logged and default(T) is returned.
                            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                            retVal = (T)(value is string ? converter.ConvertFromInvariantString((string)value) : converter.ConvertTo(value, typeof(T)));
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    Log.LogDebug("Error getting a display setting value.", exc, MethodInfo.GetCurrentMethod().DeclaringType);
                }
            }
            else
            {
                Log.LogDebug("The setting: " + settingId + " does not exist in the current view.", MethodInfo.GetCurrentMethod().DeclaringType);
            }

            // On a missing setting, missing property or failed conversion, the result is
            // default(T): 0, false or null.
            return retVal;
        }

        /// <summary>
        /// Used for setting values on the view.
        /// </summary>
        /// <typeparam name="T">The type of value passed in wich the fullSettingsPropertyName property will be set to.</typeparam>
        /// <param name="FullSettingPropName">FullSettingPropName is the combined string name of the widget ID. i.e. "PatientPhone.CurrentValue" is the convined id of the "PatientPhone" widget and "CurrentValue" is the value property of the widget.</param>
        /// <param name="value">The value that is to be set.</param>
        private void SetValue<T>(string FullSettingPropertyName, T value, bool primarySettings)
        {
            string[] propIDs = FullSettingPropertyName.Split('.');
            string settingId = propIDs[0];
            string propName = propIDs[1];

            var isSettingValueChange = false;

            // Any property other than CurrentValue (such as Min, Max or Values) is set by rules,
            // not by the user. Change handling is switched off so the update does not trigger the
            // rules again in a loop.
            if (String.Compare(propName, "CurrentValue", true) != 0)
            {
                ///if the property is not current value then it is coming fromt the system we need to 
                ///turn the setting change off so we don't get an infinite loop.
                isSettingValueChange = true;
                _view.HandleSettingChanges(false);
            }
            
            DeviceDisplaySetting setting = _view.GetDeviceSetting(settingId, primarySettings);

            if (setting != null)
            {
                try
                {
                    if (typeof (T) == typeof (decimal))
                    {
                        // Decimals are stored rounded to one place, with midpoints rounded away
                        // from zero. Example: 4.25 is stored as 4.3, and -4.25 as -4.3.
                        decimal roundedValue = decimal.Round(Convert.ToDecimal(value), 1, MidpointRounding.AwayFromZero);

                        value = (T)(object)roundedValue;
                    }

                    setting.GetType().GetProperty(propName).SetValue(setting, value,
                                                                     BindingFlags.Default,
                                                                     null,
                                                                     null,
                                                                     null);
                }
                catch (System.Exception exc)
                {
                    Log.LogDebug("Error setting a display setting value.", exc, MethodInfo.GetCurrentMethod().DeclaringType);
                }

                ////we are passing the full setting in so the view can refresh the setting on the UI
                ////we need this because of the property changed method that auto updates the UI when an 
                ////internal display setting changes
                _view.UpdateDeviceSetting(setting, primarySettings);
               
            }

            // Change handling is turned back on only if this call turned it off. A caller that
            // disabled it itself keeps it disabled.
            if (isSettingValueChange)
            {
                ///this is a setting chagne so we need to reset flag that was set always to handle the change
                _view.HandleSettingChanges(true);
            }
        }

        private void SetListValues<T>(string FullSettingPropertyName, List<KeyValuePair<string, object>> values, bool primarySettings)
        {
            string[] propIDs = FullSettingPropertyName.Split('.');
            string settingId = propIDs[0];
            string propName = propIDs[1];

            // Only the "Values" property of a setting can be replaced as a list. Any other
            // property name does nothing.
            if (propName != "Values")
                return;

            DeviceDisplaySetting setting = _view.GetDeviceSetting(settingId, primarySettings);

            if (setting == null)
                return;

            // The current selection is kept before the list is rebuilt. It is put back only if a
            // new entry has the same value text, so a still-valid choice survives the new list.
            object originalValue = setting.CurrentValue;
            object originalValueRef = setting.CurrentValue;
            if (originalValue != null && originalValue.GetType() == typeof(KeyValuePair<string, object>))
            {
                originalValueRef = ((KeyValuePair<string, object>) (originalValue)).Value;
            }
 

            if (setting != null)
            {
                try
                {                    
                    setting.ClearValues();
                    setting.AddValue(values);

                    foreach (KeyValuePair<string, object> kpv in values)
                    {
                        if( originalValueRef != null && originalValueRef.ToString() == kpv.Value.ToString())
                        {
                            setting.CurrentValue =  originalValue;
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    Log.LogDebug("Error setting a display setting values.", exc, MethodInfo.GetCurrentMethod().DeclaringType);
                }
                
                _view.UpdateDeviceSetting(setting, primarySettings);
            }
        }

        private int GetCount(string fullSettingPropertyName)
        {
            int returnValue = 0;
            
            string[] propIDs = fullSettingPropertyName.Split('.');
            string settingId = propIDs[0];
            string propName = propIDs[1];

            // Only "Values" can be counted. Any other property gives 0.
            if (propName != "Values")
                return returnValue;

            DeviceDisplaySetting setting = _view.GetDeviceSetting(settingId, _view.PrimarySettingChagned);

            if (setting.Values != null)
                returnValue = setting.Values.Count;

            return returnValue;

        }

        #endregion


    }
}
