/*
 * Holds the delegate types used for the SECS driver's events. The static constructor validates the
 * license through LicenseManager and the attributed provider when the class is initialized.
 */
using System.ComponentModel;

namespace Support
{
    [System.ComponentModel.LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    internal class LicenseHolder 
    {
        static LicenseHolder()
        {
            LicenseManager.Validate(typeof(LicenseHolder));
        }

        internal delegate void MessageLoggedHandler(string message);
        /// <summary>
        /// isSecondary is true when SendSecondary raises the event and false when SendPrimary does.
        /// </summary>
        internal delegate void MessageSentHandler(bool isSecondary, Ralvelix.RenraTec.SECSMessage message);
        /// <summary>
        /// transaction is null for control-frame and worker-loop errors, and set for send errors.
        /// </summary>
        internal delegate void SecsEventHandler(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction, string text);
        internal delegate void MessageReceivedHandler(Ralvelix.RenraTec.SECSMessage message);
        internal delegate void FragmentReceivedHandler(SecsMessages.MessageFragment fragment);
        internal delegate void ErrorHandler(string text);
        internal delegate void ReadFailedHandler(string text);
        internal delegate void Secs1EventHandler(SecsEvents.Secs1EventArgs e);
    }
}
