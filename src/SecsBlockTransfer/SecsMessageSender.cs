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

        private object syncRoot;

        private Queue<SECSMessage> messageQueue;

        private int retryCount;

        private MessageFragment currentBlock;

        private SECSMessage currentMessage;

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
                    if (this.GetCurrentMessage() == null && this.messageQueue.Count > 0)
                    {
                        lock (this.syncRoot)
                        {
                            this.SetCurrentMessage(this.messageQueue.Dequeue());
                        }
                    }
                    if (this.GetCurrentMessage() != null && this.session.GetState() == ConnectionState.Idle)
                    {
                        lock (this.syncRoot)
                        {
                            SecsMessageSerializer serializer = new SecsMessageSerializer(this.GetCurrentMessage());
                            byte[] array = serializer.SerializeMessage(this.GetCurrentMessage().GetDeviceId(), this.GetCurrentMessage().WBit, this.GetCurrentMessage().SystemBytes);
                            this.SetBlockQueue(this.createBlockMessages(array));
                            this.SetCurrentBlock(this.GetBlockQueue().Dequeue());
                            while (this.session.TrySetState(ConnectionState.Idle, ConnectionState.LineControl) != 0)
                            {
                                Thread.Sleep(50);
                            }
                            this.session.DispatchLayerSignal(LayerSignal.T2);
                            this.session.RejectBusy();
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

        internal void sendMessage(SECSMessage message)
        {
            lock (this.syncRoot)
            {
                this.messageQueue.Enqueue(message);
            }
        }

        private Queue<MessageFragment> createBlockMessages(byte[] b)
        {
            Queue<MessageFragment> queue = new Queue<MessageFragment>();
            int num = 0;
            // Full blocks before the last one; a body of exactly n * 244 bytes ends with a full
            // last block, not an empty one.
            int num2 = (b.Length - 15) / 244;
            for (int i = 0; i < num2; i++)
            {
                num = 0;
                MessageFragment block = new MessageFragment();
                block.Length = 254;
                block.Sent = false;
                byte[] array = new byte[10];
                Array.Copy(b, 4, array, 0, 10);
                byte[] array2 = new byte[244];
                Array.Copy(b, 14 + i * 244, array2, 0, 244);
                array[4] = (byte)((i + 1) >> 8);
                array[5] = (byte)(i + 1);
                block.Header = array;
                block.Body = array2;
                for (int j = 0; j < array.Length; j++)
                {
                    num += array[j] & 255;
                }
                for (int k = 0; k < array2.Length; k++)
                {
                    num += array2[k] & 255;
                }
                byte[] array3 = ByteArrayEncoder.FromInt32Value(num, 4);
                block.Checksum = new byte[2];
                Array.Copy(array3, 2, block.Checksum, 0, 2);
                queue.Enqueue(block);
            }
            num = 0;
            int num3 = b.Length - 14 - num2 * 244;
            MessageFragment lastBlock = new MessageFragment();
            byte[] array4 = new byte[10];
            Array.Copy(b, 4, array4, 0, 10);
            array4[4] = (byte)(128 | (num2 + 1) >> 8);
            array4[5] = (byte)(num2 + 1);
            byte[] array5 = new byte[b.Length - 14 - num2 * 244];
            Array.Copy(b, 14 + num2 * 244, array5, 0, array5.Length);
            lastBlock.Length = num3 + 10;
            lastBlock.Sent = false;
            lastBlock.Header = array4;
            lastBlock.Body = array5;
            for (int l = 0; l < array4.Length; l++)
            {
                num += array4[l] & 255;
            }
            for (int m = 0; m < array5.Length; m++)
            {
                num += array5[m] & 255;
            }
            byte[] array6 = ByteArrayEncoder.FromInt32Value(num, 4);
            lastBlock.Checksum = new byte[2];
            Array.Copy(array6, 2, lastBlock.Checksum, 0, 2);
            queue.Enqueue(lastBlock);
            return queue;
        }

        static SecsMessageSender()
        {
            LicenseManager.Validate(typeof(SecsMessageSender));
        }
    }
}
