/*
 * Each test opens its own equipment and host pair on a free TCP port with S9Fx checking on, and
 * reads their events through the Events helper in the order it asserts them. The first test loads
 * a library written to a temporary file. It then walks the equipment through a normal reply, the
 * S9F1, S9F3, S9F5 and S9F7 rejections and a T3 timeout. The second test gives the equipment an
 * in-memory store and lets two accepted conversations expire. Both close their ports in finally
 * blocks, so a failed assertion still releases the TCP port.
 */
using System.IO;
using System.Linq;
using SecsTransactionStore;
using Xunit;
using static Ralvelix.RenraTec.Tests.HsmsTests;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>S9Fx checks, default replies and conversation timeouts between an HSMS host and equipment.</summary>
    public class ConversationTests : LicensedTest
    {
        /// <summary>
        /// Builds a W-bit primary and its secondary with the next function, named after the
        /// primary, e.g. (2, 41) gives S2F41 W and S2F42 named "S2F41"; missing roots leave
        /// header-only messages.
        /// </summary>
        private static SECSTransaction Definition(int stream, int function, SECSItem primaryRoot = null, SECSItem secondaryRoot = null)
        {
            var transaction = new SECSTransaction(string.Format("S{0}F{1}", stream, function), "");
            transaction.Primary = new SECSMessage { Stream = stream, Function = function, WBit = true, Root = primaryRoot };
            transaction.Secondary = new SECSMessage { Stream = stream, Function = function + 1, Root = secondaryRoot };
            return transaction;
        }

        private static (SECSPort Host, SECSPort Equipment, Events HostEvents, Events EqpEvents) Open(string name)
        {
            // A fresh port for each pair, whose number is also appended to both names, e.g.
            // "S9EQP5123".
            int tcpPort = FreePort();
            var equipment = Port(name + "EQP" + tcpPort, eHSMS_CONNECT_MODE.PASSIVE, tcpPort, false);
            var host = Port(name + "HOST" + tcpPort, eHSMS_CONNECT_MODE.ACTIVE, tcpPort, true);
            equipment.IsS9FxCheck = true;
            host.IsS9FxCheck = true;
            return (host, equipment, new Events(host), new Events(equipment));
        }

        [Fact]
        public void EquipmentChecksS9FxAndAttachesTheLibrarysReply()
        {
            // 1. A library saved by the project's own store loads through LoadLibrary.
            string path = Path.GetTempFileName();
            var store = new TransactionStore("library", "S1F1 only");
            store.WriteTransaction(Definition(1, 1));
            // This call is what puts the S1F1 definition into the file, since LoadLibrary then
            // reads it back.
            store.ClearTransaction(path);
            var (host, equipment, hostEvents, eqpEvents) = Open("S9");
            // A 2-second T3 makes the equipment's unanswered S1F1 at the end time out quickly.
            equipment.HsmsParameters.T3 = 2;
            Assert.True(equipment.LoadLibrary(path));
            Assert.True(host.LoadLibrary(path));
            Assert.Equal(2, equipment.Library.ReadTransaction("S1F1").Secondary.Function);
            equipment.Open();
            host.Open();
            try
            {
                hostEvents.Next(SECSEventType.HSMSConnected);
                eqpEvents.Next(SECSEventType.HSMSConnected);

                // 3. A W-bit S1F1 arrives with the library's S1F2 attached.
                host.Send(Primary(1, 1, true));
                // The received transaction already carries the library's S1F2 as Secondary, so
                // Reply sends it unchanged.
                var s1f1 = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                Assert.Equal(1, s1f1.Secondary.Stream);
                Assert.Equal(2, s1f1.Secondary.Function);
                equipment.Reply(s1f1);
                hostEvents.Next(SECSEventType.SecondaryRcvd);

                // 2. Wrong device id: S9F1 with the received header; unknown stream: S9F3;
                // unknown function: S9F5. 5. The host raises each S9 message as it came.
                host.HsmsParameters.DeviceID = 2;
                var wrongDevice = Primary(1, 1, false);
                host.Send(wrongDevice);
                Assert.Equal(SECSErrors.UnrecognizedDeviceID, eqpEvents.Next(SECSEventType.Error).Error);
                var s9f1 = hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary;
                Assert.Equal(9, s9f1.Stream);
                Assert.Equal(1, s9f1.Function);
                var header = (byte[])s9f1.Root.Value;
                // The S9F1 body is the rejected message's 10-byte header: device id 2 in bytes 0
                // and 1, stream 1 with the W-bit clear, function 1, two zero type bytes, then the
                // four system bytes.
                Assert.Equal(new byte[] { 0, 2, 1, 1, 0, 0 }, new[] { header[0], header[1], header[2], header[3], header[4], header[5] });
                // The system bytes are big-endian, e.g. 0x00000105 arrives as 0, 0, 1, 5.
                Assert.Equal(wrongDevice.SystemBytes, (long)(header[6] << 24 | header[7] << 16 | header[8] << 8 | header[9]));
                // Restored so the later messages pass the device check.
                host.HsmsParameters.DeviceID = 1;

                // The library holds only S1F1, so stream 2 is unknown and the host receives S9F3.
                host.Send(Primary(2, 13, false));
                Assert.Equal(SECSErrors.UnrecognizedStreamType, eqpEvents.Next(SECSEventType.Error).Error);
                Assert.Equal(3, hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);

                // Stream 1 is known but function 3 is not, giving S9F5.
                host.Send(Primary(1, 3, false));
                Assert.Equal(SECSErrors.UnrecognizedFunctionType, eqpEvents.Next(SECSEventType.Error).Error);
                Assert.Equal(5, hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);

                // A body the library's S1F1 does not define: S9F7.
                host.Send(Primary(1, 1, false, Ascii("unexpected")));
                Assert.Equal(SECSErrors.IllegalData, eqpEvents.Next(SECSEventType.Error).Error);
                Assert.Equal(7, hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);
                // The rejected message never reaches the equipment as a primary.
                Assert.False(eqpEvents.Any(e => e.Type == SECSEventType.PrimaryRcvd, 1));
                // A later S1F1 definition with a body is tried after the first one without.
                equipment.Library.WriteTransaction(Definition(1, 1, List()));
                // The empty-list body matches the newly added definition, so this one is raised.
                host.Send(Primary(1, 1, false, List()));
                Assert.Equal(1, eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);

                // The equipment's own W-bit primary left unanswered: T3, reported by S9F9.
                var unanswered = Primary(1, 1, true);
                // The host receives this W-bit S1F1 but the test never replies, so the equipment's
                // T3 runs out.
                equipment.Send(unanswered);
                Assert.Equal(1, hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);
                var t3 = eqpEvents.Next(SECSEventType.Error);
                Assert.Equal(SECSErrors.T3TimeOut, t3.Error);
                // The error carries the very transaction passed to Send.
                Assert.Same(unanswered, t3.Transaction);
                Assert.Equal(9, hostEvents.Next(SECSEventType.PrimaryRcvd).Transaction.Primary.Function);
            }
            finally
            {
                host.Close();
                equipment.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void AcceptedSetWithoutFollowUpTimesOutAfter45Seconds()
        {
            // Built through the store's own methods: a saved file loses its item trees (hidden
            // element names), and S9F9 needs its two items.
            var store = new TransactionStore("library", "");
            store.WriteTransaction(Definition(2, 15));
            store.WriteTransaction(Definition(2, 41));
            var s9f9 = Definition(9, 9, List(Ascii(""), Ascii("")));
            // Without the W-bit, the equipment's S9F9 expects no reply from the host.
            s9f9.Primary.WBit = false;
            store.WriteTransaction(s9f9);
            var (host, equipment, hostEvents, eqpEvents) = Open("SET");
            equipment.Library = store;
            equipment.Open();
            host.Open();
            try
            {
                hostEvents.Next(SECSEventType.HSMSConnected);
                host.Send(Primary(2, 15, true));
                var set = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                // A zero code accepts the set, opening a conversation whose follow-up, named
                // "S2F18" in the later S9F9, never arrives.
                set.Secondary = new SECSMessage { Stream = 2, Function = 16, Root = new SECSItem(eSECS_FORMAT.BINARY) { Value = (byte)0 } };
                equipment.Reply(set);
                hostEvents.Next(SECSEventType.SecondaryRcvd);
                // An S2F42 whose HCACK (item 1) is 4, done later by an event, waits for S6F11.
                host.Send(Primary(2, 41, true));
                var command = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                command.Secondary = new SECSMessage { Stream = 2, Function = 42, Root = List(new SECSItem(eSECS_FORMAT.BINARY) { Value = (byte)4 }, List()) };
                equipment.Reply(command);
                hostEvents.Next(SECSEventType.SecondaryRcvd);

                var reports = new[] { hostEvents.Next(SECSEventType.PrimaryRcvd, 55), hostEvents.Next(SECSEventType.PrimaryRcvd, 5) }.Select(e => e.Transaction.Primary);
                Assert.All(reports, report => Assert.Equal((9, 9), (report.Stream, report.Function)));
                // Each S9F9 names its missing follow-up in item 1; the names are sorted before
                // comparing, so arrival order does not matter.
                Assert.Equal(new[] { "S2F18", "S6F11" }, reports.Select(report => (string)report.Root.Item(1).Value).OrderBy(keys => keys));
                var timeouts = new[] { eqpEvents.Next(SECSEventType.Error, 5), eqpEvents.Next(SECSEventType.Error, 5) };
                Assert.All(timeouts, timeout => Assert.Equal(SECSErrors.ConversationTimeout, timeout.Error));
                // Each timeout carries the transaction of its own conversation, the S2F15 set and
                // the S2F41 command.
                Assert.Contains(timeouts, timeout => timeout.Transaction == set);
                Assert.Contains(timeouts, timeout => timeout.Transaction == command);
            }
            finally
            {
                host.Close();
                equipment.Close();
            }
        }
    }
}
