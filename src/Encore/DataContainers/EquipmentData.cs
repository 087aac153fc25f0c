using System;

namespace Encore.DataContainers
{
    /// <summary>
    /// The piece of equipment a prescription is for.
    /// </summary>
    public class EquipmentData
    {
        public int ID { get; set; }

        /// <summary>
        /// The item of the equipment list that was chosen; Guid.Empty while none is.
        /// </summary>
        public Guid EquipmentGuid { get; set; }

        public string Description { get; set; }

        public string SerialNumber { get; set; }
    }
}
