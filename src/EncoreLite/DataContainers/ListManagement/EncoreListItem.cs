/*
 * Holds one pick-list entry: its id, display text, active flag and sort position. These are set
 * either through the four-argument constructor or through the properties after the empty
 * constructor.
 */
using System;

namespace EncoreLite.DataContainers.ListManagement
{
    /// <summary>
    /// An entry of a pick list on a screen.
    /// </summary>
    public class EncoreListItem
    {
        public EncoreListItem()
        {
        }

        public EncoreListItem(Guid dataId, string dataValue, bool active, int sortOrder)
        {
            DataID = dataId;
            DataValue = dataValue;
            Active = active;
            SortOrder = sortOrder;
        }

        public Guid DataID { get; set; }

        public string DataValue { get; set; }

        public bool Active { get; set; }

        public int SortOrder { get; set; }
    }
}
