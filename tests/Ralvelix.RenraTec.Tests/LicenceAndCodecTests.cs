/*
 * Checks that the licence provider refuses a type when it has no key. It also sends one message
 * through the HSMS codec: SecsMessageSerializer builds a frame, the 4-byte length prefix is
 * stripped, MessageReceiver parses the rest and MessageDispatcher raises MessageReceived.
 */
using System.ComponentModel;
using App.Messaging;
using LicenseSupport;
using SecsSerialization;
using SecsTransport;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    public class LicenceAndCodecTests : LicensedTest
    {
        [Fact]
        public void ProviderRefusesATypeWhenTheContextHoldsNoKey()
        {
            var provider = new LicenseKeyProvider();
            // A fresh LicenseContext, not the one LicensedTest installs, has no saved key. With
            // allowExceptions set to true, GetLicense throws.
            Assert.Throws<LicenseException>(() => provider.GetLicense(new LicenseContext(), typeof(SECSPort), null, true));
        }

        [Fact]
        public void MessageTravelsThroughSerializerReceiverAndDispatcher()
        {
            var list = new SECSItem(eSECS_FORMAT.LIST);
            list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "MDLN" });
            list.Add(new SECSItem(eSECS_FORMAT.U4) { Value = new uint[] { 1, 4000000000 } });
            var inner = new SECSItem(eSECS_FORMAT.LIST);
            inner.Add(new SECSItem(eSECS_FORMAT.F8) { Value = 2.5 });
            inner.Add(new SECSItem(eSECS_FORMAT.BINARY) { Value = new byte[] { 0, 255 } });
            list.Add(inner);
            list.Add(new SECSItem(eSECS_FORMAT.I2) { Value = (short)-7 });
            var message = new SECSMessage { Stream = 1, Function = 3, WBit = true, Root = list };
            message.SetDeviceId(5);

            // The frame carries device id 5 and system bytes 77, which the asserts below find
            // again after parsing.
            byte[] frame = new SecsMessageSerializer(message).SerializeMessage(5, true, 77);
            // The receiver expects the frame after its 4-byte length, so those bytes are cut off.
            byte[] withoutLength = new byte[frame.Length - 4];
            System.Array.Copy(frame, 4, withoutLength, 0, withoutLength.Length);
            var logger = log4net.LogManager.GetLogger(typeof(LicenceAndCodecTests));
            var receiver = new MessageReceiver(null, null, "test");
            receiver.SetLogger(logger);
            var dispatcher = new MessageDispatcher("test");
            dispatcher.SetLogger(logger);
            SECSMessage received = null;
            dispatcher.MessageReceived += m => received = m;
            // The parsed result goes straight to the dispatcher. received is checked right after
            // this call, so the event must fire during ProcessMessage.
            dispatcher.ProcessMessage(receiver.ParseMessage(withoutLength));

            Assert.NotNull(received);
            Assert.Equal(1, received.Stream);
            Assert.Equal(3, received.Function);
            Assert.True(received.WBit);
            Assert.Equal(77, received.SystemBytes);
            Assert.Equal(5, received.GetDeviceId());
            Assert.Equal(4, received.Root.ItemCount);
            Assert.Equal("MDLN", received.Root.Item(1).Value);
            Assert.Equal(new uint[] { 1, 4000000000 }, received.Root.Item(2).Value);
            Assert.Equal(2.5, received.Root.Item(3).Item(1).Value);
            Assert.Equal(new byte[] { 0, 255 }, received.Root.Item(3).Item(2).Value);
            // Together with the nested list, these checks cover strings, U4 arrays, F8, binary and
            // a negative I2 after the round trip.
            Assert.Equal((short)-7, received.Root.Item(4).Value);

            // With no message the frame is the length 10 and a header only.
            Assert.Equal(new byte[] { 0, 0, 0, 10, 0, 5, 0, 0, 0, 0, 0, 0, 0, 77 }, new SecsMessageSerializer(null).SerializeMessage(5, false, 77));
        }
    }
}
