using System.Collections.Generic;
using Encore.DataContainers.Prescription;

namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// The screen that shows the current device prescription, as its presenter sees it.
    /// </summary>
    public interface IDisplayDeviceRxView
    {
        /// <summary>
        /// The prescription the screen shows.
        /// </summary>
        DeviceRxData DeviceRx { get; }

        /// <summary>
        /// Shows a prescription with the display names and one filled definition per mode; all null clears it.
        /// </summary>
        void DisplayRx(IDictionary<string, string> translations, DeviceRxData deviceRx, IList<DeviceUIPrescriptionDefinition> definitions);

        void AllowAddEdit(bool allow);

        void AllowSend(bool allow);
    }
}
