/*
 * Drives the mask presenter from the console, with Program itself as its view, against a temp copy
 * of the database. It lists the masks the presenter puts into MaskModels, saves a prescription for
 * one of them, and then asks for one back. View callbacks and raised messages are printed as they
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Encore.DataContainers.Prescription;
using EncoreLite.DataContainers.ListManagement;
using EncoreLite.Infrastructure;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Obtedex.EncoreBasic.PrescriptionPresenter;
using Obtedex.EncoreBasic.PrescriptionViewInterface;

namespace Example
{
    /// <summary>
    /// Uses the mask screen's presenter as the screen would, on a temp copy of the database: lists the masks,
    /// saves a mask prescription, reads it back, and prints the messages EventManager raises.
    /// </summary>
    public class Program : IMaskView
    {
        public IList<EncoreListItem> MaskModels { get; set; }

        public void EnableAddingMask(bool enable)
        {
            Console.WriteLine("Adding a mask enabled: " + enable);
        }

        public void SetMaskValues(MaskPrescriptionData maskPrescription)
        {
            Console.WriteLine("Current mask: " + maskPrescription.Equipment.Description + ", issued on " + maskPrescription.InteractionTime);
        }

        public static void Main()
        {
            Utilities.DatabasePath = Path.Combine(Path.GetTempPath(), "EncoreLite-example.xml");
            // Passing true overwrites a copy left by an earlier run, and the copy shipped beside
            // the program is never written to.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EncoreLite", "EncoreLite.xml"), Utilities.DatabasePath, true);
            // Subscribed before the presenter is built, so messages from every later call get
            // printed.
            EventManager.DisplayInfoMessage += (sender, e) => Console.WriteLine("Message: " + e.InfoMessage.InfoText);

            var view = new Program();
            var presenter = new MaskPresenter(view);

            presenter.PopulateMaskList();
            foreach (EncoreListItem mask in view.MaskModels)
            {
                Console.WriteLine("  " + mask.DataValue);
            }

            // One hour back in UTC, so the issued-on time is not later than the present.
            var prescription = new MaskPrescriptionData { InteractionTime = DateTime.UtcNow.AddHours(-1) };
            // Index 1 takes the second listed mask, so at least two masks must be listed.
            prescription.Equipment.EquipmentGuid = view.MaskModels[1].DataID;
            presenter.SaveMaskPrescription(prescription, false);

            presenter.GetMaskPrescription(Guid.Empty);
            File.Delete(Utilities.DatabasePath);
        }
    }
}
