using System.Collections.Generic;
using System.Data;
using EncoreLite.DataContainers.ListManagement;

namespace Obtedex.EncoreBasic.PrescriptionViewInterface
{
    /// <summary>
    /// The accessory prescription screen, as its presenter sees it.
    /// </summary>
    public interface IAccessoryView
    {
        /// <summary>
        /// The accessories to choose from.
        /// </summary>
        IList<EncoreListItem> AccessoryItems { get; set; }

        /// <summary>
        /// The grid of the current accessory prescriptions.
        /// </summary>
        DataView AccessoryDataView { get; set; }

        void EnableAddingAnAccessory(bool enable);
    }
}
