/*
 * Builds the equipment, device and download lists from the XML database. Each Factory loads the
 * file again and reads the child elements of one named element under the root. The three equipment
 * lists share EquipmentList.Load, which maps the id, description, active and sortOrder attributes
 * onto the item type. DeviceList and DeviceDownloadList map their own attributes. Nothing is
 * cached, so each call reflects the file as it is at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using EncoreLite.DataContainers;
using EncoreLite.DataContainers.ListManagement;

namespace EncoreLite.DAL
{
    /// <summary>
    /// One of the equipment lists of the database, in the order it is stored.
    /// </summary>
    public class EquipmentList<T> : List<T> where T : EquipmentItemData, new()
    {
        protected static TList Load<TList>(string listName) where TList : EquipmentList<T>, new()
        {
            var list = new TList();
            // A missing list element throws a NullReferenceException. A missing id, active or
            // sortOrder attribute makes its non-nullable cast throw, while a missing description
            // becomes null.
            foreach (XElement item in Database.Load().Root.Element(listName).Elements())
            {
                list.Add(new T
                {
                    EquipmentGuid = (Guid)item.Attribute("id"),
                    Description = (string)item.Attribute("description"),
                    Active = (bool)item.Attribute("active"),
                    SortOrder = (int)item.Attribute("sortOrder")
                });
            }

            return list;
        }
    }

    public class AccessoryList : EquipmentList<AccessoryData>
    {
        public static AccessoryList Factory()
        {
            return Load<AccessoryList>("accessories");
        }
    }

    public class HumidifierList : EquipmentList<HumidifierData>
    {
        public static HumidifierList Factory()
        {
            return Load<HumidifierList>("humidifiers");
        }
    }

    public class MaskList : EquipmentList<MaskData>
    {
        public static MaskList Factory()
        {
            return Load<MaskList>("masks");
        }
    }

    /// <summary>
    /// The devices the program knows, and whether each is sold in this country.
    /// </summary>
    public class DeviceList : List<DeviceData>
    {
        public static DeviceList Factory()
        {
            var list = new DeviceList();
            foreach (XElement device in Database.Load().Root.Element("devices").Elements())
            {
                list.Add(new DeviceData { DeviceCode = (string)device.Attribute("code"), SupportedInCountry = (bool)device.Attribute("supportedInCountry") });
            }

            return list;
        }
    }

    /// <summary>
    /// What the patient's devices reported when they were read, oldest first.
    /// </summary>
    public class DeviceDownloadList : List<DeviceDownloadData>
    {
        public static DeviceDownloadList Factory()
        {
            var list = new DeviceDownloadList();
            // Sorting by the time attribute puts the newest download last, whatever order the file
            // holds them in. OrderBy is stable, so downloads with equal times keep their file
            // order.
            foreach (XElement download in Database.Load().Root.Element("downloads").Elements().OrderBy(d => (DateTime)d.Attribute("time")))
            {
                list.Add(new DeviceDownloadData
                {
                    SerialNumber = (string)download.Attribute("serialNumber"),
                    DeviceCode = (string)download.Attribute("device"),
                    Firmware = decimal.Parse((string)download.Attribute("firmware"), CultureInfo.InvariantCulture),
                    Features = ((string)download.Attribute("features") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                    AutoIQTrialDays = (int?)download.Attribute("autoIQTrialDays"),
                    DownloadTime = (DateTime)download.Attribute("time")
                });
            }

            return list;
        }
    }
}
