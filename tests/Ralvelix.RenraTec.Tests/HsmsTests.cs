/*
 * Runs SECSPorts in HSMS mode over loopback TCP and checks the connection life cycle through the
 * events the ports raise. Events queues every StatusChanged callback, so the test thread can wait,
 * with a timeout, for a given event type while the ports raise events on their own threads. The
 * main test goes through select, request and reply, T3, late and aborted replies, link tests,
 * separate and reconnection in order; each step relies on the state the previous one left.
 * FreePort, Port, Primary, List and Ascii are shared helpers, also imported by the other test
 * classes through a static using.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>Two SECSPorts over loopback: one passive (equipment), one active (host).</summary>
    public class HsmsTests : LicensedTest
    {
        /// <summary>
        /// Every test creates an Events before it opens the port, so the connect events are already
        /// queued.
        /// </summary>
        internal sealed class Events
        {
            /// <summary>
            /// Each event's text argument is dropped; only type, transaction and error are kept.
            /// </summary>
            private readonly BlockingCollection<(SECSEventType Type, SECSTransaction Transaction, SECSErrors Error)> queue =
                new BlockingCollection<(SECSEventType, SECSTransaction, SECSErrors)>();

            public Events(SECSPort port)
            {
                // The handler runs on the port's thread. BlockingCollection.Add is thread-safe, so
                // no lock is needed.
                port.StatusChanged += (type, transaction, error, text) => queue.Add((type, transaction, error));
            }

            /// <summary>Waits for the next event of the type, skipping others.</summary>
            public (SECSEventType Type, SECSTransaction Transaction, SECSErrors Error) Next(SECSEventType type, int seconds = 10)
            {
                (SECSEventType Type, SECSTransaction Transaction, SECSErrors Error) found = default;
                // The lambda stores each taken event in found before testing its type, so when Any
                // returns true, found holds the match. Events of other types are taken and lost.
                if (Any(e => (found = e).Type == type, seconds))
                    return found;
                throw new TimeoutException("no " + type + " event");
            }

            /// <summary>Takes events until one matches or the time is up.</summary>
            public bool Any(Func<(SECSEventType Type, SECSTransaction Transaction, SECSErrors Error), bool> match, int seconds)
            {
                DateTime until = DateTime.Now.AddSeconds(seconds);
                // The remaining time is worked out again on each pass, against one deadline. It is
                // clamped at zero because TryTake refuses a negative span. At zero, TryTake only
                // returns an event that is already queued.
                while (queue.TryTake(out var e, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                {
                    if (match(e))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free port. The port is released at once and
        /// stays free only until something else takes it.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static SECSPort Port(string name, eHSMS_CONNECT_MODE mode, int tcpPort, bool isHost, int t3 = 45, int linkTest = 0)
        {
            return new SECSPort(name)
            {
                PortType = eSECS_PORT_TYPE.HSMS,
                HsmsParameters = new HSMSParameters
                {
                    ConnectionMode = mode,
                    LocalIP = "127.0.0.1",
                    LocalPort = tcpPort,
                    RemoteIP = "127.0.0.1",
                    RemotePort = tcpPort,
                    DeviceID = 1,
                    T3 = t3,
                    T5 = 1,
                    LinkTest = linkTest,
                    IsHost = isHost
                }
            };
        }

        internal static SECSTransaction Primary(int stream, int function, bool wbit, SECSItem root = null)
        {
            var transaction = new SECSTransaction();
            // A null root gives a message with a header only.
            transaction.Primary = new SECSMessage { Stream = stream, Function = function, WBit = wbit, Root = root };
            return transaction;
        }

        internal static SECSItem List(params SECSItem[] children)
        {
            var list = new SECSItem(eSECS_FORMAT.LIST);
            foreach (var child in children)
                list.Add(child);
            return list;
        }

        internal static SECSItem Ascii(string text) => new SECSItem(eSECS_FORMAT.ASCII) { Value = text };

        [Fact]
        public void ConnectRetrySelectMessagesT3LinkTestSeparateAndReconnect()
        {
            // Each run gets its own TCP port, and the port names include it.
            int tcpPort = FreePort();
            var equipment = Port("EQP" + tcpPort, eHSMS_CONNECT_MODE.PASSIVE, tcpPort, false);
            // The 2 s T3 keeps the timeout step short, and link tests run every second.
            var host = Port("HOST" + tcpPort, eHSMS_CONNECT_MODE.ACTIVE, tcpPort, true, t3: 2, linkTest: 1);
            var eqpEvents = new Events(equipment);
            var hostEvents = new Events(host);
            // The third port is created now, so its events are already queued when it opens in
            // step 5.
            var again = Port("AGAIN" + tcpPort, eHSMS_CONNECT_MODE.ACTIVE, tcpPort, true);
            var againEvents = new Events(again);
            // The host starts first: it retries every T5 (1 s) until the equipment listens.
            host.Open();
            // The host is already trying to connect when the equipment starts listening.
            Thread.Sleep(300);
            equipment.Open();
            try
            {
                // 1. Select.req and Select.rsp went over the wire.
                hostEvents.Next(SECSEventType.HSMSConnected);
                eqpEvents.Next(SECSEventType.HSMSConnected);

                // 2. S1F1 W is answered with S1F2 <L <A "MDLN"> <A "1.0">>.
                host.Send(Primary(1, 1, true));
                var received = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                Assert.Equal(1, received.Primary.Stream);
                Assert.Equal(1, received.Primary.Function);
                Assert.True(received.Primary.WBit);
                // The received transaction carries its primary's system bytes, which the reply
                // must echo.
                Assert.Equal(received.Primary.SystemBytes, received.SystemBytes);
                received.Secondary = new SECSMessage { Stream = 1, Function = 2, Root = List(Ascii("MDLN"), Ascii("1.0")) };
                equipment.Reply(received);
                // PrimarySent must be queued before SecondaryRcvd: Next skips other events, so
                // waiting in the other order would throw away the reply event.
                var sent = hostEvents.Next(SECSEventType.PrimarySent).Transaction;
                var answered = hostEvents.Next(SECSEventType.SecondaryRcvd).Transaction;
                // The reply is attached to the host's own transaction object.
                Assert.Same(sent, answered);
                Assert.Equal(2, answered.Secondary.Function);
                Assert.Equal("MDLN", answered.Secondary.Root.Item(1).Value);
                Assert.Equal("1.0", answered.Secondary.Root.Item(2).Value);
                Assert.Equal(received.SystemBytes, answered.Secondary.SystemBytes);
                Assert.Equal(sent.SystemBytes, answered.Secondary.SystemBytes);

                // 3. A W-bit primary the equipment never answers ends in T3.
                var unanswered = Primary(1, 3, true);
                host.Send(unanswered);
                var late = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                // After T3 (2 s), the host raises an error on the same transaction object it sent.
                var timeout = hostEvents.Next(SECSEventType.Error);
                Assert.Equal(SECSErrors.T3TimeOut, timeout.Error);
                Assert.Same(unanswered, timeout.Transaction);
                // A reply after T3 matches nothing; a reply with function 0 aborts its primary.
                late.Secondary = new SECSMessage { Stream = 1, Function = 4 };
                equipment.Reply(late);
                // The late S1F4 finds no open transaction on the host, so it is reported as
                // unknown.
                Assert.Equal(SECSErrors.RcvdUnknownMessage, hostEvents.Next(SECSEventType.Error).Error);
                host.Send(Primary(1, 5, true));
                var aborted = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                aborted.Secondary = new SECSMessage { Stream = 1, Function = 0 };
                equipment.Reply(aborted);
                Assert.Equal(SECSErrors.RcvdAbortMessage, hostEvents.Next(SECSEventType.Error).Error);

                // 4. Link tests every second are answered: no T6 error follows.
                Assert.False(hostEvents.Any(e => e.Error == SECSErrors.T6TimeOut || e.Type == SECSEventType.HSMSDisconnected, 8));

                // 5. Close on the host sends Separate.req: the equipment disconnects.
                host.Close();
                // The host's Separate.req makes the equipment report a disconnect.
                eqpEvents.Next(SECSEventType.HSMSDisconnected);

                // The equipment listens again after the drop: a new host is selected.
                again.Open();
                try
                {
                    againEvents.Next(SECSEventType.HSMSConnected);
                    // The equipment raises a second HSMSConnected for the new host.
                    eqpEvents.Next(SECSEventType.HSMSConnected);
                }
                finally
                {
                    again.Close();
                }
            }
            finally
            {
                // These calls run even when an assertion fails, so no port is left listening or
                // connected. The host has already been closed in step 5.
                host.Close();
                equipment.Close();
            }
        }

        [Fact]
        public void APeerThatNeverSelectsIsDroppedAfterT7AndAHostIsAcceptedAfterIt()
        {
            int tcpPort = FreePort();
            var equipment = Port("EQP" + tcpPort, eHSMS_CONNECT_MODE.PASSIVE, tcpPort, false);
            // T7 is set on the parameters before Open; 2 s keeps the wait short.
            equipment.HsmsParameters.T7 = 2;
            var eqpEvents = new Events(equipment);
            var host = Port("HOST" + tcpPort, eHSMS_CONNECT_MODE.ACTIVE, tcpPort, true);
            var hostEvents = new Events(host);
            equipment.Open();
            TcpClient mute = null;
            try
            {
                // A bare TCP peer connects once the equipment listens, and never sends Select.req.
                for (int i = 0; mute == null; i++)
                {
                    // Connecting is retried every 100 ms. The filter passes the exception on at i
                    // = 50, so there are at most 51 attempts, about 5 s.
                    try { mute = new TcpClient("127.0.0.1", tcpPort); }
                    catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                }
                // The 10 s read timeout bounds the Read below if the equipment never drops the
                // socket.
                mute.ReceiveTimeout = 10000;
                // The error is followed by a disconnect, in that order.
                Assert.Equal(SECSErrors.T7TimeOut, eqpEvents.Next(SECSEventType.Error).Error);
                eqpEvents.Next(SECSEventType.HSMSDisconnected);
                // A read returning 0 bytes means the equipment closed the connection.
                Assert.Equal(0, mute.GetStream().Read(new byte[1], 0, 1));

                // After dropping the silent peer, the equipment accepts a proper host.
                host.Open();
                try
                {
                    hostEvents.Next(SECSEventType.HSMSConnected);
                    eqpEvents.Next(SECSEventType.HSMSConnected);
                }
                finally
                {
                    host.Close();
                }
            }
            finally
            {
                // mute is null if no connection attempt succeeded.
                mute?.Close();
                equipment.Close();
            }
        }

        [Fact]
        public void APortThatWasNeverOpenedClosesWithoutAnException()
        {
            new SECSPort("EQP").Close();
        }
    }
}
