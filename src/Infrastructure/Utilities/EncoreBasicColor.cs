/*
 * Static readonly colours that the screens share. PresenterUtilities pairs the error and the
 * success fore and back colours into info messages, so every such message uses the same two
 * schemes.
 */
using System.Drawing;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// The colours of the program's screens.
    /// </summary>
    public static class EncoreBasicColor
    {
        public static readonly Color ErrorForeColor = Color.White;

        public static readonly Color ErrorBackColor = Color.FromArgb(192, 0, 0);

        public static readonly Color SuccessForeColor = Color.White;

        public static readonly Color SuccessBackColor = Color.FromArgb(0, 128, 0);

        public static readonly Color UIValidationError = Color.FromArgb(255, 255, 128);

        public static readonly Color Solstice = Color.FromArgb(0, 84, 147);

        public static readonly Color TransparentColor = Color.Transparent;
    }
}
