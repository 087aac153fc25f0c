namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// What the presentation rules of a device definition call to read and change the settings on the screen.
    /// A name is "Setting.Property", such as "MaxPressure.CurrentValue".
    /// </summary>
    public interface IDeviceRxPresentationRuleHandler
    {
        string GetStringValue(string fullSettingPropertyName);

        decimal GetDecimalValue(string fullSettingPropertyName);

        int GetIntegerValue(string fullSettingPropertyName);

        bool GetBooleanValue(string fullSettingPropertyName);

        void SetStringValue(string fullSettingPropertyName, string value);

        void SetDecimalValue(string fullSettingPropertyName, decimal value);

        void SetIntegerValue(string fullSettingPropertyName, int value);

        void SetBooleanValue(string fullSettingPropertyName, bool value);

        void SetSaveAble(bool saveable);

        void RunRule(string ruleID);
    }
}
