/*
 * Turns a SECS session's send, receive and error notifications into queued events and delivers
 * them on this worker's own thread. The On… methods and EnqueueEvent build an event and add it to
 * eventQueue under syncRoot. DoWork takes events off the queue one at a time, and DispatchEvent
 * logs each one and raises EventRaised. A sent primary with the W-bit set is parked in
 * pendingReplies, keyed by its system bytes, and the session tracks it. A reply is matched only if
 * that send was reported through OnMessageSent before OnMessageReceived sees the reply; otherwise
 * the reply is reported as an unknown message.
 */
using App.ErrorMessages;
using Conversion;
using Workers;
using Ralvelix.RenraTec;
using LicenseSupport;
using SecsConnection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using ResourceStrings;

namespace SecsEvents
{
    /// <summary>
    /// SECS-I 驱动的事件队列,在工作线程中记录并分发收发消息事件
    /// </summary>
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal class SecsEventDispatcher : ThreadedWorker
    {
        /// <summary>
        /// Shared lock for eventQueue and pendingReplies. DoWork also holds it while dispatching,
        /// so producers wait while EventRaised handlers run.
        /// </summary>
        private object syncRoot;

        private Queue<SecsEventArgs> eventQueue;

        /// <summary>
        /// Holds sent W-bit primaries waiting for a reply, keyed by system bytes. Entries are
        /// removed only when OnMessageReceived matches a reply.
        /// </summary>
        private Dictionary<long, SECSMessage> pendingReplies;

        private string id;

        private SecsSession session;

        public event SecsSession.MessageEventHandler EventRaised;

        static SecsEventDispatcher()
        {
            // Runs once per type. If the license check fails, Validate throws, and the type cannot
            // be used.
            LicenseManager.Validate(typeof(SecsEventDispatcher));
        }

        /// <summary>
        /// The name is used as the prefix of the worker Name, and the driver is the session that matched
        /// requests are sent through.
        /// </summary>
        internal SecsEventDispatcher(string name, SecsSession driver)
        {
            syncRoot = new object();
            eventQueue = new Queue<SecsEventArgs>();
            pendingReplies = new Dictionary<long, SECSMessage>();
            id = name;
            session = driver;
        }

        /// <summary>
        /// Handles one event per pass and sleeps 50 ms when the queue is empty. An event is
        /// dequeued before it is dispatched, so if a handler throws, that event is logged and
        /// dropped, and the loop carries on.
        /// </summary>
        protected override void DoWork()
        {
           
            while (IsRunning)
            {
                try
                {
                    if (eventQueue.Count > 0)
                    {
                        lock (syncRoot)
                        {
                            SecsEventArgs outChangeEvent = eventQueue.Dequeue();
                            DispatchEvent(outChangeEvent);
                        }
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(StringTable.GetString(12558), ex);
                }
            }
        }

        public override string Name => id + StringTable.GetString(12604);

        /// <summary>
        /// Logs the event by its type, then passes its four fields to EventRaised. Error and any
        /// other unlisted type go to the default branch.
        /// </summary>
        private void DispatchEvent(SecsEventArgs outChangeEvent)
        {
            switch (outChangeEvent.EventType)
            {
                // The send and receive cases read Transaction without a null check, because the
                // methods that enqueue these types always set it.
                case SECSEventType.PrimaryRcvd:
                    Logger.Warn(string.Format(StringTable.GetString(12644), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Primary)));
                    break;
                case SECSEventType.SecondaryRcvd:
                    Logger.Warn(string.Format(StringTable.GetString(12644), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Secondary)));
                    break;
                case SECSEventType.PrimarySent:
                    Logger.Warn(string.Format(StringTable.GetString(12668), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Primary)));
                    break;
                case SECSEventType.SecondarySent:
                    Logger.Warn(string.Format(StringTable.GetString(12668), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Secondary)));
                    break;
                default:
                    Logger.Warn(string.Format(StringTable.GetString(12692), outChangeEvent.Error, outChangeEvent.ErrorText));
                    // Error events may have no transaction (OnError with a null message) or no
                    // primary (an unmatched reply), so each part is logged only if present.
                    if (outChangeEvent.Transaction != null && outChangeEvent.Transaction.Primary != null)
                        Logger.Debug(string.Format(StringTable.GetString(12778), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Primary)));
                    if (outChangeEvent.Transaction != null &&outChangeEvent.Transaction.Secondary != null)
                        Logger.Debug(string.Format(StringTable.GetString(12778), SecsMessageFormatter.FormatMessage(outChangeEvent.Transaction.Secondary)));
                 
                    break;
            }
            if (this.EventRaised != null)
            {
                this.EventRaised(outChangeEvent.EventType, outChangeEvent.Transaction, outChangeEvent.Error, outChangeEvent.ErrorText);
            }
        }

        /// <summary>
        /// An even function number marks a reply. For example, S1F2 is looked up by its system
        /// bytes to find the S1F1 it answers. An odd function number marks a new primary.
        /// </summary>
        internal void OnMessageReceived(SECSMessage message)
        {
            lock (syncRoot)
            {
                SecsEventArgs eventArgs = new SecsEventArgs();
                eventArgs.Error = SECSErrors.None;
                eventArgs.ErrorText = "";
                SECSTransaction transaction = null;
                if (message.Function % 2 == 0)
                {
                    if (pendingReplies.ContainsKey(message.SystemBytes))
                    {
                        SECSMessage pending = pendingReplies[message.SystemBytes];
                        // Ends the session tracking that OnMessageSent started for this primary,
                        // then drops the pending entry so that a second reply with the same system
                        // bytes counts as unknown.
                        session.UntrackTransaction(pending);
                        pendingReplies.Remove(message.SystemBytes);
                        // Function 0 is even, so an SxF0 abort reaches this branch. For example,
                        // S5F0 answering a pending S5F1 yields an Error event whose transaction
                        // holds both messages.
                        if (message.Stream < 1 || message.Function < 1)
                        {
                            transaction = pending.Transaction;
                            transaction.Secondary = message;
                            eventArgs.EventType = SECSEventType.Error;
                            eventArgs.Error = SECSErrors.RcvdAbortMessage;
                            eventArgs.ErrorText = SecsErrorMessages.GetErrorMessage(SECSErrors.RcvdAbortMessage);
                            eventArgs.Transaction = transaction;
                        }
                        else
                        {
                            transaction = pending.Transaction;
                            transaction.Secondary = message;
                            eventArgs.EventType = SECSEventType.SecondaryRcvd;
                            eventArgs.Transaction = transaction;
                        }
                    }
                    else
                    {
                        // No pending primary has these system bytes, so the transaction carries
                        // only the reply, with Primary left null.
                        transaction = new SECSTransaction();
                        transaction.Primary = null;
                        transaction.Secondary = message;
                        eventArgs.EventType = SECSEventType.Error;
                        eventArgs.Error = SECSErrors.RcvdUnknownMessage;
                        eventArgs.ErrorText = SecsErrorMessages.GetErrorMessage(eventArgs.Error);
                        eventArgs.Transaction = transaction;
                    }
                }
                else
                {
                    // A received primary starts a new transaction. ExpectReply follows its W-bit,
                    // telling later code whether a reply must be sent.
                    transaction = new SECSTransaction();
                    transaction.Primary = message;
                    transaction.SystemBytes = message.SystemBytes;
                    transaction.Secondary = null;
                    transaction.ExpectReply = message.WBit;
                    transaction.DeviceID = message.GetDeviceId();
                    eventArgs.EventType = SECSEventType.PrimaryRcvd;
                    eventArgs.Transaction = transaction;
                }
                eventQueue.Enqueue(eventArgs);
            }
        }

        /// <summary>
        /// Expects message.Transaction to be set already; for primaries it is dereferenced below.
        /// Secondaries only report the existing transaction and do not change it.
        /// </summary>
        internal void OnMessageSent(bool isPrimary, SECSMessage message)
        {
            lock (syncRoot)
            {
                SecsEventArgs eventArgs = new SecsEventArgs();
                eventArgs.Error = SECSErrors.None;
                eventArgs.ErrorText = "";
                eventArgs.Transaction = message.Transaction;
                if (isPrimary)
                {
                    eventArgs.Transaction.DeviceID = message.GetDeviceId();
                    eventArgs.Transaction.SystemBytes = message.SystemBytes;
                    eventArgs.Transaction.ExpectReply = message.WBit;
                    eventArgs.EventType = SECSEventType.PrimarySent;
                    // A sent W-bit primary waits here for its reply, and its T3 runs from now.
                    if (message.WBit)
                    {
                        // The indexer replaces any entry with the same system bytes instead of
                        // throwing, so the newer primary is the one a reply will match.
                        pendingReplies[message.SystemBytes] = message;
                        session.TrackTransaction(message);
                    }
                }
                else
                {
                    eventArgs.EventType = SECSEventType.SecondarySent;
                }
                eventQueue.Enqueue(eventArgs);
            }
        }

        /// <summary>
        /// The message may be null, and the event then carries no transaction.
        /// </summary>
        internal void OnError(SECSErrors error, SECSMessage message)
        {
            // Always produces an Error event. The text comes from the error code, not from the
            // message.
            lock (syncRoot)
            {
                SecsEventArgs eventArgs = new SecsEventArgs();
                eventArgs.EventType = SECSEventType.Error;
                eventArgs.Error = error;
                eventArgs.ErrorText = SecsErrorMessages.GetErrorMessage(error);
                if (message != null)
                    eventArgs.Transaction = message.Transaction;
                else
                    eventArgs.Transaction = null;
                eventQueue.Enqueue(eventArgs);
            }
        }

        /// <summary>
        /// Lets callers queue any event type with an existing transaction. ErrorText is still
        /// looked up from the code, including SECSErrors.None.
        /// </summary>
        internal void EnqueueEvent(SECSEventType eventType, SECSTransaction transaction, SECSErrors error)
        {
            lock (syncRoot)
            {
                SecsEventArgs eventArgs = new SecsEventArgs();
                eventArgs.EventType = eventType;
                eventArgs.Error = error;
                eventArgs.ErrorText = SecsErrorMessages.GetErrorMessage(error);
                eventArgs.Transaction = transaction;
                eventQueue.Enqueue(eventArgs);
            }
        }
    }
}
