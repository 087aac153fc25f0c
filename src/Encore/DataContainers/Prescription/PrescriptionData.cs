/*
 * Holds the fields every prescription shares. Each subclass here only passes its fixed
 * PrescriptionTypes value to the base constructor, so a prescription's type follows from the class
 * that is instantiated.
 */
using System;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// What every prescription holds.
    /// </summary>
    public class PrescriptionData
    {
        public PrescriptionData(PrescriptionTypes prescriptionType)
        {
            PrescriptionType = prescriptionType;
            // A new prescription starts Active and with an empty EquipmentData. Because of this,
            // PrescriptionStore.Read can set Equipment fields on a fresh instance without a null
            // check.
            RxState = PrescriptionState.Active;
            Equipment = new EquipmentData();
        }

        public int ID { get; set; }

        public int PatientID { get; set; }

        /// <summary>
        /// When the prescription was issued, in UTC.
        /// </summary>
        public DateTime InteractionTime { get; set; }

        public PrescriptionState RxState { get; set; }

        public PrescriptionTypes PrescriptionType { get; set; }

        public EquipmentData Equipment { get; set; }
    }

    public class AccessoryPrescriptionData : PrescriptionData
    {
        public AccessoryPrescriptionData() : base(PrescriptionTypes.AccessoryPrescription)
        {
        }
    }

    public class HumidifierPrescriptionData : PrescriptionData
    {
        public HumidifierPrescriptionData() : base(PrescriptionTypes.HumidifierPrescription)
        {
        }
    }

    public class MaskPrescriptionData : PrescriptionData
    {
        public MaskPrescriptionData() : base(PrescriptionTypes.MaskPrescription)
        {
        }
    }
}
