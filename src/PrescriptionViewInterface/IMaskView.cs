using System.Collections.Generic;
using Encore.DataContainers.Prescription;
using EncoreLite.DataContainers.ListManagement;

namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// The mask prescription screen, as its presenter sees it.
    /// </summary>
    public interface IMaskView
    {
        IList<EncoreListItem> MaskModels { get; set; }

        void EnableAddingMask(bool enable);

        void SetMaskValues(MaskPrescriptionData maskPrescription);
    }
}
