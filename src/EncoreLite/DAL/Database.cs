using System.Xml.Linq;
using EncoreLite.Infrastructure;

namespace EncoreLite.DAL
{
    /// <summary>
    /// The database: one XML file at <see cref="Utilities.DatabasePath"/>. It is read anew on every call, so what
    /// is saved is seen at once, and after a restart.
    /// </summary>
    internal static class Database
    {
        public static XDocument Load()
        {
            return XDocument.Load(Utilities.DatabasePath);
        }

        public static void Save(XDocument database)
        {
            database.Save(Utilities.DatabasePath);
        }
    }
}
