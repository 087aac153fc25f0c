using System.Collections.Generic;
using Encore.DataContainers.Prescription;
using EncoreLite.DataContainers.ListManagement;

namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// The humidifier prescription screen, as its presenter sees it.
    /// </summary>
    public interface IHumidifierView
    {
        IList<EncoreListItem> HumidifierModels { get; set; }

        void EnableAddingHumidifier(bool enable);

        void SetHumidifierValues(HumidifierPrescriptionData humidifierPrescription);
    }
}
