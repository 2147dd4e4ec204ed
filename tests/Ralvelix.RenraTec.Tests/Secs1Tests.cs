/*
 * Runs SECS-I SECSPorts over a pseudo-terminal pair created by socat. The first test joins a host
 * port to an equipment port; the second drives the equipment from a raw SerialPort that plays the
 * other end byte by byte. Line creates the pair in a fresh temp folder and waits for both links;
 * Dispose kills socat and removes the folder, so each test works inside a using block. The raw
 * test checks block framing and checksum, the ENQ/EOT/ACK/NAK handshake, the retry limit,
 * rejection of a bad checksum and T1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;
using static Ralvelix.RenraTec.Tests.HsmsTests;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>Two SECS-I SECSPorts, HOST and EQP, on the two ends of a socat pty pair.</summary>
    public class Secs1Tests : LicensedTest
    {
        private sealed class Line : IDisposable
        {
            private readonly Process socat;
            /// <summary>
            /// Each Line gets its own folder, so concurrent tests do not share link names.
            /// </summary>
            private readonly string folder = Path.Combine(Path.GetTempPath(), "secs1-" + Guid.NewGuid().ToString("N"));

            public Line()
            {
                Directory.CreateDirectory(folder);
                // socat joins two raw pseudo terminals without echo, with symbolic links at A and
                // B. UseShellExecute is false, so the process starts directly.
                socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", A, B)) { UseShellExecute = false });
                // Waits at most 100 × 50 ms = 5 s for both links. If they never appear, the ports
                // fail later when they open.
                for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++)
                    Thread.Sleep(50);
            }

            public string A => Path.Combine(folder, "A");
            public string B => Path.Combine(folder, "B");

            public void Dispose()
            {
                // Waiting for exit after Kill ensures socat is gone before its folder is deleted.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// side sets the master/slave role, and IsHost is true only for the host side.
        /// </summary>
        private static SECSPort Port(string name, string line, eSECS1_MS side, int t3 = 45)
        {
            return new SECSPort(name)
            {
                PortType = eSECS_PORT_TYPE.SECS1,
                Secs1Parameters = new SECS1Parameters { SerialPort = line, DeviceID = 1, T3 = t3, MasterSlave = side, IsHost = side == eSECS1_MS.HOST }
            };
        }

        [Fact]
        public void HostAndEquipmentExchangeMessagesOverTheLine()
        {
            using (var line = new Line())
            {
                var host = Port("HOST", line.A, eSECS1_MS.HOST, t3: 2);
                var equipment = Port("EQP", line.B, eSECS1_MS.EQP);
                var hostEvents = new Events(host);
                var eqpEvents = new Events(equipment);
                host.Open();
                equipment.Open();
                try
                {
                    // 1. S1F1 W answered by S1F2 <L <A "MDLN"> <A "1.0">>.
                    var s1f1 = Primary(1, 1, true);
                    host.Send(s1f1);
                    var received = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                    Assert.Equal(1, received.Primary.Function);
                    Assert.True(received.Primary.WBit);
                    received.Secondary = new SECSMessage { Stream = 1, Function = 2, Root = List(Ascii("MDLN"), Ascii("1.0")) };
                    equipment.Reply(received);
                    var answered = hostEvents.Next(SECSEventType.SecondaryRcvd).Transaction;
                    // The answer is attached to the host's original transaction object.
                    Assert.Same(s1f1, answered);
                    Assert.Equal("MDLN", answered.Secondary.Root.Item(1).Value);
                    Assert.Equal("1.0", answered.Secondary.Root.Item(2).Value);
                    Assert.Equal(s1f1.SystemBytes, answered.Secondary.SystemBytes);

                    // 2. A message of three blocks arrives whole and in order.
                    string text = "";
                    // Sixty 9-digit numbers, each followed by a bar, make 600 characters. With the
                    // 3-byte item header the body is 603 bytes, which needs three blocks of at
                    // most 244 data bytes.
                    for (int i = 0; i < 60; i++)
                        text += i.ToString("D9") + "|";
                    host.Send(Primary(10, 3, false, Ascii(text)));
                    var display = eqpEvents.Next(SECSEventType.PrimaryRcvd).Transaction;
                    Assert.Equal(10, display.Primary.Stream);
                    // The text must arrive whole and with its blocks in order.
                    Assert.Equal(text, display.Primary.Root.Value);

                    // 3. An unanswered W-bit primary ends in T3.
                    var unanswered = Primary(1, 3, true);
                    host.Send(unanswered);
                    eqpEvents.Next(SECSEventType.PrimaryRcvd);
                    // With the host's 2 s T3, the unanswered primary ends in an error on the same
                    // transaction.
                    var timeout = hostEvents.Next(SECSEventType.Error);
                    Assert.Equal(SECSErrors.T3TimeOut, timeout.Error);
                    Assert.Same(unanswered, timeout.Transaction);
                }
                finally
                {
                    host.Close();
                    equipment.Close();
                }
            }
        }

        /// <summary>
        /// The first byte counts header and data. The loop reads that many bytes plus two checksum
        /// bytes, and the length byte itself is not kept, so block[0] is the first header byte.
        /// </summary>
        private static byte[] ReadBlock(SerialPort raw)
        {
            var block = new byte[raw.ReadByte() + 2];
            for (int i = 0; i < block.Length; i++)
                block[i] = (byte)raw.ReadByte();
            return block;
        }

        [Fact]
        public void RawPeerGetsWholeBlocksRetriesOnNakAndRefusesABadChecksum()
        {
            using (var line = new Line())
            {
                var equipment = Port("EQP-RAW", line.B, eSECS1_MS.EQP);
                var eqpEvents = new Events(equipment);
                equipment.Open();
                var raw = new SerialPort(line.A, 9600) { ReadTimeout = 5000 };
                raw.Open();
                try
                {
                    // A two-block message whose body is exactly 2 * 244 bytes: each block is its
                    // length, header and data, and exactly two checksum bytes; the next thing on
                    // the line is the bid for block 2, the last one.
                    equipment.Send(Primary(10, 3, false, Ascii(new string('x', 485))));
                    for (int n = 1; n <= 2; n++)
                    {
                        // The equipment bids with ENQ (5), and the raw side grants the line with
                        // EOT (4).
                        Assert.Equal(5, raw.ReadByte());
                        raw.Write(new byte[] { 4 }, 0, 1);
                        byte[] block = ReadBlock(raw);
                        int sum = 0;
                        for (int i = 0; i < block.Length - 2; i++)
                            sum += block[i];
                        // The checksum is the sum of the header and data bytes, sent high byte
                        // first.
                        Assert.Equal(sum, block[block.Length - 2] << 8 | block[block.Length - 1]);
                        // Header byte 5 carries the end bit, set only on the last block.
                        Assert.Equal(n == 2, (block[4] & 0x80) != 0);
                        // Header byte 6 holds the block number, 1 and then 2.
                        Assert.Equal(n, block[5]);
                        // ACK (6) accepts the block.
                        raw.Write(new byte[] { 6 }, 0, 1);
                    }
                    eqpEvents.Next(SECSEventType.PrimarySent);

                    // A NAKed block is bid for and sent again while retries (3) remain; the
                    // fourth NAK ends the message in RcvdNAK and frees the line for the next one.
                    equipment.Send(Primary(1, 1, false));
                    // Attempts 0 to 3 give one send and three retries, each answered with NAK
                    // (21).
                    for (int attempt = 0; attempt <= 3; attempt++)
                    {
                        Assert.Equal(5, raw.ReadByte());
                        raw.Write(new byte[] { 4 }, 0, 1);
                        ReadBlock(raw);
                        raw.Write(new byte[] { 21 }, 0, 1);
                    }
                    Assert.Equal(SECSErrors.RcvdNAK, eqpEvents.Next(SECSEventType.Error).Error);
                    // The line is free again: the next message is bid for and accepted normally.
                    equipment.Send(Primary(1, 1, false));
                    Assert.Equal(5, raw.ReadByte());
                    raw.Write(new byte[] { 4 }, 0, 1);
                    ReadBlock(raw);
                    raw.Write(new byte[] { 6 }, 0, 1);
                    eqpEvents.Next(SECSEventType.PrimarySent);

                    // A block with a wrong checksum (S1F1 W, header sum 0x0105, sent as 00 00).
                    raw.Write(new byte[] { 5 }, 0, 1);
                    Assert.Equal(4, raw.ReadByte());
                    // The length byte 10 covers a header with no data, and the two checksum bytes
                    // are zero.
                    byte[] bad = { 10, 0, 1, 0x81, 1, 0x80, 1, 0, 0, 0, 1, 0, 0 };
                    raw.Write(bad, 0, bad.Length);
                    // The equipment answers the bad checksum with NAK.
                    Assert.Equal(21, raw.ReadByte());
                    // The refused block raises no PrimaryRcvd within 1 s.
                    Assert.False(eqpEvents.Any(e => e.Type == SECSEventType.PrimaryRcvd, 1));

                    // A block cut short: T1 answers it with NAK and the line is free again.
                    raw.Write(new byte[] { 5 }, 0, 1);
                    Assert.Equal(4, raw.ReadByte());
                    // Only the length and two header bytes are sent, so the block stays
                    // incomplete.
                    raw.Write(bad, 0, 3);
                    Assert.Equal(21, raw.ReadByte());
                    // The NAK comes from the T1 timeout, which the equipment also reports as an
                    // error.
                    Assert.Equal(SECSErrors.T1TimeOut, eqpEvents.Next(SECSEventType.Error).Error);
                    // A new ENQ is granted, showing that the line is free after the cut block.
                    raw.Write(new byte[] { 5 }, 0, 1);
                    Assert.Equal(4, raw.ReadByte());
                }
                finally
                {
                    // The raw port is closed before the equipment, and before Dispose stops socat.
                    raw.Close();
                    equipment.Close();
                }
            }
        }
    }
}
