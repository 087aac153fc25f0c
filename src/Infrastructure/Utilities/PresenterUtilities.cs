/*
 * Builds InfoMessageData for the info pane, pairing the given text, passed through unchanged even
 * when null, with the error or the success colours of EncoreBasicColor. The result can be wrapped
 * in InfoMessageEventArgs and sent through EventManager.RaiseDisplayInfoMessage.
 */
using Obtedex.EncoreBasic.Infrastructure.DataContainers;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// Builds the info messages that presenters raise.
    /// </summary>
    public static class PresenterUtilities
    {
        public static InfoMessageData CreateErrorMessage(string text)
        {
            return new InfoMessageData { InfoText = text, InfoForeColor = EncoreBasicColor.ErrorForeColor, InfoBackColor = EncoreBasicColor.ErrorBackColor };
        }

        public static InfoMessageData CreateSuccessMessage(string text)
        {
            return new InfoMessageData { InfoText = text, InfoForeColor = EncoreBasicColor.SuccessForeColor, InfoBackColor = EncoreBasicColor.SuccessBackColor };
        }
    }
}
