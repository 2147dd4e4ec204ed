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
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    class SecsMessageHandler
    {
        private object syncRoot;
        private List<MessageFragment> fragments;
        private List<byte> receiveBuffer;
        private int blockLength;
        private string name;
        private SecsConnection.SecsSession session;
        private SecsMessageSender sender;
        private SecsEventDispatcher events;

        static SecsMessageHandler()
        {
            LicenseManager.Validate(typeof(SecsMessageHandler));
        }
        
        internal SecsMessageHandler(string e, SecsConnection.SecsSession o, SecsMessageSender r, SecsEventDispatcher s)
        {
            syncRoot = new object();
            fragments = new List<MessageFragment>();
            receiveBuffer = new List<byte>();

            name = e;
            session = o;
            sender = r;
            events = s;
        }

        internal log4net.ILog GetLogger()
        {
            return this.logger;
        }

        internal void SetLogger(log4net.ILog e)
        {
            this.logger = e;
        }

        internal void ResetReceiveBuffer()
        {
            // All buffer and fragment changes are made under syncRoot so resets do not interleave
            // with byte processing.
            lock (syncRoot)
            {
                receiveBuffer.Clear();
                blockLength = 0;
            }
        }

        /// <summary>
        /// Unlike ResetReceiveBuffer, this also drops any stored fragments of a partly received
        /// multi-block message.
        /// </summary>
        internal void Reset()
        {
            lock (syncRoot)
            {
                receiveBuffer.Clear();
                fragments.Clear();
                blockLength = 0;
            }
        }

        internal void ProcessByte(byte e)
        {
            // Handshake characters are only treated as control codes outside Receive; during
            // Receive any byte with those values is block data.
            if (session.GetState() != SecsStates.ConnectionState.Receive && (e == (byte)SecsHandshake.HandshakeCode.Eot || e == (byte)SecsHandshake.HandshakeCode.Enq || e == (byte)SecsHandshake.HandshakeCode.Ack || e == (byte)SecsHandshake.HandshakeCode.Nak))
            {
                HandleControlChar((SecsHandshake.HandshakeCode)e);
            }
            else
            {
                HandleDataByte(e);
            }
        }
        
        private void HandleControlChar(SecsHandshake.HandshakeCode e)
        {
            this.GetLogger().Info(string.Format(StringTable.GetString(14266), e, (int)e, (e == SecsHandshake.HandshakeCode.Ack || e == SecsHandshake.HandshakeCode.Nak) ? StringTable.GetString(14316) : ""));

            if (session.GetState() == SecsStates.ConnectionState.Idle)
            {
                if (e == SecsHandshake.HandshakeCode.Enq)
                {
                    // A zero result means the Idle-to-LineControl switch succeeded; any other
                    // result means this side already took the line, which is contention.
                    if (session.TrySetState(SecsStates.ConnectionState.Idle, SecsStates.ConnectionState.LineControl) == 0)
                    {
                        // The reply goes out while still in LineControl, and only then does the
                        // state move to Receive so the first data byte is taken as a length.
                        session.RejectNotReady();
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
                else if (e == SecsHandshake.HandshakeCode.Eot)
                {
                    GetLogger().Debug(string.Format(StringTable.GetString(14382), session.GetState()));
                }
                else if (e == SecsHandshake.HandshakeCode.Ack)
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
                if (e == SecsHandshake.HandshakeCode.Eot)
                {
                    // After EOT the queued message is sent and the state moves to Completion,
                    // where the peer's ACK or NAK is awaited.
                    if (session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Send) == 0)
                    {
                        session.DispatchLayerSignal(SecsSignals.LayerSignal.T2);
                        session.SendQueuedMessage();
                        session.TrySetState(SecsStates.ConnectionState.Send, SecsStates.ConnectionState.Completion);
                        session.HandleLayerSignal(SecsSignals.LayerSignal.T2);
                    }
                    else
                    {
                        GetLogger().Debug(StringTable.GetString(14568));
                    }
                }
                else if (e == SecsHandshake.HandshakeCode.Enq)
                {
                    GetLogger().Debug(StringTable.GetString(14322));
                    ResolveContention();
                }
                else if (e == SecsHandshake.HandshakeCode.Ack)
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
                if (e == SecsHandshake.HandshakeCode.Enq)
                    GetLogger().Debug(string.Format(StringTable.GetString(14696), session.GetState()));
                else if (e == SecsHandshake.HandshakeCode.Eot)
                    GetLogger().Debug(string.Format(StringTable.GetString(14756), session.GetState()));
                else if (e == SecsHandshake.HandshakeCode.Ack)
                    GetLogger().Debug(string.Format(StringTable.GetString(14816), session.GetState()));
                else
                    GetLogger().Debug(string.Format(StringTable.GetString(14876), session.GetState()));
            }
            else if (session.GetState() == SecsStates.ConnectionState.Receive)
            {
                HandleDataByte((byte)e);
            }
            else if (session.GetState() == SecsStates.ConnectionState.Completion)
            {
                if (e == SecsHandshake.HandshakeCode.Ack)
                {
                    session.DispatchLayerSignal(SecsSignals.LayerSignal.T2);

                    // More queued blocks mean a multi-block send is in progress; the next block is
                    // made current and the line is bid for again with a fresh retry count.
                    if (sender.GetBlockQueue().Count > 0)
                    {
                        sender.SetCurrentBlock(sender.GetBlockQueue().Dequeue());

                        // Completion must pass through Idle before LineControl, since each
                        // TrySetState only moves from the named state.
                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);
                        session.TrySetState(SecsStates.ConnectionState.Idle, SecsStates.ConnectionState.LineControl);
                        session.RejectBusy();
                        sender.SetRetryCount(session.GetSettings().RetryCount);

                        GetLogger().Debug(StringTable.GetString(14936));
                    }
                    else
                    {
                        bool bv = true;
                        // An even function number gives false and an odd one true; the flag is
                        // passed to OnMessageSent.
                        if ((sender.GetCurrentMessage().Function % 2) == 0) bv = false;

                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);
                        events.OnMessageSent(bv, sender.GetCurrentMessage());
                        sender.SetCurrentMessage(null);
                    }
                }
                else if (e == SecsHandshake.HandshakeCode.Nak)
                {
                    session.DispatchLayerSignal(SecsSignals.LayerSignal.T2);

                    // Each NAK uses one retry; once the count reaches zero the message is dropped
                    // and reported as RcvdNAK.
                    if (sender.GetRetryCount() > 0)
                    {
                        // The NAK arrives in Completion: the line goes back to LineControl and
                        // the same block is bid for again.
                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.LineControl);
                        session.RejectBusy();
                        sender.SetRetryCount(sender.GetRetryCount() - 1);

                        GetLogger().Debug(StringTable.GetString(14992));
                    }
                    else
                    {
                        session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.Idle);

                        GetLogger().Debug(StringTable.GetString(15052));
                        // The current message is read before being cleared, since the error event
                        // needs its transaction.
                        events.EnqueueEvent(SECSEventType.Error, sender.GetCurrentMessage().Transaction, SECSErrors.RcvdNAK);
                        sender.SetCurrentMessage(null);
                    }
                }
            }
        }
        
        private void HandleDataByte(byte e)
        {
            if (session.GetState() == SecsStates.ConnectionState.Receive)
            {
                lock (syncRoot)
                {
                    receiveBuffer.Add(e);

                    if (blockLength == 0)
                    {
                        // The first byte of each block is its length, counting header and body but
                        // not itself or the checksum.
                        blockLength = receiveBuffer[0];

                        session.DispatchLayerSignal(SecsSignals.LayerSignal.T2);

                        // Block lengths below 10 cannot hold the 10-byte header and above 254 are
                        // rejected; the buffer is dropped and the state moves to Completion so the
                        // rest of the bad block is swallowed there.
                        if (blockLength < 10 || blockLength > 254)
                        {
                            GetLogger().Debug(string.Format(StringTable.GetString(15106), blockLength));

                            blockLength = 0;
                            receiveBuffer.Clear();

                            session.TrySetState(SecsStates.ConnectionState.Receive, SecsStates.ConnectionState.Completion);
                            session.HandleLayerSignal(SecsSignals.LayerSignal.T1);

                            return;
                        }
                    }
                    else
                    {
                        session.DispatchLayerSignal(SecsSignals.LayerSignal.T1);
                    }

                    byte[] t = receiveBuffer.ToArray();

                    // A complete block is length byte + blockLength bytes + 2 checksum bytes, so
                    // it is done when the buffer holds blockLength + 3 bytes. Example: blockLength
                    // 20 finishes at 23 buffered bytes.
                    if (blockLength == receiveBuffer.Count - 3)
                    {
                        byte[] bi = new byte[10];
                        Array.Copy(t, 1, bi, 0, 10);

                        byte[] bj = new byte[2];
                        Array.Copy(t, t.Length - 2, bj, 0, 2);

                        // Body length is total minus 1 length byte, 10 header bytes and 2 checksum
                        // bytes; it can be zero for a header-only block.
                        byte[] bk = new byte[t.Length - 13];
                        Array.Copy(t, bi.Length + 1, bk, 0, bk.Length);

                        GetLogger().Info(string.Format(StringTable.GetString(15172), SecsMessageFormatter.BinaryToHex(bi), SecsMessageFormatter.BinaryToHex(bk), SecsMessageFormatter.BinaryToHex(bj)));

                        // The received checksum is big-endian: high byte first, then low byte.
                        int bl = ((int)bj[0] << 8) | bj[1];
                        // Bit 0x80 of header byte 4 marks the last block of a message; zero means
                        // more blocks follow and this one is only stored as a fragment.
                        int bm = (int)(bi[4] & 0x80);

                        int bn = 0;

                        // The checksum is the plain sum of every byte after the length byte and
                        // before the two checksum bytes, i.e. header plus body, compared as an int
                        // with no 16-bit wraparound.
                        for (int bo = 1; bo < receiveBuffer.Count - 2; bo++)
                        {
                            bn += receiveBuffer[bo];
                        }

                        if (bl != bn)
                        {
                            // A bad checksum returns the line to Idle and discards the block;
                            // stored fragments are kept.
                            session.TrySetState(session.GetState(), SecsStates.ConnectionState.Idle);
                            session.RejectUnsupported();

                            GetLogger().Debug(StringTable.GetString(15252));
                        }
                        else
                        {
                            // The T4 signal is only dispatched while earlier fragments are
                            // pending.
                            if (fragments.Count > 0)
                                session.DispatchLayerSignal(SecsSignals.LayerSignal.T4);

                            session.TrySetState(session.GetState(), SecsStates.ConnectionState.Idle);
                            session.RejectUnknown();

                            if (bm == 0)
                            {
                                MessageFragment bt = new MessageFragment();
                                bt.Header = bi;
                                bt.Body = bk;
                                bt.Checksum = bj;

                                fragments.Add(bt);

                                GetLogger().Debug(StringTable.GetString(15332));

                                session.HandleLayerSignal(SecsSignals.LayerSignal.T4);
                            }
                            else
                            {
                                if (fragments.Count == 0)
                                {
                                    GetLogger().Debug(StringTable.GetString(15410));

                                    // A single-block message is decoded straight from this block;
                                    // a null decode leaves the root unset.
                                    SecsDecoder bv = new SecsDecoder();

                                    SECSMessage bw = bv.ParseHeader(bi);
                                    SECSItem bx = bv.Decode(bk);

                                    if (bx != null) bw.Root = bx;

                                    events.OnMessageReceived(bw);
                                }
                                else
                                {
                                    GetLogger().Debug(StringTable.GetString(15492));

                                    SecsDecoder bz = new SecsDecoder();

                                    SECSMessage ca = bz.ParseHeader(bi);
                                    List<byte> cb = new List<byte>();

                                    // Fragment bodies are joined in arrival order, with the final
                                    // block's body last; only the final block's header is parsed
                                    // for the message.
                                    for (int ce = 0; ce < fragments.Count; ce++)
                                    {
                                        cb.AddRange(fragments[ce].Body);
                                    }
                                    // Fragments are cleared before decoding so a decode failure
                                    // cannot leak them into the next message.
                                    fragments.Clear();

                                    cb.AddRange(bk);
                                    byte[] cc = cb.ToArray();

                                    SECSItem cd = bz.Decode(cc);
                                    if (cd != null) ca.Root = cd;

                                    events.OnMessageReceived(ca);
                                }
                            }
                        }
                    }
                    else
                    {
                        session.HandleLayerSignal(SecsSignals.LayerSignal.T1);
                    }
                }
            }
            else if (session.GetState() == SecsStates.ConnectionState.Completion)
            {
                session.DispatchLayerSignal(SecsSignals.LayerSignal.T1);

                GetLogger().Info(string.Format(StringTable.GetString(15572), e));

                session.HandleLayerSignal(SecsSignals.LayerSignal.T1);
            }
            else
            {
                GetLogger().Info(string.Format(StringTable.GetString(15628), session.GetState(), e));
            }
        }
        
        private void ResolveContention()
        {
            if (session.GetState() == SecsStates.ConnectionState.LineControl)
            {
                // In contention the EQP side keeps its claim on the line and ignores the peer's
                // ENQ; the other side gives way and switches to receiving.
                if (session.GetSettings().MasterSlave == eSECS1_MS.EQP)
                {
                    GetLogger().Debug(StringTable.GetString(15710));
                }
                else
                {
                    session.DispatchLayerSignal(SecsSignals.LayerSignal.T2);

                    // Going through Completion and back to LineControl lets the reply go out from
                    // LineControl before the move to Receive.
                    session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Completion);
                    session.TrySetState(SecsStates.ConnectionState.Completion, SecsStates.ConnectionState.LineControl);

                    session.RejectNotReady();

                    session.TrySetState(SecsStates.ConnectionState.LineControl, SecsStates.ConnectionState.Receive);

                    GetLogger().Debug(StringTable.GetString(15836));

                    // The receive buffer is cleared after giving way so the first following byte
                    // is read as a block length.
                    ResetReceiveBuffer();
                }
            }
            else
            {
                GetLogger().Debug(string.Format(StringTable.GetString(15934), session.GetState()));
            }
        }

        private log4net.ILog logger;
    }
}
