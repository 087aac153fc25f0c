using System;
using Obtedex.EncoreBasic.Infrastructure.DataContainers;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// Events that the presenters raise and the program's main screen subscribes to.
    /// </summary>
    public static class EventManager
    {
        /// <summary>
        /// A message for the info pane.
        /// </summary>
        public static event EventHandler<InfoMessageEventArgs> DisplayInfoMessage;

        /// <summary>
        /// Whether the patient's device is stuck in its AutoIQ trial, so the screen shows or hides its tabs.
        /// </summary>
        public static event EventHandler<bool> DisplayStuckInAutoIQ;

        public static void RaiseDisplayInfoMessage(object sender, InfoMessageEventArgs e)
        {
            var handler = DisplayInfoMessage;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void RaiseDisplayStuckInAutoIQ(object sender, bool stuckInAutoIQ)
        {
            var handler = DisplayStuckInAutoIQ;
            if (handler != null)
            {
                handler(sender, stuckInAutoIQ);
            }
        }
    }
}
