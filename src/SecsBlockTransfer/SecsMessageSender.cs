/*
 * Sends outgoing SECS messages from a queue, one at a time, on a worker thread. EnqueueMessage
 * adds messages under syncRoot, and DoWork polls every 50 ms and takes the next message whenever
 * none is current. Once the session is Idle, DoWork serializes that message and cuts it into
 * blocks. It then moves the session from Idle to LineControl, stops T2, sends ENQ and loads the
 * retry count from the session settings, leaving the first block in currentBlock and the rest in
 * blockQueue for the accessors to read. First use of the type passes a license check in the static
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using App.Startup;
using DataEncoding;
using Ralvelix.RenraTec;
using SecsSignals;
using LicenseSupport;
using SecsStates;
using ResourceStrings;
using SecsConnection;
using SecsSerialization;
using SecsMessages;
using Workers;

namespace SecsBlockTransfer
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal class SecsMessageSender : ThreadedWorker
    {
        private string name;

        private SecsSession session;

        /// <summary>
        /// Guards messageQueue and writes of currentMessage; EnqueueMessage, DoWork and
        /// SetCurrentMessage all lock on it.
        /// </summary>
        private object syncRoot;

        /// <summary>
        /// Messages waiting to be sent, first in first out; only one at a time is moved into
        /// currentMessage.
        /// </summary>
        private Queue<SECSMessage> messageQueue;

        private int retryCount;

        /// <summary>
        /// Block to send first, taken from the head of the block queue when a message is started.
        /// </summary>
        private MessageFragment currentBlock;

        private SECSMessage currentMessage;

        /// <summary>
        /// Blocks of the current message left after currentBlock was taken; null until the first
        /// message is started.
        /// </summary>
        private Queue<MessageFragment> blockQueue;

        internal SecsMessageSender(string name, SecsSession session)
        {
            StartupHelper.Initialize();
            this.syncRoot = new object();
            this.messageQueue = new Queue<SECSMessage>();
            this.name = name;
            this.session = session;
        }

        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    // The null check and count are read outside the lock and only the dequeue runs
                    // under syncRoot; this loop is the only code in the class that dequeues.
                    if (this.GetCurrentMessage() == null && this.messageQueue.Count > 0)
                    {
                        lock (this.syncRoot)
                        {
                            this.SetCurrentMessage(this.messageQueue.Dequeue());
                        }
                    }
                    // A message is serialized and bid for only while the session is Idle, so a
                    // busy line leaves it current and it is tried again on the next 50 ms pass.
                    if (this.GetCurrentMessage() != null && this.session.GetState() == ConnectionState.Idle)
                    {
                        lock (this.syncRoot)
                        {
                            SecsMessageSerializer serializer = new SecsMessageSerializer(this.GetCurrentMessage());
                            // The whole message becomes one frame; CreateBlocks expects a 4-byte
                            // prefix, the 10-byte header at offset 4 and the body from offset 14.
                            byte[] frame = serializer.SerializeMessage(this.GetCurrentMessage().GetDeviceId(), this.GetCurrentMessage().WBit, this.GetCurrentMessage().SystemBytes);
                            this.SetBlockQueue(this.CreateBlocks(frame));
                            this.SetCurrentBlock(this.GetBlockQueue().Dequeue());
                            // Retries every 50 ms until TrySetState returns 0, which this loop
                            // takes as the Idle-to-LineControl switch having succeeded; the lock
                            // stays held meanwhile, so EnqueueMessage callers wait.
                            while (this.session.TrySetState(ConnectionState.Idle, ConnectionState.LineControl) != 0)
                            {
                                Thread.Sleep(50);
                            }
                            this.session.StopTimer(LayerSignal.T2);
                            this.session.SendEnq();
                            // The retry count is reloaded from the session settings for each new
                            // message, after its ENQ goes out.
                            this.SetRetryCount(this.session.GetSettings().RetryCount);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("发送信息时异常", ex);
                    // A message that fails before the line is bid for (serializing or splitting
                    // it) is dropped, so the queued messages behind it still go out.
                    if (this.session.GetState() == ConnectionState.Idle)
                        this.SetCurrentMessage(null);
                }
                Thread.Sleep(50);
            }
        }

        public override string Name
        {
            get
            {
                return this.name + StringTable.GetString(16824);
            }
        }

        internal int GetRetryCount()
        {
            return this.retryCount;
        }

        internal void SetRetryCount(int value)
        {
            this.retryCount = value;
        }

        internal MessageFragment GetCurrentBlock()
        {
            return this.currentBlock;
        }

        internal void SetCurrentBlock(MessageFragment value)
        {
            this.currentBlock = value;
        }

        internal SECSMessage GetCurrentMessage()
        {
            return this.currentMessage;
        }

        internal void SetCurrentMessage(SECSMessage value)
        {
            if (this.currentMessage != value)
            {
                lock (this.syncRoot)
                {
                    this.currentMessage = value;
                }
            }
        }

        internal Queue<MessageFragment> GetBlockQueue()
        {
            return this.blockQueue;
        }

        internal void SetBlockQueue(Queue<MessageFragment> value)
        {
            this.blockQueue = value;
        }

        internal void EnqueueMessage(SECSMessage message)
        {
            lock (this.syncRoot)
            {
                this.messageQueue.Enqueue(message);
            }
        }

        /// <summary>
        /// Splits a frame into SECS-I blocks of at most 244 body bytes, each with its own copy of
        /// the 10-byte header, whose bytes 4 and 5 hold the 1-based block number, with the end bit
        /// (128) set only on the last. Example: a 500-byte body (514-byte frame) gives fullBlocks =
        /// (514 - 15) / 244 = 2 full blocks and a last block of 12 bytes numbered 3. A 0-byte body
        /// (14-byte frame) gives -1 / 244 = 0 in C#, so a single header-only block.
        /// </summary>
        private Queue<MessageFragment> CreateBlocks(byte[] frame)
        {
            Queue<MessageFragment> queue = new Queue<MessageFragment>();
            int sum = 0;
            // Full blocks before the last one; a body of exactly n * 244 bytes ends with a full
            // last block, not an empty one.
            int fullBlocks = (frame.Length - 15) / 244;
            for (int i = 0; i < fullBlocks; i++)
            {
                sum = 0;
                MessageFragment block = new MessageFragment();
                block.Length = 254;
                block.Sent = false;
                byte[] header = new byte[10];
                Array.Copy(frame, 4, header, 0, 10);
                byte[] body = new byte[244];
                Array.Copy(frame, 14 + i * 244, body, 0, 244);
                // Block numbers span header bytes 4 and 5, high byte first; block 300 gives 0x01
                // and 0x2C.
                header[4] = (byte)((i + 1) >> 8);
                header[5] = (byte)(i + 1);
                block.Header = header;
                block.Body = body;
                for (int j = 0; j < header.Length; j++)
                {
                    sum += header[j] & 255;
                }
                for (int k = 0; k < body.Length; k++)
                {
                    sum += body[k] & 255;
                }
                // The checksum is the plain byte sum of header and body, at most 254 * 255 = 64770
                // for a full block, so it fits in 16 bits; bytes 2 and 3 of its 4-byte encoding
                // are kept as the 2-byte checksum.
                byte[] sumBytes = ByteArrayEncoder.FromInt32Value(sum, 4);
                block.Checksum = new byte[2];
                Array.Copy(sumBytes, 2, block.Checksum, 0, 2);
                queue.Enqueue(block);
            }
            sum = 0;
            int lastBodyLength = frame.Length - 14 - fullBlocks * 244;
            MessageFragment lastBlock = new MessageFragment();
            byte[] lastHeader = new byte[10];
            Array.Copy(frame, 4, lastHeader, 0, 10);
            // Shift binds tighter than |, so this is 128 | ((fullBlocks + 1) >> 8): the end bit
            // plus the high byte of the block number.
            lastHeader[4] = (byte)(128 | (fullBlocks + 1) >> 8);
            lastHeader[5] = (byte)(fullBlocks + 1);
            byte[] lastBody = new byte[frame.Length - 14 - fullBlocks * 244];
            Array.Copy(frame, 14 + fullBlocks * 244, lastBody, 0, lastBody.Length);
            // Length counts header plus body, matching the 254 used for full blocks.
            lastBlock.Length = lastBodyLength + 10;
            lastBlock.Sent = false;
            lastBlock.Header = lastHeader;
            lastBlock.Body = lastBody;
            for (int l = 0; l < lastHeader.Length; l++)
            {
                sum += lastHeader[l] & 255;
            }
            for (int m = 0; m < lastBody.Length; m++)
            {
                sum += lastBody[m] & 255;
            }
            byte[] lastSumBytes = ByteArrayEncoder.FromInt32Value(sum, 4);
            lastBlock.Checksum = new byte[2];
            Array.Copy(lastSumBytes, 2, lastBlock.Checksum, 0, 2);
            queue.Enqueue(lastBlock);
            return queue;
        }

        /// <summary>
        /// Runs once before first use of the type; LicenseManager.Validate throws if the provider
        /// named in the attribute grants no license, so no sender can be built without one.
        /// </summary>
        static SecsMessageSender()
        {
            LicenseManager.Validate(typeof(SecsMessageSender));
        }
    }
}
