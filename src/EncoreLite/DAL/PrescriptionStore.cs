/*
 * Stores prescriptions as elements under the database's prescriptions element, each marked with a
 * type and an Active or Inactive state. GetCurrent and IsCurrent select the Active elements of one
 * type through Current. Add can first deactivate those elements, then numbers the new element and
 * saves the whole file. Read and ToElement are the two directions of one mapping; for DeviceRxData
 * they also cover one settings element per DeviceRxSettings entry. Every public method loads the
 * file again, so what Add saves is seen by the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;

namespace EncoreLite.DAL
{
    /// <summary>
    /// The prescriptions of the patient in hand, as the database stores them.
    /// </summary>
    public static class PrescriptionStore
    {
        /// <summary>
        /// Returns the current prescriptions of the type of T, in the order they were saved.
        /// </summary>
        public static IList<T> GetCurrent<T>() where T : PrescriptionData, new()
        {
            var prescriptions = new List<T>();
            // A new T is made once to learn its PrescriptionType, then once per element, because
            // Read fills in the object it is given.
            foreach (XElement element in Current(Database.Load(), new T().PrescriptionType))
            {
                prescriptions.Add(Read(element, new T()));
            }

            return prescriptions;
        }

        /// <summary>
        /// Whether the newest current prescription of its type holds just what this one holds.
        /// </summary>
        public static bool IsCurrent(PrescriptionData prescription)
        {
            // Only the last Active element of this type is compared, since Add appends new
            // elements at the end. An older Active element that matches still gives false.
            XElement current = Current(Database.Load(), prescription.PrescriptionType).LastOrDefault();
            if (current == null)
            {
                return false;
            }

            XElement candidate = ToElement(prescription);
            // The candidate takes the stored id because the caller's ID may differ. DeepEquals
            // also compares attributes in order, so a different time, serial number or setting
            // value gives false.
            candidate.SetAttributeValue("id", current.Attribute("id").Value);
            return XNode.DeepEquals(current, candidate);
        }

        /// <summary>
        /// Stores a prescription under the next id. With replaceCurrent, the current prescriptions of its type
        /// are made inactive first.
        /// </summary>
        public static void Add(PrescriptionData prescription, bool replaceCurrent)
        {
            XDocument database = Database.Load();
            if (replaceCurrent)
            {
                foreach (XElement current in Current(database, prescription.PrescriptionType))
                {
                    // Replaced prescriptions stay in the file, marked Inactive. They change only
                    // in memory until the Save below.
                    current.SetAttributeValue("state", PrescriptionState.Inactive);
                }
            }

            XElement prescriptions = database.Root.Element("prescriptions");
            // The new ID is one more than the largest stored id, counting inactive elements too.
            // With no prescriptions, DefaultIfEmpty gives 0, so the first ID is 1; stored ids 1, 2
            // and 5 give 6. The caller's object receives the new ID.
            prescription.ID = prescriptions.Elements().Select(e => (int)e.Attribute("id")).DefaultIfEmpty().Max() + 1;
            prescriptions.Add(ToElement(prescription));
            Database.Save(database);
        }

        private static IEnumerable<XElement> Current(XDocument database, PrescriptionTypes prescriptionType)
        {
            // ToList fixes the matches at call time, so the state changes Add makes do not alter
            // the sequence being looped over.
            return database.Root.Element("prescriptions").Elements()
                .Where(e => (string)e.Attribute("type") == prescriptionType.ToString() && (string)e.Attribute("state") == PrescriptionState.Active.ToString())
                .ToList();
        }

        private static T Read<T>(XElement element, T prescription) where T : PrescriptionData
        {
            prescription.ID = (int)element.Attribute("id");
            prescription.PatientID = (int)element.Attribute("patient");
            // The text is the "s" form that ToElement writes, with no zone, so Kind is Unspecified
            // and fractions of a second are lost on the round trip.
            prescription.InteractionTime = DateTime.Parse((string)element.Attribute("time"), CultureInfo.InvariantCulture);
            prescription.Equipment.EquipmentGuid = (Guid)element.Attribute("equipment");
            prescription.Equipment.SerialNumber = (string)element.Attribute("serialNumber");

            var device = prescription as DeviceRxData;
            if (device != null)
            {
                device.Device = (string)element.Attribute("device");
                // An absent circuitType reads as an empty string, while device and modelNumber
                // stay null. ToElement omits any of these attributes when its value is null.
                device.CircuitType = (string)element.Attribute("circuitType") ?? string.Empty;
                device.ModelNumber = (string)element.Attribute("modelNumber");

                foreach (XElement entry in element.Elements("settings"))
                {
                    // Each settings element becomes one entry, and the index that
                    // CreatePrescription returns addresses that entry in DeviceRxSettings.
                    int index = device.CreatePrescription();
                    foreach (XElement setting in entry.Elements())
                    {
                        string id = (string)setting.Attribute("id");
                        // ToElement writes ValueType's text, its full name such as System.Decimal,
                        // which Type.GetType resolves here.
                        Type valueType = Type.GetType((string)setting.Attribute("type"));
                        string text = (string)setting.Attribute("value");
                        // Empty text stands for null, because Convert.ToString writes "" for a
                        // null value. Other text converts with the invariant culture, so "12.5"
                        // with System.Decimal gives 12.5m.
                        object value = text.Length == 0 ? null : Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
                        device.DeviceRxSettings[index].Add(id, new DeviceRxSetting(id, valueType, value));
                    }
                }
            }

            return prescription;
        }

        private static XElement ToElement(PrescriptionData prescription)
        {
            // Attributes are built in this fixed order, which IsCurrent's DeepEquals comparison
            // relies on.
            var element = new XElement("prescription",
                new XAttribute("id", prescription.ID),
                new XAttribute("type", prescription.PrescriptionType),
                new XAttribute("state", prescription.RxState),
                new XAttribute("patient", prescription.PatientID),
                new XAttribute("time", prescription.InteractionTime.ToString("s", CultureInfo.InvariantCulture)),
                new XAttribute("equipment", prescription.Equipment.EquipmentGuid));
            // SetAttributeValue with a null serial number adds no attribute, whereas the
            // XAttribute constructor used above would throw on null.
            element.SetAttributeValue("serialNumber", prescription.Equipment.SerialNumber);

            var device = prescription as DeviceRxData;
            if (device != null)
            {
                element.SetAttributeValue("device", device.Device);
                element.SetAttributeValue("circuitType", device.CircuitType);
                element.SetAttributeValue("modelNumber", device.ModelNumber);

                foreach (IDictionary<string, DeviceRxSetting> entry in device.DeviceRxSettings)
                {
                    // Writing one settings element per entry, in list order, lets Read rebuild the
                    // entries in the same order and at the same indexes.
                    element.Add(new XElement("settings", entry.Values.Select(s => new XElement("setting",
                        new XAttribute("id", s.Id),
                        new XAttribute("type", s.ValueType),
                        new XAttribute("value", Convert.ToString(s.CurrentValue, CultureInfo.InvariantCulture))))));
                }
            }

            return element;
        }
    }
}
