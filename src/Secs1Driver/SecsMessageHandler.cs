/*
 * Implements the receive side of a SECS-I serial link: each incoming byte is classified either as
 * a handshake code (ENQ, EOT, ACK, NAK) or as part of a data block, and acted on according to the
 * session's connection state. Handshake codes drive the session through Idle, LineControl, Send,
 * Receive and Completion. They start and stop the T1, T2 and T4 timers, and on ACK or NAK they
 * advance the sender's block queue or retry it. Data bytes are collected under a lock into a
 * length-prefixed block, checksummed, acknowledged, and either stored as a fragment or, on the
 * final block, joined with earlier fragments and decoded into a message for the event dispatcher.
 * The session, sender and dispatcher are shared with the caller, and a logger must be set before
 * any byte is processed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SecsMessages;
using Conversion;
using SecsDecoding;
using SecsBlockTransfer;
using SecsEvents;
using Ralvelix.RenraTec;
using StringTable = ResourceStrings.StringTable;

namespace Secs1Driver
{
    /// <summary>
    /// The static constructor below validates this attribute's license once, before the type is
    /// first used; LicenseManager.Validate throws if validation fails.
    /// </summary>
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    class SecsMessageHandler
    {
        /// <summary>
        /// Guards receiveBuffer, blockLength and fragments, which are touched by byte processing
        /// and by the reset methods.
        /// </summary>
        private object syncRoot;
        /// <summary>
        /// Earlier blocks of a multi-block message whose end flag was clear, kept in arrival order
        /// until the final block arrives.
        /// </summary>
        private List<MessageFragment> fragments;
        private List<byte> receiveBuffer;
        /// <summary>
        /// Declared length of the block being received, taken from its first byte; 0 means no block
        /// has started yet.
        /// </summary>
        private int blockLength;
        private string name;
        private SecsConnection.SecsSession session;
        private SecsMessageSender sender;
        private SecsEventDispatcher events;

        static SecsMessageHandler()
        {
            LicenseManager.Validate(typeof(SecsMessageHandler));
        }
        
        internal SecsMessageHandler(string name, SecsConnection.SecsSession session, SecsMessageSender sender, SecsEventDispatcher events)
        {
            syncRoot = new object();
            fragments = new List<MessageFragment>();
            receiveBuffer = new List<byte>();

            this.name = name;
            this.session = session;
            this.sender = sender;
            this.events = events;
        }

        internal log4net.ILog GetLogger()
        {
            return this.logger;
        }

        internal void SetLogger(log4net.ILog value)
        {
            this.logger = value;
        }

        /// <summary>
        /// Discards only the partial block, keeping any stored fragments of a multi-block message;
        /// Reset below also drops those fragments.
        /// </summary>
        internal void ResetReceiveBuffer()
        {
            lock (syncRoot)
            {
                receiveBuffer.Clear();
                blockLength = 0;
            }
        }

        internal void Reset()
        {
            lock (syncRoot)
            {
                receiveBuffer.Clear();
                fragments.Clear();
                blockLength = 0;
            }
        }

        /// <summary>
        /// Entry point for every received byte; the logger must already be set, because every path
        /// logs.
        /// </summary>
        internal void ProcessByte(byte value)
        {
            // Outside Receive, the four handshake values are line control. Inside Receive they are
            // treated as data, because a block's length, header, body or checksum bytes can take
            // those same values.
            if (session.GetState() != SecsStates.ConnectionState.Receive && (value == (byte)SecsHandshake.HandshakeCode.Eot || value == (byte)SecsHandshake.HandshakeCode.Enq || value == (byte)SecsHandshake.HandshakeCode.Ack || value == (byte)SecsHandshake.HandshakeCode.Nak))
            {
                HandleControlChar((SecsHandshake.HandshakeCode)value);
            }
            else
            {
                HandleDataByte(value);
            }
        }
        
        private void HandleControlChar(SecsHandshake.HandshakeCode code)
        {
            // The third format argument adds an extra resource text only for ACK and NAK.
            this.GetLogger().Info(string.Format(StringTable.GetString(14266), code, (int)code, (code == SecsHandshake.HandshakeCode.Ack || code == SecsHandshake.HandshakeCode.Nak) ? StringTable.GetString(14316) : ""));

            if (session.GetState() == SecsStates.ConnectionState.Idle)
            {
                if (code == SecsHandshake.HandshakeCode.Enq)
                {
                    // A zero result from TrySetState is treated as the transition having taken
                    // place. Otherwise another bid already moved the state, and it is handled as
                    // contention.
                    if (session.TrySetState(SecsStates.ConnectionState.Idle, SecsStates.ConnectionState.LineControl) == 0)
                    {
                        // Answering the peer's ENQ with EOT grants it the line, so the state moves
                        // on to Receive with an empty buffer ready for the length byte.
                        session.SendEot();
                        session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Receive);

                        lock (syncRoot)
                        {
                            blockLength = 0;
                            receiveBuffer.Clear();
                        }
                    }
                    else
                    {
                        GetLogger().Debug(StringTable.GetString(14322));
                        ResolveContention();
                    }
                }
                else if (code == SecsHandshake.HandshakeCode.Eot)
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14382), session.GetState()));
                }
                else if (code == SecsHandshake.HandshakeCode.Ack)
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14444), session.GetState()));
                }
                else
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14506), session.GetState()));
                }
            }
            else if (session.GetState() == SecsStates.ConnectionState.LineControl)
            {
                if (code == SecsHandshake.HandshakeCode.Eot)
                {
                    // EOT in LineControl answers this side's ENQ. The queued block is sent, then
                    // the state moves to Completion and T2 restarts to wait for the peer's ACK or
                    // NAK.
                    if (session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Send) == 0)
                    {
                        session.StopTimer(SecsSignals.LayerSignal.T2);
                        session.SendQueuedMessage();
                        session.TrySetState(SecsStates.ConnectionState.Send, SecsStates.ConnectionState.Completion);
                        session.StartTimer(SecsSignals.LayerSignal.T2);
                    }
                    else
                    {
                        GetLogger().Debug(StringTable.GetString(14568));
                    }
                }
                else if (code == SecsHandshake.HandshakeCode.Enq)
                {
                    GetLogger().Debug(StringTable.GetString(14322));
                    // Both sides bid with ENQ at once; ResolveContention decides which one yields.
                    ResolveContention();
                }
                else if (code == SecsHandshake.HandshakeCode.Ack)
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14444), session.GetState()));
                }
                else
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14506), session.GetState()));
                }
            }
            else if (session.GetState() == SecsStates.ConnectionState.Send)
            {
                // While sending, no handshake code changes anything; each is only logged.
                if (code == SecsHandshake.HandshakeCode.Enq)
                    GetLogger().Debug(string.Format(StringTable.GetString(14696), session.GetState()));
                else if (code == SecsHandshake.HandshakeCode.Eot)
                    GetLogger().Debug(string.Format(StringTable.GetString(14756), session.GetState()));
                else if (code == SecsHandshake.HandshakeCode.Ack)
                    GetLogger().Debug(string.Format(StringTable.GetString(14816), session.GetState()));
                else
                    GetLogger().Debug(string.Format(StringTable.GetString(14876), session.GetState()));
            }
            else if (session.GetState() == SecsStates.ConnectionState.Receive)
            {
                // Passes the code on to be buffered as an ordinary data byte.
                HandleDataByte((byte)code);
            }
            else if (session.GetState() == SecsStates.ConnectionState.Completion)
            {
                if (code == SecsHandshake.HandshakeCode.Ack)
                {
                    session.StopTimer(SecsSignals.LayerSignal.T2);

                    // More blocks queued means the message is multi-block. The next block becomes
                    // current and is bid for with ENQ via Idle and LineControl, with the retry
                    // budget reset from settings.
                    if (sender.GetBlockQueue().Count > 0)
                    {
                        sender.SetCurrentBlock(sender.GetBlockQueue().Dequeue());

                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);
                        session.TrySetState(SecsStates.ConnectionState.Idle, SecsStates.ConnectionState.LineControl);
                        session.SendEnq();
                        sender.SetRetryCount(session.GetSettings().RetryCount);

                        GetLogger().Debug(StringTable.GetString(14936));
                    }
                    else
                    {
                        bool isPrimary = true;
                        // An odd function number counts as primary and an even one as a reply:
                        // function 1 gives true, function 2 gives false.
                        if ((sender.GetCurrentMessage().Function % 2) == 0) isPrimary = false;

                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);
                        events.OnMessageSent(isPrimary, sender.GetCurrentMessage());
                        sender.SetCurrentMessage(null);
                    }
                }
                else if (code == SecsHandshake.HandshakeCode.Nak)
                {
                    session.StopTimer(SecsSignals.LayerSignal.T2);

                    // Each NAK consumes one retry. With RetryCount 3, the fourth NAK finds 0 and
                    // ends the message with an RcvdNAK error event for its transaction.
                    if (sender.GetRetryCount() > 0)
                    {
                        // The NAK arrives in Completion: the line goes back to LineControl and
                        // the same block is bid for again.
                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.LineControl);
                        session.SendEnq();
                        sender.SetRetryCount(sender.GetRetryCount() - 1);

                        GetLogger().Debug(StringTable.GetString(14992));
                    }
                    else
                    {
                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);

                        GetLogger().Debug(StringTable.GetString(15052));
                        events.EnqueueEvent(SECSEventType.Error, sender.GetCurrentMessage().Transaction, SECSErrors.RcvdNAK);
                        sender.SetCurrentMessage(null);
                    }
                }
            }
        }
        
        private void HandleDataByte(byte value)
        {
            if (session.GetState() == SecsStates.ConnectionState.Receive)
            {
                lock (syncRoot)
                {
                    receiveBuffer.Add(value);

                    // An empty block so far means this byte is the length byte, so T2, which was
                    // waiting for the block to start, is stopped.
                    if (blockLength == 0)
                    {
                        blockLength = receiveBuffer[0];

                        session.StopTimer(SecsSignals.LayerSignal.T2);

                        // A block must hold at least the 10 header bytes and at most 254 bytes.
                        // Out of range, the block is dropped and the state moves to Completion,
                        // where later bytes are only logged while T1 keeps restarting.
                        if (blockLength < 10 || blockLength > 254)
                        {
                            GetLogger().Debug(string.Format(StringTable.GetString(15106), blockLength));

                            blockLength = 0;
                            receiveBuffer.Clear();

                            session.TrySetState(SecsStates.ConnectionState.Receive, SecsStates.ConnectionState.Completion);
                            session.StartTimer(SecsSignals.LayerSignal.T1);

                            return;
                        }
                    }
                    else
                    {
                        // Any later byte stops T1; it restarts below if the block is still
                        // incomplete.
                        session.StopTimer(SecsSignals.LayerSignal.T1);
                    }

                    byte[] buffer = receiveBuffer.ToArray();

                    // A full block is the length byte, blockLength bytes and 2 checksum bytes. For
                    // blockLength 10 that is 13 bytes with an empty body; for 254 it is 257 bytes
                    // with a 244-byte body.
                    if (blockLength == receiveBuffer.Count - 3)
                    {
                        byte[] header = new byte[10];
                        Array.Copy(buffer, 1, header, 0, 10);

                        byte[] checksum = new byte[2];
                        Array.Copy(buffer, buffer.Length - 2, checksum, 0, 2);

                        // Body size is the total minus 13: 1 length byte, 10 header bytes and 2
                        // checksum bytes.
                        byte[] body = new byte[buffer.Length - 13];
                        Array.Copy(buffer, header.Length + 1, body, 0, body.Length);

                        GetLogger().Info(string.Format(StringTable.GetString(15172), SecsMessageFormatter.BinaryToHex(header), SecsMessageFormatter.BinaryToHex(body), SecsMessageFormatter.BinaryToHex(checksum)));

                        // The checksum is big-endian. It is compared with a plain sum of every
                        // byte between the length byte and the checksum, which at most is 254 ×
                        // 255 = 64770, so it fits in 16 bits without masking.
                        int receivedChecksum = (checksum[0] << 8) | checksum[1];
                        // The top bit of header byte 4 marks the final block of a message; clear
                        // means more blocks follow.
                        int lastBlockBit = header[4] & 0x80;

                        int sum = 0;

                        for (int i = 1; i < receiveBuffer.Count - 2; i++)
                        {
                            sum += receiveBuffer[i];
                        }

                        if (receivedChecksum != sum)
                        {
                            // A bad checksum returns the line to Idle and sends NAK, discarding
                            // this block without touching stored fragments.
                            session.TrySetState(session.GetState(), SecsStates.ConnectionState.Idle);
                            session.SendNak();

                            GetLogger().Debug(StringTable.GetString(15252));
                        }
                        else
                        {
                            // Stored fragments mean T4 was started after the previous block, and
                            // this block arrived in time.
                            if (fragments.Count > 0)
                                session.StopTimer(SecsSignals.LayerSignal.T4);

                            session.TrySetState(session.GetState(), SecsStates.ConnectionState.Idle);
                            session.SendAck();

                            // A non-final block is kept for joining, and T4 is started to wait for
                            // the next block.
                            if (lastBlockBit == 0)
                            {
                                MessageFragment fragment = new MessageFragment();
                                fragment.Header = header;
                                fragment.Body = body;
                                fragment.Checksum = checksum;

                                fragments.Add(fragment);

                                GetLogger().Debug(StringTable.GetString(15332));

                                session.StartTimer(SecsSignals.LayerSignal.T4);
                            }
                            else
                            {
                                // With no stored fragments this block is the whole message,
                                // decoded from its own header and body.
                                if (fragments.Count == 0)
                                {
                                    GetLogger().Debug(StringTable.GetString(15410));

                                    SecsDecoder decoder = new SecsDecoder();

                                    SECSMessage message = decoder.ParseHeader(header);
                                    SECSItem root = decoder.Decode(body);

                                    // A null decode result leaves the message with whatever Root
                                    // ParseHeader gave it.
                                    if (root != null) message.Root = root;

                                    events.OnMessageReceived(message);
                                }
                                else
                                {
                                    GetLogger().Debug(StringTable.GetString(15492));

                                    SecsDecoder decoder = new SecsDecoder();

                                    // The message header comes from the final block, while the
                                    // bodies of all earlier blocks are concatenated in arrival
                                    // order ahead of this one. The stored fragments are cleared
                                    // before decoding.
                                    SECSMessage message = decoder.ParseHeader(header);
                                    List<byte> joined = new List<byte>();

                                    for (int i = 0; i < fragments.Count; i++)
                                    {
                                        joined.AddRange(fragments[i].Body);
                                    }
                                    fragments.Clear();

                                    joined.AddRange(body);
                                    byte[] data = joined.ToArray();

                                    SECSItem root = decoder.Decode(data);
                                    if (root != null) message.Root = root;

                                    events.OnMessageReceived(message);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The block is still short, so T1 restarts to time the gap until the next
                        // byte.
                        session.StartTimer(SecsSignals.LayerSignal.T1);
                    }
                }
            }
            else if (session.GetState() == SecsStates.ConnectionState.Completion)
            {
                // Reached after an out-of-range length byte. Each stray byte restarts T1 so the
                // wait lasts until the line goes quiet, and nothing is buffered.
                session.StopTimer(SecsSignals.LayerSignal.T1);

                GetLogger().Info(string.Format(StringTable.GetString(15572), value));

                session.StartTimer(SecsSignals.LayerSignal.T1);
            }
            else
            {
                // In any other state a data byte is logged and otherwise ignored.
                GetLogger().Info(string.Format(StringTable.GetString(15628), session.GetState(), value));
            }
        }
        
        /// <summary>
        /// Settles an ENQ collision. When the local role is EQP it keeps its own bid and only logs.
        /// Otherwise it gives way: T2 stops, the state steps through Completion back to
        /// LineControl, EOT grants the peer the line, and receiving starts with a cleared block
        /// buffer. The sender's current block is left untouched here.
        /// </summary>
        private void ResolveContention()
        {
            if (session.GetState() == SecsStates.ConnectionState.LineControl)
            {
                if (session.GetSettings().MasterSlave == eSECS1_MS.EQP)
                {
                    GetLogger().Debug(StringTable.GetString(15710));
                }
                else
                {
                    session.StopTimer(SecsSignals.LayerSignal.T2);

                    session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Completion);
                    session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.LineControl);

                    session.SendEot();

                    session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Receive);

                    GetLogger().Debug(StringTable.GetString(15836));

                    ResetReceiveBuffer();
                }
            }
            else
            {
                GetLogger().Debug(string.Format(StringTable.GetString(15934), session.GetState()));
            }
        }

        /// <summary>
        /// Backing field for GetLogger and SetLogger; it stays null until SetLogger is called.
        /// </summary>
        private log4net.ILog logger;
    }
}
