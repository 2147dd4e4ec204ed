/*
 * Every handler is attached before Open is called on either port. The host sends S1F1 from its own
 * HSMSConnected event, and its SecondaryRcvd event sets the ManualResetEvent that Main waits on.
 * Main then closes the host before the equipment and returns 0 when the reply came within 30
 * seconds, 1 when it did not, and 2 when the licence check throws.
 */
using System;
using System.Threading;
using Ralvelix.RenraTec;

// Opens a passive (equipment) and an active (host) HSMS port on 127.0.0.1 at the port given on
// the command line, sends S1F1 W, answers it with S1F2 and prints every event.
// The library needs a licence key in the application's LicenseContext; this example supplies
// none, so it stops at the licence check.
static class Program
{
    static int Main(string[] args)
    {
        // Both ports use this one number: the passive side listens on it and the active side
        // connects to it, so one process talks to itself.
        int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 5000;
        try
        {
            SECSPort equipment = Open("EQP", eHSMS_CONNECT_MODE.PASSIVE, tcpPort);
            SECSPort host = Open("HOST", eHSMS_CONNECT_MODE.ACTIVE, tcpPort);
            var replied = new ManualResetEvent(false);
            equipment.StatusChanged += (type, transaction, error, text) =>
            {
                if (type != SECSEventType.PrimaryRcvd)
                    return;
                var list = new SECSItem(eSECS_FORMAT.LIST);
                list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "MDLN" });
                list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "1.0" });
                transaction.Secondary = new SECSMessage { Stream = 1, Function = 2, Root = list };
                // Reply copies the received primary's system bytes onto the S1F2, which is what
                // pairs it with the host's S1F1.
                equipment.Reply(transaction);
            };
            host.StatusChanged += (type, transaction, error, text) =>
            {
                if (type == SECSEventType.HSMSConnected)
                {
                    var s1f1 = new SECSTransaction();
                    s1f1.Primary = new SECSMessage { Stream = 1, Function = 1, WBit = true };
                    host.Send(s1f1);
                }
                else if (type == SECSEventType.SecondaryRcvd)
                    replied.Set();
            };
            equipment.Open();
            host.Open();
            bool done = replied.WaitOne(TimeSpan.FromSeconds(30));
            host.Close();
            equipment.Close();
            return done ? 0 : 1;
        }
        catch (Exception e) when (e is TypeInitializationException || e is System.ComponentModel.LicenseException)
        {
            // SECSPort's static constructor validates the licence, so a refused key arrives here
            // as a TypeInitializationException whose InnerException holds the licence message.
            Console.WriteLine("Stopped at the licence check: " + (e.InnerException ?? e).Message);
            return 2;
        }
    }

    static SECSPort Open(string name, eHSMS_CONNECT_MODE mode, int tcpPort)
    {
        var port = new SECSPort(name)
        {
            PortType = eSECS_PORT_TYPE.HSMS,
            HsmsParameters = new HSMSParameters
            {
                ConnectionMode = mode,
                LocalIP = "127.0.0.1",
                LocalPort = tcpPort,
                RemoteIP = "127.0.0.1",
                RemotePort = tcpPort,
                DeviceID = 1
            }
        };
        port.StatusChanged += (type, transaction, error, text) =>
        {
            // Secondary events print the reply, other events with a transaction print its primary,
            // and events without one print an empty message.
            SECSMessage message = transaction == null ? null : (type == SECSEventType.SecondaryRcvd || type == SECSEventType.SecondarySent ? transaction.Secondary : transaction.Primary);
            Console.WriteLine("{0}: {1} {2} {3}", name, type, error, message);
        };
        return port;
    }
}
