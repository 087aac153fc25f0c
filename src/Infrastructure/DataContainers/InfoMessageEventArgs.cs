using System;

namespace Obtedex.EncoreBasic.Infrastructure.DataContainers
{
    /// <summary>
    /// Carries an info message to the screens that listen on <c>EventManager.DisplayInfoMessage</c>.
    /// </summary>
    public class InfoMessageEventArgs : EventArgs
    {
        public InfoMessageEventArgs(InfoMessageData infoMessage)
        {
            InfoMessage = infoMessage;
        }

        public InfoMessageData InfoMessage { get; private set; }
    }
}
