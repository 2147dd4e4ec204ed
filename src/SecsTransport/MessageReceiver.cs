/*
 * Reads length-prefixed frames from a binary stream on a worker thread and raises each one as a
 * message fragment. DoWork reads a 4-byte length. ReadBody then pulls exactly that many bytes
 * while the transaction monitor's session timer runs around each read. ParseMessage splits the
 * result into a 10-byte header and a body. Any failure is logged, reported through ReadFailed and
 * passed to HandleReadError, which calls Stop and raises ErrorRaised.
 */
using Ralvelix.RenraTec;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using App.ErrorMessages;
using DataConversion;
using HexEncoding;
using LicenseSupport;
using ResourceStrings;
using SecsMessages;
using Support;
using TransactionTimeouts;

namespace SecsTransport
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal class MessageReceiver : Workers.ThreadedWorker
    {
        private readonly TransactionMonitor transactionMonitor;

        private readonly System.IO.BinaryReader reader;

        private readonly string displayName;

        public event LicenseHolder.MessageLoggedHandler ErrorRaised;

        public event LicenseHolder.FragmentReceivedHandler MessageReceived;

        public event LicenseHolder.ReadFailedHandler ReadFailed;

        static MessageReceiver()
        {
            // LicenseManager.Validate throws a LicenseException when no valid license is granted,
            // and the static constructor runs once before the type is first used.
            LicenseManager.Validate(typeof(MessageReceiver));
        }

        public MessageReceiver(System.IO.BinaryReader binaryReader, TransactionMonitor monitor, string displayName)
        {
            transactionMonitor = monitor;
            reader = binaryReader;
            this.displayName = displayName;
        }

        public MessageFragment ParseMessage(byte[] rawBytes)
		{
			// A frame must hold at least the 10-byte header, but an empty body is allowed: 10
			// bytes give a full header and a zero-length body.
			if (rawBytes == null || rawBytes.Length < 10)
			{
				throw new InvalidDataException();
			}
			MessageFragment fragment = new MessageFragment();
			fragment.Length = rawBytes.Length;
			fragment.Header = new byte[10];
			fragment.Body = new byte[fragment.Length - 10];
			Array.Copy(rawBytes, 0, fragment.Header, 0, fragment.Header.Length);
			Array.Copy(rawBytes, 10, fragment.Body, 0, fragment.Body.Length);
			string headerText = HexEncoder.ToLowerHex(fragment.Header);
			Logger.Debug(string.Format(StringTable.GetString(8642), headerText));
			if (fragment.Body.Length != 0)
			{
				string bodyText = HexEncoder.ToLowerHex(fragment.Body);
				Logger.Debug(string.Format(StringTable.GetString(8706), bodyText));
			}
			return fragment;
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than requested, and a zero return means the
		/// stream ended before the buffer was full.
		/// </summary>
		private void ReadExactly(byte[] buffer)
		{
			int offset = 0;
			while (offset < buffer.Length)
			{
				int count = reader.Read(buffer, offset, buffer.Length - offset);
				if (count == 0)
				{
					throw new EndOfStreamException();
				}
				offset += count;
			}
		}

		private byte[] ReadBody(int size)
		{
			int offset = 0;
			// Grows the buffer instead of allocating the declared size up front: for size 200000
			// it goes 65536, then 131072, then 200000, and Math.Min keeps it from exceeding size.
			byte[] body = new byte[Math.Min(size, 65536)];
			while (offset < size)
			{
				if (offset == body.Length)
				{
					Array.Resize(ref body, (int)Math.Min((long)size, (long)body.Length * 2));
				}
				// The session timer covers each single read and is stopped on both the normal path
				// and the end-of-stream path.
				transactionMonitor.StartSessionTimer();
				int count = reader.Read(body, offset, body.Length - offset);
				if (count == 0)
				{
					transactionMonitor.StopSessionTimer();
					throw new EndOfStreamException();
				}
				transactionMonitor.StopSessionTimer();
				offset += count;
			}
			string text = HexEncoder.ToLowerHex(body);
			Logger.Debug(string.Format(StringTable.GetString(8766), size, text));
			return body;
		}

		/// <summary>
		/// Shared end of every failure path in DoWork: after ReadFailed has been raised there, this
		/// calls Stop and forwards the exception message to ErrorRaised.
		/// </summary>
		private void HandleReadError(string message)
		{
			Stop();
			Logger.Debug(StringTable.GetString(8812));
			if (ErrorRaised != null)
			{
				ErrorRaised(message);
			}
		}

		protected override void DoWork()
		{
			while (IsRunning)
			{
				byte[] buffer = new byte[4];
				try
				{
					ReadExactly(buffer);
					int length = (int)ByteArrayDecoder.ToIntegerValue(buffer);
					// Zero or negative lengths produce no fragment, so the loop pauses 5 ms and
					// then reads the next length prefix.
					if (length > 0)
					{
						MessageFragment fragment = ParseMessage(ReadBody(length));
						if (MessageReceived != null)
						{
							MessageReceived(fragment);
						}
					}
					else
					{
						Thread.Sleep(5);
					}
				}
				catch (OutOfMemoryException exception)
				{
					Logger.Error(StringTable.GetString(8894), exception);
					if (ReadFailed != null)
					{
						ReadFailed.Invoke(string.Format(StringTable.GetString(8918), SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.ReadError)));
					}
					HandleReadError(exception.Message);
				}
				catch (System.IO.IOException exception2)
				{
					// EndOfStreamException from ReadExactly or ReadBody derives from IOException,
					// so a closed stream lands here. InvalidDataException from ParseMessage is not
					// an IOException and falls to the general handler below.
					Logger.Error(StringTable.GetString(8894), exception2);
					if (ReadFailed != null)
					{
						ReadFailed.Invoke(string.Format(StringTable.GetString(8960), SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.ReadError)));
					}
					HandleReadError(exception2.Message);
				}
				catch (Exception exception3)
				{
					Logger.Error(StringTable.GetString(8894), exception3);
					if (ReadFailed != null)
					{
						ReadFailed.Invoke(string.Format(StringTable.GetString(4878), SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.ReadError), exception3.Message));
					}
					HandleReadError(exception3.Message);
				}
			}
		}

		/// <summary>
		/// Appends a fixed string-table suffix to the display name given at construction.
		/// </summary>
		public override string Name => displayName + StringTable.GetString(8876);
	}
}
