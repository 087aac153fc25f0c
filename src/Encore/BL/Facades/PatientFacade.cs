using System.Linq;
using EncoreLite.DAL;
using EncoreLite.DataContainers;

namespace Encore.BL.Facades
{
    /// <summary>
    /// The business facade of the patient in hand.
    /// </summary>
    public class PatientFacade
    {
        /// <summary>
        /// The days of an AutoIQ trial.
        /// </summary>
        private const int AUTOIQ_TRIAL_DAYS = 30;

        public static PatientFacade Factory()
        {
            return new PatientFacade();
        }

        /// <summary>
        /// Whether the patient's device, as last read, is still within its AutoIQ trial.
        /// </summary>
        public bool IsPatientStuckInAutoIQTrial(int patientId)
        {
            DeviceDownloadData download = DeviceDownloadList.Factory().LastOrDefault();
            return download != null && download.AutoIQTrialDays.HasValue && download.AutoIQTrialDays < AUTOIQ_TRIAL_DAYS;
        }
    }
}
