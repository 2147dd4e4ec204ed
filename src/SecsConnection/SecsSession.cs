/*
 * Runs one SECS-I serial link. Start builds a timer monitor, an event dispatcher, a block sender
 * and a byte handler, all keyed to the configured port name, then opens the port. Each received
 * byte goes to the handler, each timer expiry to a matching timeout handler, and each dispatcher
 * event is raised again as MessageReceived. The components call back into this session to write
 * handshake bytes and blocks, start and stop timers, and move the shared connection state through
 * TrySetState. SetSettings and SetLogger must come before Start, and Start before Shutdown or any
 * send.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ralvelix.RenraTec;
using HexEncoding;
using LicensedComponents;
using LicenseSupport;
using ResourceStrings;
using SecsBlockTransfer;
using Secs1Driver;
using SecsTransactions;
using App.Sequencing;
using SecsEvents;
using SecsStates;
using SecsSignals;
using SecsHandshake;

namespace SecsConnection
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal partial class SecsSession
    {
        /// <summary>
        /// Changed through TrySetState under stateLock, except that Start sets it to Idle directly;
        /// GetState and the timeout handlers read it without the lock.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// Null until Start creates and opens it, so Shutdown or any Send method called before
        /// Start dereferences null.
        /// </summary>
        private LicensedComponent port;
        private TransactionMonitor monitor;
        private IdGenerator idGenerator;
        private SecsEventDispatcher dispatcher;
        private SecsMessageSender sender;
        private SecsMessageHandler handler;
        private log4net.ILog logger;
        private SECS1Parameters settings;
        /// <summary>
        /// Serializes the compare-and-set in TrySetState.
        /// </summary>
        private object stateLock;

        /// <summary>
        /// Same signature as the dispatcher's own event, which lets OnEventRaised forward its
        /// arguments unchanged.
        /// </summary>
        internal delegate void MessageEventHandler(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text);

        internal event MessageEventHandler MessageReceived;

        internal string Name { get; set; }

        /// <summary>
        /// LicenseManager.Validate runs once, before the type is first used, and throws a
        /// LicenseException if no valid license is found, so no session can then be created.
        /// </summary>
        static SecsSession()
        {
            LicenseManager.Validate(typeof(SecsSession));
        }

        public SecsSession()
        {
            port = null;
            idGenerator = new IdGenerator();
            stateLock = new object();
        }

        internal log4net.ILog GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Start hands this logger to each component it builds, and the send and timeout methods
        /// log through it, so it must be set before Start.
        /// </summary>
        internal void SetLogger(log4net.ILog value)
        {
            logger = value;
        }

        internal SECS1Parameters GetSettings()
        {
            return settings;
        }

        /// <summary>
        /// Start reads the timer values, port name and baud rate from these settings;
        /// EnqueueMessage reads DeviceID on every call.
        /// </summary>
        internal void SetSettings(SECS1Parameters value)
        {
            settings = value;
        }

        /// <summary>
        /// Returns the field without taking stateLock.
        /// </summary>
        internal ConnectionState GetState()
        {
            return state;
        }

        private void OnByteReceived(byte value)
        {
            handler.ProcessByte(value);
        }

        /// <summary>
        /// Anything other than T1, T2 or T3 is treated as a T4 expiry.
        /// </summary>
        private void OnTimerElapsed(Secs1EventArgs e)
        {
            if (e.Signal == LayerSignal.T2)
                HandleT2Timeout();
            else if (e.Signal == LayerSignal.T3)
                HandleT3Timeout(e);
            else if (e.Signal == LayerSignal.T1)
                HandleT1Timeout();
            else
                HandleT4Timeout();
        }

        /// <summary>
        /// The three handlers are detached before anything stops, so bytes or timer events arriving
        /// during teardown no longer reach the components being shut down; the port closes last.
        /// </summary>
        internal void Shutdown()
        {
            port.DataReceived -= new LicensedComponent.ByteEventHandler(OnByteReceived);
            monitor.EventRaised -= new TransactionMonitor.MessageEventHandler(OnTimerElapsed);
            dispatcher.EventRaised -= new MessageEventHandler(OnEventRaised);
            sender.Stop();
            monitor.Stop();
            dispatcher.Stop();
            port.Close();
        }

        /// <summary>
        /// Every component is built and the state set to Idle before port.Open, so the first byte
        /// received already finds a running handler and an Idle state.
        /// </summary>
        internal void Start()
        {
            monitor = new TransactionMonitor(GetSettings().T1, GetSettings().T2, GetSettings().T3, GetSettings().T4, GetSettings().SerialPort);
            monitor.EventRaised += new TransactionMonitor.MessageEventHandler(OnTimerElapsed);
            monitor.SetLogger(GetLogger());

            dispatcher = new SecsEventDispatcher(GetSettings().SerialPort, this);
            dispatcher.EventRaised += new MessageEventHandler(OnEventRaised);
            dispatcher.SetLogger(GetLogger());

            sender = new SecsMessageSender(GetSettings().SerialPort, this);
            sender.SetLogger(GetLogger());

            handler = new SecsMessageHandler(GetSettings().SerialPort, this, sender, dispatcher);
            handler.SetLogger(GetLogger());

            port = new LicensedComponent();
            // Baud rate and port name are set on the port's status object before Open, which uses
            // them.
            port.CurrentStatus().BaudRate = GetSettings().Baudrate;
            port.CurrentStatus().PortName = GetSettings().SerialPort;
            port.DataReceived += new LicensedComponent.ByteEventHandler(OnByteReceived);

            state = ConnectionState.Idle;

            sender.Start();
            monitor.Start();
            dispatcher.Start();
            port.Open();
        }

        /// <summary>
        /// With no subscriber the event is dropped.
        /// </summary>
        private void OnEventRaised(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text)
        {
            if (MessageReceived != null)
            {
                MessageReceived(eventType, transaction, error, text);
            }
        }

        /// <summary>
        /// Only T1, T2 and T4 are started here; T3 expiries come from TrackTransaction and carry
        /// their message, and any other signal throws ArgumentException.
        /// </summary>
        internal void StartTimer(LayerSignal signal)
        {
            if (signal == LayerSignal.T1)
                monitor.StartT1Timer();
            else if (signal == LayerSignal.T2)
                monitor.StartT2Timer();
            else if (signal == LayerSignal.T4)
                monitor.StartT4Timer();
            else
                throw new ArgumentException(string.Format(StringTable.GetString(12846), signal));
        }

        /// <summary>
        /// Hands the message to the monitor, which can later report a T3 expiry for it.
        /// </summary>
        internal void TrackTransaction(SECSMessage message)
        {
            monitor.TrackTransaction(message);
        }

        /// <summary>
        /// Mirror of StartTimer: each signal stops the timer that the matching call started.
        /// </summary>
        internal void StopTimer(LayerSignal signal)
        {
            if (signal == LayerSignal.T1)
                monitor.StopT1Timer();
            else if (signal == LayerSignal.T2)
                monitor.StopT2Timer();
            else if (signal == LayerSignal.T4)
                monitor.StopT4Timer();
            else
                throw new ArgumentException(string.Format(StringTable.GetString(12846), signal));
        }

        internal void UntrackTransaction(SECSMessage message)
        {
            monitor.UntrackTransaction(message);
        }

        internal void SendEnq()
        {
            // Each of these writes a single handshake byte to the port and logs it. ENQ and EOT
            // also restart T2 to wait for the peer's next handshake.
            port.Write((byte)HandshakeCode.Enq);
            GetLogger().Info(StringTable.GetString(12952));
            StartTimer(LayerSignal.T2);
        }

        internal void SendEot()
        {
            port.Write((byte)HandshakeCode.Eot);
            GetLogger().Info(StringTable.GetString(12986));
            StartTimer(LayerSignal.T2);
        }

        internal void SendAck()
        {
            port.Write((byte)HandshakeCode.Ack);
            GetLogger().Info(StringTable.GetString(13020));
        }

        /// <summary>
        /// Writes the sender's current block as a length byte, header, optional body and checksum,
        /// then logs stream, function, W-bit marker, system bytes and the hex of each part; no
        /// timer is started here.
        /// </summary>
        internal void SendQueuedMessage()
        {
            SECSMessage message = sender.GetCurrentMessage();
            var block = sender.GetCurrentBlock();

            // The length goes out as one byte, taken from the low 8 bits of block.Length.
            port.Write((byte)block.Length);
            port.WriteBytes(block.Header);
            // A header-only block is written as length byte, header and checksum.
            if (block.Body.Length != 0)
                port.WriteBytes(block.Body);
            port.WriteBytes(block.Checksum);

            GetLogger().Info(string.Format(StringTable.GetString(13056), new object[]
            {
                message.Stream,
                message.Function,
                message.WBit ? StringTable.GetString(6300) : "",
                message.SystemBytes,
                block.Length,
                HexEncoder.ToLowerHex(block.Header),
                HexEncoder.ToLowerHex(block.Body),
                HexEncoder.ToLowerHex(block.Checksum)
            }));
        }

        /// <summary>
        /// Called by the T1 and T2 timeout handlers after the partial receive buffer is cleared.
        /// </summary>
        internal void SendNak()
        {
            port.Write((byte)HandshakeCode.Nak);
            GetLogger().Info(StringTable.GetString(13224));
        }

        /// <summary>
        /// Compare-and-set: returns 0 and moves to next only when the state equals expected,
        /// otherwise returns 1 and leaves it unchanged; callers in this file ignore the result.
        /// Example: in Receive, TrySetState(Receive, Completion) gives 0 and Completion, while
        /// TrySetState(Idle, LineControl) gives 1.
        /// </summary>
        internal int TrySetState(ConnectionState expected, ConnectionState next)
        {
            lock (stateLock)
            {
                if (state == expected)
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(13260), expected, next));
                    state = next;
                    return 0;
                }
                GetLogger().Debug(string.Format(StringTable.GetString(13332), expected, next, state));
                return 1;
            }
        }

        /// <summary>
        /// In Receive, the first TrySetState moves to Completion and the second to Idle; in
        /// Completion the first fails harmlessly and the second moves to Idle. Any other state only
        /// logs.
        /// </summary>
        private void HandleT1Timeout()
        {
            StopTimer(LayerSignal.T1);
            if (state == ConnectionState.Completion || state == ConnectionState.Receive)
            {
                handler.ResetReceiveBuffer();
                TrySetState(ConnectionState.Receive, ConnectionState.Completion);
                SendNak();
                TrySetState(ConnectionState.Completion, ConnectionState.Idle);
                GetLogger().Error(StringTable.GetString(13438));
                dispatcher.OnError(SECSErrors.T1TimeOut, null);
            }
            else
            {
                GetLogger().Debug(StringTable.GetString(13532));
            }
        }

        /// <summary>
        /// With retries left, an expiry in Completion falls back to LineControl and resends ENQ,
        /// which restarts T2. With a retry count of 2, the first two expiries each send ENQ and the
        /// third gives up.
        /// </summary>
        private void HandleT2Timeout()
        {
            StopTimer(LayerSignal.T2);
            if (state == ConnectionState.LineControl || state == ConnectionState.Completion)
            {
                if (sender.GetRetryCount() > 0)
                {
                    if (state == ConnectionState.Completion)
                        TrySetState(ConnectionState.Completion, ConnectionState.LineControl);
                    SendEnq();
                    GetLogger().Debug(StringTable.GetString(13606));
                    sender.SetRetryCount(sender.GetRetryCount() - 1);
                }
                else
                {
                    // Drops every remaining block of the current message before it is reported as
                    // failed.
                    while (sender.GetBlockQueue().Count > 0)
                        sender.GetBlockQueue().Dequeue();

                    if (state == ConnectionState.LineControl)
                        GetLogger().Error(StringTable.GetString(13668));
                    else
                        GetLogger().Error(StringTable.GetString(13770));

                    // Passing the state just read as expected means this succeeds unless another
                    // thread changes the state in between.
                    TrySetState(state, ConnectionState.Completion);
                    // Holds Completion for 50 ms, blocking the timer thread, before returning to
                    // Idle.
                    Thread.Sleep(50);
                    TrySetState(ConnectionState.Completion, ConnectionState.Idle);
                    dispatcher.OnError(SECSErrors.T2TimeOut, sender.GetCurrentMessage());
                    sender.SetCurrentMessage(null);
                }
            }
            // A separate if rather than else: the branch above leaves LineControl or Idle, so this
            // runs only when the expiry found Receive.
            if (state == ConnectionState.Receive)
            {
                handler.ResetReceiveBuffer();
                TrySetState(ConnectionState.Receive, ConnectionState.Completion);
                SendNak();
                TrySetState(ConnectionState.Completion, ConnectionState.Idle);
                GetLogger().Error(StringTable.GetString(13866));
                dispatcher.OnError(SECSErrors.T2TimeOut, null);
            }
        }

        private void HandleT3Timeout(Secs1EventArgs e)
        {
            // A message with a T3 timeout is first untracked, so it no longer takes part in
            // timeout monitoring, and is then reported as an error carrying T3.
            if (e.Message != null)
            {
                UntrackTransaction(e.Message);
            }
            GetLogger().Debug(StringTable.GetString(13960));
            // When e.Message is null, the event carries a null transaction; this path queues an
            // event rather than calling OnError.
            dispatcher.EnqueueEvent(SECSEventType.Error, e.Message?.Transaction, SECSErrors.T3TimeOut);
        }

        /// <summary>
        /// Resets the whole handler, not just its receive buffer, and leaves both the state and the
        /// T4 timer untouched before reporting.
        /// </summary>
        private void HandleT4Timeout()
        {
            handler.Reset();
            GetLogger().Debug(string.Format(StringTable.GetString(14056), state));
            GetLogger().Error(StringTable.GetString(14174));
            dispatcher.OnError(SECSErrors.T4TimeOut, null);
        }

        /// <summary>
        /// Writes the device id and, if IsGenSysBytes is set, the system bytes onto the caller's
        /// own message object before queuing it.
        /// </summary>
        internal void EnqueueMessage(SECSMessage message)
        {
            message.SetDeviceId(GetSettings().DeviceID);
            // Each queued message gets the configured device id, and a fresh system-bytes value
            // from the generator unless it keeps its own (a reply keeps its primary's).
            if (message.IsGenSysBytes)
                message.SystemBytes = idGenerator.NextSequence();
            sender.EnqueueMessage(message);
        }
    }
}
