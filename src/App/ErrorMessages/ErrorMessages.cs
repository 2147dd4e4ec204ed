/*
 * Maps SECS error codes to message text, holds logging and connection settings, hands out wrapping
 * sequence numbers, and runs a worker that decodes queued SECS message fragments. Producers call
 * MessageDispatcher.Enqueue, and the loop in DoWork drains that queue under queueLock.
 * ProcessMessage decodes each fragment's header and body, logs the result and raises
 * MessageReceived. A decoding failure becomes an ErrorOccurred string that embeds the ParseError
 * text from SecsErrorMessages. The settings classes are plain holders whose constructors set the
 * starting defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Ralvelix.RenraTec;
using ResourceStrings;
using Support;
using Workers;
using SecsMessages;
using SecsDecoding;
using HexEncoding;
using ConnectionModes;
using App.ErrorMessages;

[assembly: AssemblyVersion("3.6.0.1")]
namespace App.ErrorMessages
{
	/// <summary>
	/// The table is filled once by the static constructor and is only read afterwards, through
	/// GetErrorMessage.
	/// </summary>
	internal class SecsErrorMessages
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetErrorMessage(SECSErrors error)
		{
			string result;
			// A code missing from the table yields an empty string rather than an exception, the
			// same text that SECSErrors.None maps to.
			if (SecsErrorMessages.messages.ContainsKey(error))
			{
				result = SecsErrorMessages.messages[error];
			}
			else
			{
				result = "";
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static SecsErrorMessages()
		{
			// Each entry pairs an error code with a string fetched by index from StringTable. A
			// SECSErrors value without an entry here makes GetErrorMessage return an empty string
			// for it.
			SecsErrorMessages.messages = new Dictionary<SECSErrors, string>
			{
				{
					SECSErrors.None,
					""
				},
				{
					SECSErrors.T1TimeOut,
					StringTable.GetString(4968)
				},
				{
					SECSErrors.T2TimeOut,
					StringTable.GetString(4994)
				},
				{
					SECSErrors.T3TimeOut,
					StringTable.GetString(5020)
				},
				{
					SECSErrors.T4TimeOut,
					StringTable.GetString(5076)
				},
				{
					SECSErrors.T5TimeOut,
					StringTable.GetString(5102)
				},
				{
					SECSErrors.T6TimeOut,
					StringTable.GetString(5184)
				},
				{
					SECSErrors.T7TimeOut,
					StringTable.GetString(5244)
				},
				{
					SECSErrors.T8TimeOut,
					StringTable.GetString(5320)
				},
				{
					SECSErrors.RcvdNAK,
					StringTable.GetString(5346)
				},
				{
					SECSErrors.RcvdAbortMessage,
					StringTable.GetString(5368)
				},
				{
					SECSErrors.RcvdUnknownMessage,
					StringTable.GetString(5418)
				},
				{
					SECSErrors.PortNotConnected,
					StringTable.GetString(5474)
				},
				{
					SECSErrors.PortNotOpen,
					StringTable.GetString(5544)
				},
				{
					SECSErrors.WriteError,
					StringTable.GetString(5608)
				},
				{
					SECSErrors.ReadError,
					StringTable.GetString(5632)
				},
				{
					SECSErrors.ParseError,
					StringTable.GetString(5656)
				},
				{
					SECSErrors.UnrecognizedDeviceID,
					StringTable.GetString(5682)
				},
				{
					SECSErrors.UnrecognizedStreamType,
					StringTable.GetString(5786)
				},
				{
					SECSErrors.UnrecognizedFunctionType,
					StringTable.GetString(5892)
				},
				{
					SECSErrors.IllegalData,
					StringTable.GetString(6002)
				},
				{
					SECSErrors.ConversationTimeout,
					StringTable.GetString(6084)
				}
			};
		}

		private static Dictionary<SECSErrors, string> messages;
	}
}
namespace App.Logging
{
	internal class LogSettings
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LogSettings()
		{
			// The log directory defaults to the application's base directory and the level to
			// SECSII. Name stays null until it is set.
			this.logDirectory = AppDomain.CurrentDomain.BaseDirectory;
			this.logLevel = eLOG_LEVEL.SECSII;
		}

		public string Name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.name;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.name = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetLogDirectory()
		{
			return this.logDirectory;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetLogDirectory(string value)
		{
			this.logDirectory = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public eLOG_LEVEL GetLogLevel()
		{
			return this.logLevel;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetLogLevel(eLOG_LEVEL value)
		{
			this.logLevel = value;
		}

		private string logDirectory;

		private eLOG_LEVEL logLevel;

		private string name;
	}
}
namespace App.Licensing
{
	internal class LicensedPlaceholder
	{
	}
}
namespace App.Connection
{
	internal class ConnectionSettings : ICloneable
	{
		/// <summary>
		/// MemberwiseClone makes a shallow copy: every field is copied as it is, and reference
		/// fields share their objects with the original.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public object Clone()
		{
			return base.MemberwiseClone() as ConnectionSettings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetReplyTimeout()
		{
			return this.replyTimeout;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetReplyTimeout(int value)
		{
			this.replyTimeout = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ConnectionState GetConnectionState()
		{
			return this.connectionState;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetConnectionState(ConnectionState value)
		{
			this.connectionState = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetIpAddress()
		{
			return this.ipAddress;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetIpAddress(string value)
		{
			this.ipAddress = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetDeviceName()
		{
			return this.deviceName;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetDeviceName(string value)
		{
			this.deviceName = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetDescription()
		{
			return this.description;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetDescription(string value)
		{
			this.description = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsDisconnected()
		{
			// This goes through the getter, so it reflects whatever SetConnectionState last
			// stored.
			return this.GetConnectionState() == ConnectionState.Disconnected;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetLabel()
		{
			return this.label;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetLabel(string value)
		{
			this.label = value;
		}

		/// <summary>
		/// Timeout is separate from replyTimeout, and the constructor leaves it at its initial
		/// value of 0.
		/// </summary>
		public int Timeout
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.timeout;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.timeout = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetRetryCount()
		{
			return this.retryCount;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetRetryCount(int value)
		{
			this.retryCount = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public long GetKeepAliveSeconds()
		{
			return this.keepAliveSeconds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetKeepAliveSeconds(long value)
		{
			this.keepAliveSeconds = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ConnectionSettings()
		{
			// These assignments override the field initializers: replyTimeout goes from 0 to 5000,
			// and description goes from an empty string to a StringTable text. Label is not set
			// here and stays null.
			this.replyTimeout = 5000;
			this.connectionState = ConnectionState.Disconnected;
			this.ipAddress = "";
			this.deviceName = "";
			this.description = StringTable.GetString(6196);
			this.retryCount = 1;
			this.keepAliveSeconds = 60L;
		}

		private int replyTimeout = 0;

		private ConnectionState connectionState = ConnectionState.Disconnected;

		private string ipAddress = "";

		private string deviceName = "";

		private string description = "";

		private string label;

		private int timeout = 0;

		private int retryCount = 1;

		private long keepAliveSeconds = 60L;
	}
}
namespace App.Sequencing
{
	/// <summary>
	/// Holds two independent counters, each guarded by its own lock, so concurrent callers never
	/// receive the same value from one counter.
	/// </summary>
	internal class IdGenerator
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public long NextSequence()
		{
			long result;
			lock (this.sequenceLock)
			{
				// Values run from 1 to 4294967294. When the counter reaches 4294967295 (the 32-bit
				// maximum), 1 is returned and 2 is stored for the next call.
				if (this.sequence >= 4294967295L)
				{
					this.sequence = 2L;
					result = 1L;
				}
				else
				{
					// The post-increment returns the stored value and then advances it. A new
					// generator returns 1, then 2, then 3.
					result = this.sequence++;
				}
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public long NextCounter()
		{
			long result;
			lock (this.counterLock)
			{
				// The limit here is inclusive, unlike in NextSequence. With counter at 4294967295
				// the test fails, so 4294967295 is returned and 4294967296 is stored. The next
				// call then resets to 2130706432 and returns that value.
				if (this.counter > 4294967295L)
				{
					this.counter = 2130706432L;
				}
				result = this.counter++;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IdGenerator()
		{
			this.sequenceLock = new object();
			this.counterLock = new object();
			this.sequence = 1L;
			this.counter = 2130706432L;
		}

		private object sequenceLock;

		private object counterLock;

		private long sequence = 1L;

		private long counter = 2130706432L;
	}
}
namespace App.Messaging
{
	/// <summary>
	/// Enqueue can be called from other threads, while DoWork consumes the queue on the worker's
	/// own thread.
	/// </summary>
	internal class MessageDispatcher : ThreadedWorker
	{
		public event LicenseHolder.MessageReceivedHandler MessageReceived;

		public event LicenseHolder.ErrorHandler ErrorOccurred;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MessageDispatcher(string name)
		{
			this.queueLock = new object();
			this.queue = new Queue<MessageFragment>();
			this.name = name;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Enqueue(MessageFragment fragment)
		{
			lock (this.queueLock)
			{
				this.queue.Enqueue(fragment);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ProcessMessage(MessageFragment fragment)
		{
			try
			{
				// A new decoder is created for each fragment, so no decoder state carries over
				// between messages.
				SecsDecoder decoder = new SecsDecoder();
				// Both hex strings are built before parsing so the log line can show the raw
				// bytes.
				string headerHex = HexEncoder.ToLowerHex(fragment.Header);
				string bodyHex = HexEncoder.ToLowerHex(fragment.Body);
				// ParseHeader creates the message object, so the decoded body and the system bytes
				// can only be attached after this call.
				SECSMessage secsmessage = decoder.ParseHeader(fragment.Header);
				secsmessage.Root = decoder.Decode(fragment.Body);
				secsmessage.SetRawSystemBytes(fragment.Header);
				// The format takes six arguments: stream, function, a W-bit marker that is empty
				// when the bit is clear, system bytes, then the header and body hex.
				Logger.Info(string.Format(StringTable.GetString(6208), new object[]
				{
					secsmessage.Stream,
					secsmessage.Function,
					secsmessage.WBit ? StringTable.GetString(6300) : "",
					secsmessage.SystemBytes,
					headerHex,
					bodyHex
				}));
				string arg = secsmessage.ToString();
				Logger.Warn(StringTable.GetString(6306) + arg);
				// With no subscriber, the decoded message is dropped after it is logged.
				if (this.MessageReceived != null)
				{
					this.MessageReceived(secsmessage);
				}
			}
			catch (Exception ex)
			{
				// An exception from decoding, from logging or from a MessageReceived handler ends
				// up here. The fragment is logged and reported as the ParseError text plus the
				// exception message, and it is not retried.
				Logger.Error(StringTable.GetString(6324), ex);
				if (this.ErrorOccurred != null)
				{
					this.ErrorOccurred(string.Format(StringTable.GetString(6352), SecsErrorMessages.GetErrorMessage(SECSErrors.ParseError), ex.Message));
				}
			}
		}

		public override string Name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// The name passed to the constructor gets a StringTable suffix appended.
				return this.name + StringTable.GetString(6372);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void DoWork()
		{
			// The loop runs until IsRunning, from the base class, turns false.
			while (base.IsRunning)
			{
				try
				{
					// When items are waiting, one is dequeued and processed, and continue skips
					// the sleep so a backlog drains without pausing. Only an empty queue or an
					// exception leads to the 5 ms sleep.
					if (this.queue.Count >= 1)
					{
						MessageFragment fragment;
						lock (this.queueLock)
						{
							fragment = this.queue.Dequeue();
						}
						// Enqueue accepts null, so a null entry can reach this point. It is logged
						// at debug level and skipped.
						if (fragment != null)
						{
							this.ProcessMessage(fragment);
						}
						else
						{
							Logger.Debug(StringTable.GetString(6390));
						}
						continue;
					}
				}
				catch (Exception ex)
				{
					// The same ParseError-based text as in ProcessMessage is reported, and the
					// loop then sleeps before its next pass.
					Logger.Error(StringTable.GetString(6458), ex);
					if (this.ErrorOccurred != null)
					{
						this.ErrorOccurred(string.Format(StringTable.GetString(6352), SecsErrorMessages.GetErrorMessage(SECSErrors.ParseError), ex.Message));
					}
				}
				Thread.Sleep(5);
			}
		}

		private readonly object queueLock = null;

		private readonly Queue<MessageFragment> queue = new Queue<MessageFragment>();

		private readonly string name = "";
	}
}
