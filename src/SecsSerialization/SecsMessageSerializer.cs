/*
 * Turns one SECS message into a byte frame: a 4-byte length, a 10-byte header, then the encoded
 * body of the message's root item. SerializeMessage works out the length and calls helpers that
 * append each part, in that order, to a shared byte queue. It then copies the queue out as the
 * result. The finished header is also handed back to the message as its raw system bytes.
 */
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
        /// <summary>
        /// Collects the frame's bytes in output order and is cleared at the start of each
        /// serialization.
        /// </summary>
        private Queue<byte> buffer;

        /// <summary>
        /// Runs the license check once, before the type is first used.
        /// </summary>
        static SecsMessageSerializer()
        {
            LicenseManager.Validate(typeof(SecsMessageSerializer));
        }

        public SecsMessageSerializer(SECSMessage newMessage)
        {
            StartupHelper.Initialize();
            message = null;
            buffer = new Queue<byte>();
            message = newMessage;
        }

        public byte[] SerializeMessage(int deviceId, bool wBit, long systemBytes)
        {
            long length = 0L;
            byte[] bodybyte = null;
            SECSItem root = null;
            // Each call builds a fresh frame, so a second call does not append to the first.
            buffer.Clear();
            if (message == null)
            {
                // The length counts the 10 header bytes plus the body, but not the 4-byte length
                // field itself, so with no body it is just 10.
                length = 10L;
            }
            else
            {
                root = message.Root;
                if (root == null)
                {
                    length = 10L;
                }
                else
                {
                    bodybyte = root.GetEncodedBytes();
                    // For example, a 6-byte body gives a length of 16 and a 20-byte frame.
                    length = bodybyte.Length + 10;
                }
            }
            AddMessageLength(length);
            AddMessageHeader(deviceId, wBit, systemBytes);
            if ((root != null) && (bodybyte != null) && (bodybyte.Length != 0))
            {
                AddEnqByteArray(bodybyte);
            }
            return this.buffer.ToArray<byte>();
        }

        private void EnqueueByte(byte value)
        {
            buffer.Enqueue(value);
        }

        private void AddEnqByteArray(byte[] bytes)
        {
            if (bytes == null) return;
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer.Enqueue(bytes[i]);
            }
        }

        private void AddMessageLength(long length)
        {
            // The long length is cast to int before it is encoded into 4 bytes.
            byte[] toByte = ByteArrayEncoder.FromInt32Value((int)length, 4);
            AddEnqByteArray(toByte);
        }

        private void AddMessageHeader(int deviceId, bool wBit, long systemBytes)
        {
            byte[] numArray;
            byte[] bytes = new byte[10];
            // The device ID fills bytes 0 and 1, while bytes 4 and 5 are never set and stay zero.
            numArray = ByteArrayEncoder.FromInt32Value(deviceId, 2);
            bytes[0] = numArray[0];
            bytes[1] = numArray[1];
            // If message is null, reading Stream throws and the exception is dropped, so bytes 2
            // and 3 stay zero.
            try
            {
                if (wBit)
                {
                    // With the W-bit, 128 is subtracted and the result wraps when cast to byte. For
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
            // Bytes 6 to 9 take the system bytes.
            numArray = ByteArrayEncoder.FromInt32Value((int)systemBytes, 4);
            bytes[6] = numArray[0];
            bytes[7] = numArray[1];
            bytes[8] = numArray[2];
            bytes[9] = numArray[3];
            // The message receives the whole 10-byte header, not just bytes 6 to 9.
            message?.SetRawSystemBytes(bytes);
            AddEnqByteArray(bytes);
        }
    }
}
