using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using App.Startup;
using DataEncoding;
using Ralvelix.RenraTec;
using LicenseSupport;

namespace SecsSerialization
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal class SecsMessageSerializer
    {
        private SECSMessage message;
        private Queue<byte> buffer;

        static SecsMessageSerializer()
        {
            // This runs once per type. If validation fails, every later use of the type throws.
            LicenseManager.Validate(typeof(SecsMessageSerializer));
        }

        public SecsMessageSerializer(SECSMessage e)
        {
            StartupHelper.Initialize();
            message = null;
            buffer = new Queue<byte>();
            message = e;
        }

        public byte[] SerializeMessage(int systembyte, bool isReply, long bodylen)
        {
            long num = 0L;
            byte[] bodybyte = null;
            SECSItem root = null;
            // Each call builds a fresh frame, so a second call does not append to the first.
            buffer.Clear();
            if (message == null)
            {
                num = 10L;
            }
            else
            {
                root = message.Root;
                if (root == null)
                {
                    num = 10L;
                }
                else
                {
                    bodybyte = root.GetEncodedBytes();
                    // The length prefix counts the 10 header bytes plus the body, but not itself.
                    // A 20-byte body gives 30.
                    num = bodybyte.Length + 10;
                }
            }
            // The length must be queued before the header and body, because the frame is read in
            // queue order.
            AddMessageLength(num);
            AddMessageHeader(systembyte, isReply, bodylen);
            // A null or empty body adds nothing, leaving a 14-byte frame.
            if ((root != null) && (bodybyte != null) && (bodybyte.Length != 0))
            {
                AddEnqByteArray(bodybyte);
            }
            return this.buffer.ToArray<byte>();
        }

        private void EnqueueByte(byte e)
        {
            buffer.Enqueue(e);
        }

        private void AddEnqByteArray(byte[] bytes)
        {
            if (bytes == null) return;
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer.Enqueue(bytes[i]);
            }
        }

        private void AddMessageLength(long e)
        {
            long num = e;
            byte[] toByte = ByteArrayEncoder.FromInt32Value((int)num, 4);
            AddEnqByteArray(toByte);
        }

        private void AddMessageHeader(int systemByte, bool isReply, long bodyLength)
        {
            byte[] numArray;
            // Bytes 4 and 5 are never assigned, so they stay zero.
            byte[] bytes = new byte[10];
            numArray = ByteArrayEncoder.FromInt32Value(systemByte, 2);
            bytes[0] = numArray[0];
            bytes[1] = numArray[1];
            try
            {
                if (isReply)
                {
                    // For a reply, 128 is subtracted and the result wraps when cast to byte. For
                    // example, stream 1 becomes -127, which is written as 129 (0x81). So streams
                    // below 128 get their high bit set.
                    bytes[2] = (byte)(message.Stream - 128);
                }
                else
                {
                    bytes[2] = (byte)message.Stream;
                }
                bytes[3] = (byte)message.Function;
            }
            catch (System.Exception)
            {
            }
            // Bytes 6 to 9 take the bodylen argument as given, not the length of the encoded body.
            numArray = ByteArrayEncoder.FromInt32Value((int)bodyLength, 4);
            bytes[6] = numArray[0];
            bytes[7] = numArray[1];
            bytes[8] = numArray[2];
            bytes[9] = numArray[3];
            message?.SetRawSystemBytes(bytes);
            AddEnqByteArray(bytes);
        }
    }
}
