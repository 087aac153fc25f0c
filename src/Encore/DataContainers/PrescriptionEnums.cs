namespace Encore.DataContainers
{
    /// <summary>
    /// Whether a stored prescription is current, or was replaced.
    /// </summary>
    public enum PrescriptionState
    {
        Active,
        Inactive
    }

    /// <summary>
    /// What a prescription is for.
    /// </summary>
    public enum PrescriptionTypes
    {
        AccessoryPrescription,
        HumidifierPrescription,
        MaskPrescription,
        DevicePrescription
    }

    /// <summary>
    /// The kind of therapy device.
    /// </summary>
    public enum DeviceCategory
    {
        Sleep,
        Vent
    }
}
