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
			if (rawBytes == null || rawBytes.Length < 10)
			{
				throw new InvalidDataException();
			}
			MessageFragment fragment = new MessageFragment();
			fragment.Length = rawBytes.Length;
			fragment.Header = new byte[10];
            MessageFragment message = fragment;
			message.Body = new byte[message.Length - 10];
			Array.Copy(rawBytes, 0, message.Header, 0, message.Header.Length);
			Array.Copy(rawBytes, 10, message.Body, 0, message.Body.Length);
			string text = HexEncoder.ToLowerHex(message.Header);
			Logger.Debug(string.Format(StringTable.GetString(8642), text));
			if (message.Body.Length != 0)
			{
				string bodyText = HexEncoder.ToLowerHex(message.Body);
				Logger.Debug(string.Format(StringTable.GetString(8706), bodyText));
			}
			return message;
		}

		private void ReadExactly(byte[] buffer)
		{
			int num = 0;
			while (num < buffer.Length)
			{
				int num2 = reader.Read(buffer, num, buffer.Length - num);
				if (num2 == 0)
				{
					throw new EndOfStreamException();
				}
				num += num2;
			}
		}

		private byte[] ReadBody(int size)
		{
			int num = 0;
			byte[] array = new byte[Math.Min(size, 65536)];
			while (num < size)
			{
				if (num == array.Length)
				{
					Array.Resize(ref array, (int)Math.Min((long)size, (long)array.Length * 2));
				}
				transactionMonitor.StartSessionTimer();
				int num2 = reader.Read(array, num, array.Length - num);
				if (num2 == 0)
				{
					transactionMonitor.StopSessionTimer();
					throw new EndOfStreamException();
				}
				transactionMonitor.StopSessionTimer();
				num += num2;
			}
			string text = HexEncoder.ToLowerHex(array);
			Logger.Debug(string.Format(StringTable.GetString(8766), size, text));
			return array;
		}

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
					int num = (int)ByteArrayDecoder.ToIntegerValue(buffer);
					if (num > 0)
					{
						MessageFragment obj = ParseMessage(ReadBody(num));
						if (MessageReceived != null)
						{
							MessageReceived(obj);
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

		public override string Name => displayName + StringTable.GetString(8876);
	}
}
