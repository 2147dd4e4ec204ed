/*
 * Watches SECS transaction and line timers on a worker thread and reports expiries through
 * EventRaised. Transactions are keyed by SystemBytes and expire after T3 seconds, while T1, T2 and
 * T4 are single timers keyed by their signal with their own limits. Callers on other threads start
 * and stop these under syncRoot. About every 100 ms, DoWork takes the same lock, removes expired
 * entries, queues one event for each, and then raises the queued events in order. A T3 event
 * carries the timed-out message; the other timer events carry none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using App.Startup;
using Ralvelix.RenraTec;
using SecsSignals;
using LicenseSupport;
using SecsEvents;
using ResourceStrings;
using Workers;

namespace SecsTransactions
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal partial class TransactionMonitor : ThreadedWorker
    {
        /// <summary>
        /// Limits for T1 and T2 in seconds, compared with elapsed time by a strict greater-than.
        /// </summary>
        private double t1Timeout;

        private double t2Timeout;

        /// <summary>
        /// T3 and T4 limits, also in seconds, though stored as whole numbers.
        /// </summary>
        private long t3Timeout;

        private long t4Timeout;

        private string name;

        private bool enabled;

        private object syncRoot;

        /// <summary>
        /// Expiry events found by the checks, drained by DoWork after both checks have run in the
        /// same pass.
        /// </summary>
        private Queue<Secs1EventArgs> pendingEvents;

        /// <summary>
        /// Open transactions keyed by SystemBytes; a second message with the same SystemBytes
        /// replaces the first and restarts its clock.
        /// </summary>
        private Dictionary<long, TransactionMonitor.PendingTransaction> transactions;

        /// <summary>
        /// Running line timers, at most one per signal; starting one again resets its start time.
        /// </summary>
        private Dictionary<LayerSignal, TransactionMonitor.PendingTransaction> timers;

        internal delegate void MessageEventHandler(Secs1EventArgs e);

        public event TransactionMonitor.MessageEventHandler EventRaised;

        public TransactionMonitor(double t1, double t2, long t3, long t4, string name)
        {
            StartupHelper.Initialize();
            this.syncRoot = new object();
            this.pendingEvents = new Queue<Secs1EventArgs>();
            this.transactions = new Dictionary<long, TransactionMonitor.PendingTransaction>();
            this.timers = new Dictionary<LayerSignal, TransactionMonitor.PendingTransaction>();
            this.t1Timeout = t1;
            this.t2Timeout = t2;
            this.t3Timeout = t3;
            this.t4Timeout = t4;
            this.enabled = true;
            this.name = name;
        }

        public override string Name
        {
            get
            {
                return this.name + StringTable.GetString(16034);
            }
        }

        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    lock (this.syncRoot)
                    {
                        this.CheckTransactionTimeouts();
                        this.CheckTimers();
                        // Handlers run on this worker thread while syncRoot is held, so calls to
                        // the start, stop, track and untrack methods from other threads wait until
                        // all handlers return; a handler calling them re-enters the lock on this
                        // thread.
                        while (this.pendingEvents.Count > 0)
                        {
                            Secs1EventArgs eventArgs = this.pendingEvents.Dequeue();
                            if (eventArgs.Signal == LayerSignal.T3 && eventArgs.Message != null)
                            {
                                Logger.Debug(string.Format(StringTable.GetString(16060), eventArgs.Message.SystemBytes));
                            }
                            if (this.EventRaised != null)
                            {
                                // If a handler throws, that event is already dequeued and is not
                                // raised again; events behind it stay queued and are raised on the
                                // next pass.
                                this.EventRaised(eventArgs);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(StringTable.GetString(16160), exception);
                }
                Thread.Sleep(100);
            }
        }

        private void CheckTransactionTimeouts()
        {
            try
            {
                // Keys are copied first because removing from a Dictionary while enumerating its
                // Keys throws InvalidOperationException.
                List<long> keys = new List<long>();
                foreach (long key in this.transactions.Keys)
                {
                    keys.Add(key);
                }
                for (int i = 0; i < keys.Count; i++)
                {
                    TransactionMonitor.PendingTransaction transaction = this.transactions[keys[i]];
                    DateTime now = DateTime.Now;
                    TimeSpan timeSpan = now - transaction.StartTime;
                    double elapsed = timeSpan.TotalMilliseconds / 1000d;
                    // Example: with t3Timeout 45, a transaction tracked 45.2 s ago gives elapsed
                    // 45.2 > 45 and is removed, so its T3 event is queued exactly once; at exactly
                    // 45.0 it waits for a later pass.
                    if (elapsed > this.t3Timeout)
                    {
                        Logger.Debug(string.Format(StringTable.GetString(16194), elapsed, transaction.MessageId));
                        Logger.Info(string.Format(StringTable.GetString(16270), elapsed, transaction.MessageId));
                        this.transactions.Remove(keys[i]);
                        Secs1EventArgs eventArgs = new Secs1EventArgs();
                        eventArgs.Signal = LayerSignal.T3;
                        eventArgs.Message = transaction.Message;
                        this.pendingEvents.Enqueue(eventArgs);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(10072), exception);
            }
        }

        /// <summary>
        /// Uses the same copy-then-remove pattern as the transaction check, applied to the single
        /// T1, T2 and T4 timers.
        /// </summary>
        private void CheckTimers()
        {
            try
            {
                List<LayerSignal> signals = new List<LayerSignal>();
                foreach (LayerSignal item in this.timers.Keys)
                {
                    signals.Add(item);
                }
                for (int i = 0; i < signals.Count; i++)
                {
                    DateTime now = DateTime.Now;
                    LayerSignal signal = signals[i];
                    TransactionMonitor.PendingTransaction timer = this.timers[signal];
                    TimeSpan timeSpan = now - timer.StartTime;
                    double elapsed = timeSpan.TotalMilliseconds / 1000d;
                    if ((signal == LayerSignal.T1 && elapsed > this.t1Timeout) || (signal == LayerSignal.T2 && elapsed > this.t2Timeout) || (signal == LayerSignal.T4 && elapsed > this.t4Timeout))
                    {
                        Logger.Debug(string.Format(StringTable.GetString(16314), elapsed, signal));
                        this.timers.Remove(signal);
                        Secs1EventArgs eventArgs = new Secs1EventArgs();
                        eventArgs.Signal = signal;
                        eventArgs.Message = null;
                        this.pendingEvents.Enqueue(eventArgs);
                    }
                    else if (signal != LayerSignal.T1 && signal != LayerSignal.T2 && signal != LayerSignal.T4)
                    {
                        Logger.Debug(string.Format(StringTable.GetString(10302), signal, elapsed));
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(10358), exception);
            }
        }

        /// <summary>
        /// Records now as the start time of the signal, replacing any running entry, so a restart
        /// begins a fresh interval; MessageId holds only the numeric value of the signal.
        /// </summary>
        private void StartTimer(LayerSignal signal)
        {
            try
            {
                lock (this.syncRoot)
                {
                    TransactionMonitor.PendingTransaction item = new TransactionMonitor.PendingTransaction
                    {
                        MessageId = (int)signal,
                        Message = null,
                        StartTime = DateTime.Now
                    };
                    this.timers[signal] = item;
                }
                // T1 starts and stops are not logged; the other signals are.
                if (signal != LayerSignal.T1)
                {
                    Logger.Debug(string.Format(StringTable.GetString(16396), signal));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(16430), exception);
            }
        }

        /// <summary>
        /// Stopping a timer that is not running changes nothing but still writes the debug line.
        /// </summary>
        private void StopTimer(LayerSignal signal)
        {
            try
            {
                lock (this.syncRoot)
                {
                    if (this.timers.ContainsKey(signal))
                    {
                        this.timers.Remove(signal);
                    }
                }
                if (signal != LayerSignal.T1)
                {
                    Logger.Debug(string.Format(StringTable.GetString(16478), signal));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(16510), exception);
            }
        }

        public void StartT1Timer()
        {
            this.StartTimer(LayerSignal.T1);
        }

        public void StartT2Timer()
        {
            this.StartTimer(LayerSignal.T2);
        }

        public void StartT4Timer()
        {
            this.StartTimer(LayerSignal.T4);
        }

        /// <summary>
        /// Null messages are ignored; otherwise the message is timed for T3 from now under its
        /// SystemBytes, until UntrackTransaction or expiry removes it.
        /// </summary>
        public void TrackTransaction(SECSMessage message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                lock (this.syncRoot)
                {
                    // The struct is filled field by field, which C# requires before it can be used
                    // as a value.
                    TransactionMonitor.PendingTransaction item;
                    item.MessageId = message.SystemBytes;
                    item.Message = message;
                    item.StartTime = DateTime.Now;
                    this.transactions[item.MessageId] = item;
                }
                Logger.Debug(string.Format(StringTable.GetString(16556), message.SystemBytes));
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(16622), exception);
            }
        }

        public void StopT1Timer()
        {
            this.StopTimer(LayerSignal.T1);
        }

        public void StopT2Timer()
        {
            this.StopTimer(LayerSignal.T2);
        }

        public void StopT4Timer()
        {
            this.StopTimer(LayerSignal.T4);
        }

        /// <summary>
        /// Removes by SystemBytes only, so whichever tracked message holds the same SystemBytes is
        /// cleared; the debug line is written whether or not one was found.
        /// </summary>
        public void UntrackTransaction(SECSMessage message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                lock (this.syncRoot)
                {
                    if (this.transactions.ContainsKey(message.SystemBytes))
                    {
                        this.transactions.Remove(message.SystemBytes);
                    }
                }
                Logger.Debug(string.Format(StringTable.GetString(16676), message.SystemBytes));
            }
            catch (Exception exception)
            {
                Logger.Error(StringTable.GetString(16740), exception);
            }
        }

        /// <summary>
        /// Runs once before first use of the type; Validate throws when the provider named in the
        /// attribute grants no license.
        /// </summary>
        static TransactionMonitor()
        {
            LicenseManager.Validate(typeof(TransactionMonitor));
        }

        /// <summary>
        /// Entry shared by both tables: for a transaction, MessageId is the SystemBytes and Message
        /// is the message; for a timer, MessageId is the signal value and Message is null.
        /// </summary>
        private struct PendingTransaction
        {
            public long MessageId;

            public SECSMessage Message;

            public DateTime StartTime;
        }
    }
}
