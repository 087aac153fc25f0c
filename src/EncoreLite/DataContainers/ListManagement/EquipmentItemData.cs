using System;

namespace EncoreLite.DataContainers.ListManagement
{
    /// <summary>
    /// An entry of one of the equipment lists of the database.
    /// </summary>
    public class EquipmentItemData
    {
        public Guid EquipmentGuid { get; set; }

        public string Description { get; set; }

        public bool Active { get; set; }

        public int SortOrder { get; set; }
    }

    public class AccessoryData : EquipmentItemData
    {
    }

    public class HumidifierData : EquipmentItemData
    {
    }

    public class MaskData : EquipmentItemData
    {
    }

    /// <summary>
    /// An entry of the device list of the database.
    /// </summary>
    public class DeviceData
    {
        public string DeviceCode { get; set; }

        public bool SupportedInCountry { get; set; }
    }
}
