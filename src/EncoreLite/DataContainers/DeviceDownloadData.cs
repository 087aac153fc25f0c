using System;
using System.Collections.Generic;

namespace EncoreLite.DataContainers
{
    /// <summary>
    /// What a patient's device reported when it was read.
    /// </summary>
    public class DeviceDownloadData
    {
        public string SerialNumber { get; set; }

        public string DeviceCode { get; set; }

        public decimal Firmware { get; set; }

        public IList<string> Features { get; set; }

        public int? AutoIQTrialDays { get; set; }

        public DateTime DownloadTime { get; set; }
    }
}
