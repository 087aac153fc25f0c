using System;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// Values shared by the screens.
    /// </summary>
    public static class ViewUtilities
    {
        /// <summary>
        /// The earliest therapy date the program takes.
        /// </summary>
        public static readonly DateTime MIN_ENCORE_DATE = new DateTime(2000, 1, 1);

        /// <summary>
        /// The latest therapy date the program takes.
        /// </summary>
        public static readonly DateTime MAX_ENCORE_DATE = new DateTime(2099, 12, 31);
    }
}
