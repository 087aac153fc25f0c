using System;
using System.IO;

namespace EncoreLite.Infrastructure
{
    /// <summary>
    /// The program's settings.
    /// </summary>
    public static class Utilities
    {
        static Utilities()
        {
            TimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            DatabasePath = Path.Combine(AppContext.BaseDirectory, "EncoreLite", "EncoreLite.xml");
        }

        /// <summary>
        /// The offset of the program's time zone from UTC; stored times are UTC.
        /// </summary>
        public static TimeSpan TimeZoneOffset { get; set; }

        /// <summary>
        /// The database file; by default the one beside the assembly.
        /// </summary>
        public static string DatabasePath { get; set; }
    }
}
