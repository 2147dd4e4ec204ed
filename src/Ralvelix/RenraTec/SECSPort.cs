/*
 * Open creates and starts the conversation handler before the session, so OnSessionEvent has a
 * handler to consult, and gives both the same logger named after the port. PortType picks an HSMS
 * or a SECS-I session. The events of either session enter OnSessionEvent and reach StatusChanged
 * only when HandleEvent returns true. Send and Reply link each message to its transaction before
 * handing it over, and Close stops whichever session exists, then the handler.
 */
using System.ComponentModel;
using App.Logging;
using Conversations;
using LicenseSupport;
using SecsConnection;
using SecsFormats;
using SecsHsmsClient;
using SecsLogging;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// A SECS port: HSMS over TCP or SECS-I over a serial line. Open starts the session and the
    /// S9Fx and conversation checks; every session event that passes the checks is raised as
    /// StatusChanged.
    /// </summary>
    [LicenseProvider(typeof(LicenseKeyProvider))]
    public class SECSPort
    {
        private readonly string name;
        private HsmsSession hsmsSession;
        private SecsSession secsSession;
        private ConversationHandler conversationHandler;

        /// <summary>Pads every ASCII item value with spaces to the item's Length.</summary>
        public static bool SetAsciiValueAutoFillSpace { get; set; }

        public event StatusChangedHandler StatusChanged;

        static SECSPort()
        {
            // A missing key throws here, so every later use of SECSPort fails with
            // TypeInitializationException.
            LicenseManager.Validate(typeof(SECSPort));
        }

        public SECSPort(string name)
        {
            this.name = name;
        }

        public eSECS_PORT_TYPE PortType { get; set; }
        public HSMSParameters HsmsParameters { get; set; } = new HSMSParameters();
        public SECS1Parameters Secs1Parameters { get; set; } = new SECS1Parameters();
        public bool IsS9FxCheck { get; set; }

        /// <summary>
        /// Reads the device id from the parameter set PortType selects; the other set is ignored.
        /// </summary>
        public short DeviceID => PortType == eSECS_PORT_TYPE.HSMS ? HsmsParameters.DeviceID : Secs1Parameters.DeviceID;

        internal SecsFormatBase Library { get; set; }

        public bool LoadLibrary(string path)
        {
            // The result replaces any earlier library even when null, so a failed load leaves
            // Library null and returns false.
            Library = SecsFormatBase.LoadFormat(path);
            return Library != null;
        }

        public void Open()
        {
            SecsLogConfigurator.GetInstance().AddLogEntry(new LogSettings { Name = name });
            log4net.ILog logger = log4net.LogManager.GetLogger("RenraTec", name);
            conversationHandler = new ConversationHandler(this);
            conversationHandler.SetLogger(logger);
            conversationHandler.Start();
            if (PortType == eSECS_PORT_TYPE.HSMS)
            {
                hsmsSession = new HsmsSession(HsmsParameters, name);
                hsmsSession.SetLogger(logger);
                hsmsSession.StatusChanged += OnSessionEvent;
                hsmsSession.Start();
            }
            else
            {
                secsSession = new SecsSession { Name = name };
                secsSession.SetSettings(Secs1Parameters);
                secsSession.SetLogger(logger);
                secsSession.MessageReceived += OnSessionEvent;
                secsSession.Start();
            }
        }

        public void Close()
        {
            // Each part is checked for null, so Close before Open only skips what was never
            // created.
            if (hsmsSession != null)
                hsmsSession.Stop();
            if (secsSession != null)
                secsSession.Shutdown();
            if (conversationHandler != null)
                conversationHandler.Stop();
        }

        public void Send(SECSTransaction transaction)
        {
            // Linking the primary to its transaction lets later events return that same object, as
            // the T3 error in ConversationTests does.
            transaction.Primary.Transaction = transaction;
            if (PortType == eSECS_PORT_TYPE.HSMS)
                hsmsSession.Send(transaction.Primary);
            else
                secsSession.EnqueueMessage(transaction.Primary);
        }

        /// <summary>Sends the transaction's Secondary as the answer to its Primary.</summary>
        public void Reply(SECSTransaction transaction)
        {
            SECSMessage reply = transaction.Secondary;
            reply.Transaction = transaction;
            // The reply takes the primary's system bytes, e.g. a primary with 7 is answered with
            // 7, and IsGenSysBytes is set false.
            reply.SystemBytes = transaction.SystemBytes;
            reply.IsGenSysBytes = false;
            if (PortType == eSECS_PORT_TYPE.HSMS)
                hsmsSession.SendDirect(reply);
            else
                secsSession.EnqueueMessage(reply);
        }

        private void OnSessionEvent(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text)
        {
            // A false from HandleEvent drops the event, so StatusChanged subscribers never see it.
            if (conversationHandler.HandleEvent(eventType, transaction, error))
                RaiseStatusChanged(eventType, transaction, error, text);
        }

        internal void RaiseStatusChanged(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text)
        {
            StatusChanged?.Invoke(eventType, transaction, error, text);
        }
    }
}
