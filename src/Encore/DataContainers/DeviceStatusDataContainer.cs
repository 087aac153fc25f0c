namespace Encore.DataContainers
{
    /// <summary>
    /// What a patient's device last reported of its therapy trial.
    /// </summary>
    public class DeviceStatusDataContainer
    {
        public int? TotalAutoIQTrialDays { get; set; }
    }
}
