/*
 * Turns SECS messages into HSMS frames and writes them to a shared BinaryWriter from a background
 * worker loop. Callers queue primaries with EnqueuePrimary and replies with EnqueueSecondary, and
 * each queue has its own lock. DoWork takes one reply and then one primary on each pass, and
 * sleeps 5 ms when both queues are empty. Control frames skip the queues: WriteHeaderMessage
 * writes them on the caller's thread, so every write locks the writer. Primaries with the W-bit
 * set go to the TransactionMonitor, and failed writes raise SecsEvent and then call LogMessage,
 * which stops the worker.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using Ralvelix.RenraTec;
using Workers;
using Support;
using TransactionTimeouts;
using SecsSerialization;
using DataEncoding;
using Conversion;
using App.ErrorMessages;
using HexEncoding;
using LicenseSupport;
using HsmsControl;

namespace SecsDriver
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal sealed class SecsChannel: ThreadedWorker
    {
        /// <summary>
        /// Shared with the caller. It starts the connection timer for select and linktest requests,
        /// and it records each sent primary that has the W-bit set.
        /// </summary>
        private readonly TransactionMonitor _monitor;

        /// <summary>
        /// Guards sendingMessages. Primaries and replies use separate locks, so queueing one kind
        /// never waits on the other.
        /// </summary>
        private readonly Object _msg_lock = new object();
        /// <summary>
        /// Guards replyMessages.
        /// </summary>
        private readonly Object _msg_lock2 = new object();
        /// <summary>
        /// Primaries waiting for DoWork, sent in the order they were queued.
        /// </summary>
        private readonly Queue<SECSMessage> sendingMessages = new Queue<SECSMessage>();
        /// <summary>
        /// Replies waiting for DoWork. Each pass takes one of these before it takes a primary.
        /// </summary>
        private readonly Queue<SECSMessage> replyMessages = new Queue<SECSMessage>();
        /// <summary>
        /// Supplied by the caller and shared by all three write paths. Nothing in this class closes
        /// it.
        /// </summary>
        private readonly BinaryWriter writer;
        private readonly String _driverName;
        /// <summary>
        /// 日志错误事件
        /// </summary>
        public event LicenseHolder.MessageLoggedHandler MessageLogged;
        /// <summary>
        /// 消息发送事件
        /// </summary>
        public event LicenseHolder.MessageSentHandler MessageSent;
        /// <summary>
        /// 设备事件
        /// </summary>
        public event LicenseHolder.SecsEventHandler SecsEvent;

        /// <summary>
        /// Runs once, before the type is first used. LicenseManager.Validate throws
        /// LicenseException when the attributed provider grants no license, so the channel can't be
        /// used without one.
        /// </summary>
        static SecsChannel()
        {
            LicenseManager.Validate(typeof(SecsChannel));
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="monitor"></param>
        /// <param name="binary_writer"></param>
        /// <param name="driverName"></param>
        public SecsChannel(TransactionMonitor monitor, BinaryWriter binary_writer, String driverName)
        {
            _monitor = monitor;
            writer = binary_writer;
            _driverName = driverName;
        }

        /// <summary>
        /// 驱动名称
        /// </summary>
        public override String Name
        {
            get
            {
                // Appends a fixed suffix to the driver name, so "EQ1" becomes "EQ1发送驱动".
                return _driverName + "发送驱动";
            }
        }
        /// <summary>
        /// 设置消息到发送队列
        /// </summary>
        /// <param name="msg"></param>
        public void EnqueuePrimary(SECSMessage msg)
        {
            // Other threads call this while DoWork dequeues, so the queue is only changed under
            // _msg_lock.
            lock (_msg_lock)
            {
                sendingMessages.Enqueue(msg);
            }
        }
        /// <summary>
        /// Queues a reply for DoWork, under the separate _msg_lock2.
        /// </summary>
        public void EnqueueSecondary(SECSMessage msg)
        {
            lock (_msg_lock2)
            {
                replyMessages.Enqueue(msg);
            }
        }
        /// <summary>
        /// 设置设备错误信息
        /// </summary>
        /// <param name="message"></param>
        public void LogMessage(string message)
        {
            // Called after write failures, not after serialization failures. It stops the worker
            // first and only then notifies listeners.
            Stop();//消息不可达，设备失联，关闭当前驱动
            // The null check keeps the call from throwing when nothing is subscribed.
            if (MessageLogged != null)
                MessageLogged.Invoke(message);
            Logger.Debug("驱动在读取较长的数据时可能会引发一次网络通做例如建立连接和关闭连接的报错,此结果正常");
        }

        /// <summary>
        /// 向EQ发送控制消息
        /// </summary> 
        /// <param name="systemBytes">4 bytes that identify the Transaction</param>
        /// <param name="lonib">header byte 3</param>
        /// <param name="sType">S type of message</param>
        /// <param name="sessionIdHigh">high byte of the Session ID</param>
        /// <param name="sessionIdLow">low byte of the Session ID</param>
        public void WriteHeaderMessage(long systemBytes, byte lonib, ControlType sType, byte sessionIdHigh, byte sessionIdLow)
        {
            // Builds a 14-byte frame: a 4-byte length of 10, then a 10-byte header with no body.
            // Header byte 2 and the presentation type are zero. The outer catch covers failures
            // while the frame is being built; it raises SecsEvent but doesn't call LogMessage, so
            // the worker keeps running.
            try
            {
                //根据 HSMS 格式拼出控制包
                byte[] control = new byte[14]
                            {
                                //4 bytes的包长度		                
                                0x00,
                                0x00,
                                0x00,
                                0x0a, // 十个字节的帽子

                                //2 bytes的 Session ID		
                                sessionIdHigh,
                                sessionIdLow,

                                //Header byte 2	        
                                0x00,

                                //Header byte 3	
                                lonib,

                                // PType(1 Byte presentation type) 
                                // Always zero
                                0x00,

                                //This byte is the session type
                                (byte)sType,
                                             
                                //4 bytes的 System Bytes - must be constructed from the transaction info
                                 0,0,0,0,                             
                            };
                //加入后缀（系统码）
                byte[] tonbytes = ByteArrayEncoder.FromInt32Value((int)systemBytes, 4);
                // systemBytes is cast to int, so only its low 32 bits are sent. The four encoded
                // bytes fill indices 10 to 13 in the order FromInt32Value returns them.
                control[10] = tonbytes[0]; //最高位
                control[11] = tonbytes[1];
                control[12] = tonbytes[2];
                control[13] = tonbytes[3]; 

                try
                {
                    // For select and linktest requests the timer starts before the write.
                    // Responses and the other control types start nothing.
                    if (sType == ControlType.SelectRequest)
                    {
                        _monitor.StartConnectionTimer();
                    }
                    else if (sType == ControlType.LinkTestRequest)
                    {
                        _monitor.StartConnectionTimer();
                    }
                    Logger.Debug(string.Format("Control Message SystemBytes:{0} Data:{1} SType:{2}", systemBytes, HexEncoder.ToLowerHex(control), sType));
                    // Control frames come from other threads than the queued messages; the writer
                    // is locked so that two frames never interleave on the socket.
                    lock (writer)
                    {
                        writer.Write(control);
                        writer.Flush();
                    }
                    // Runs only after a successful write. A control type missing from the switch
                    // is still written, but it isn't logged at Info.
                    LogControlMessage(sType, control);
                }
                catch (System.Exception ex)
                {
                    // The frame was built but the write failed, so besides the Error event the
                    // channel stops through LogMessage.
                    Logger.Error("Socket write error", ex);
                    if (this.SecsEvent != null)
                    {
                        this.SecsEvent.Invoke(SECSEventType.Error, null, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                    }
                    LogMessage(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Socket write error", ex);
                if (this.SecsEvent != null)
                {
                    this.SecsEvent.Invoke(SECSEventType.Error, null, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                }
            }
        }

        /// <summary>
        /// Logs each sent control frame at Info level as hex. A type with no case logs nothing.
        /// </summary>
        private void LogControlMessage(ControlType sType, byte[] control)
        {
            switch (sType)
            {
                case ControlType.DeselectRequest:
                    Logger.Info(string.Format("Deselect.req sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.DeselectResponse:
                    Logger.Info(string.Format("Deselect.rsp sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.LinkTestRequest:
                    Logger.Info(string.Format("Linktest.req sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.LinkTestResponse:
                    Logger.Info(string.Format("Linktest.rsp sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.RejectRequest:
                    Logger.Info(string.Format("Reject.req sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.SelectRequest:
                    Logger.Info(string.Format("Select.req sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.SelectResponse:
                    Logger.Info(string.Format("Select.rsp sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
                case ControlType.SeparateRequest:
                    Logger.Info(string.Format("Separate.req sent: {0}", HexEncoder.ToLowerHex(control)));
                    break;
            }
        }

        /// <summary>
        /// 发送二级消息
        /// </summary>
        /// <param name="msg"></param>
        public void SendSecondary(SECSMessage msg)
        {
            // Returns without raising any event.
            if (msg == null)
            {
                Logger.Debug("Can not send secondary, message is null");
                return;
            }
            // Stays null when serialization throws. The write step checks for that and skips the
            // write.
            byte[] totalBuffer = null;
            //发送二级消息
            try
            {
                //构造HSMS包
                SecsMessageSerializer serializer = new SecsMessageSerializer(msg);
                // The header takes the device id, W-bit and system bytes from the message itself.
                totalBuffer = serializer.SerializeMessage(msg.GetDeviceId(), msg.WBit, msg.SystemBytes);
            }
            catch (Exception ex)
            {
                // A serialization failure raises SecondarySent with an error text and doesn't stop
                // the worker. Execution then reaches the write step, which finds totalBuffer null
                // and only logs an error.
                Logger.Error("##6##", ex);
                SECSTransaction transaction = msg.Transaction;
                if (this.SecsEvent != null)
                {
                    this.SecsEvent.Invoke(SECSEventType.SecondarySent, transaction, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                }
            }
            try
            {
                if (totalBuffer != null && totalBuffer.Length > 0)
                {
                    // Takes the same writer lock as WriteHeaderMessage and SendPrimary, so a reply
                    // never interleaves with a control frame or a primary.
                    lock (writer)
                    {
                        writer.Write(totalBuffer);
                        writer.Flush();
                    }
                    Logger.Info(string.Format("SECSII TX:  S{0}F{1}  {2} [SystemBytes]:{3} Data:{4}", msg.Stream, msg.Function, (msg.WBit == true) ? "W" : "", msg.SystemBytes, HexEncoder.ToLowerHex(totalBuffer)));
                    // The readable form of the message is logged at Warn, next to the hex dump
                    // above.
                    string s = SecsMessageFormatter.FormatMessage(msg);
                    Logger.Warn("MSG:" + s);
                    if (MessageSent != null)
                    {
                        // true marks a secondary, which matches the isSecondary parameter of
                        // MessageSentHandler.
                        MessageSent(true, msg);
                    }                
                }
                else
                {
                    // Reached when serialization failed or gave an empty buffer. Nothing is
                    // written and MessageSent isn't raised.
                    Logger.Error("包返回数据为空 SendSecondaryMessage() secondary response does not need to contain data");
                }
            }
            catch (Exception ex)
            {
                // The write failed, so SecondarySent carries the error and LogMessage stops the
                // worker.
                Logger.Error("##7##", ex);
                SECSTransaction transaction = msg.Transaction;
                if (this.SecsEvent != null)
                {
                    this.SecsEvent.Invoke(SECSEventType.SecondarySent, transaction, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                }
                LogMessage(ex.Message);
            }
        }

        /// <summary>
        /// 发送主消息
        /// </summary>
        /// <param name="msg"></param>
        public void SendPrimary(SECSMessage msg)
        {
            if (msg == null)
            {
                Logger.Error("Can not send primary, message is null");
                return;
            }
            byte[] totalBuffer = null;
            try
            {
                //需要将msg转换为Hsms Secs 包
                SecsMessageSerializer serializer = new SecsMessageSerializer(msg);
                totalBuffer = serializer.SerializeMessage(msg.GetDeviceId(), msg.WBit, msg.SystemBytes);
                // The message is tracked before it is written. A message that then fails to write
                // has already been handed to the monitor.
                if (totalBuffer.Length > 0 && msg.WBit)
                {
                    _monitor.TrackSentMessage(msg);
                    Logger.Debug(string.Format("Saved outgoing transaction (sys #: {0}) into cache", msg.SystemBytes));
                }
            }
            catch (Exception ex)
            {
                // A serialization failure raises PrimarySent with an error text. Unlike
                // SendSecondary, a null buffer is then skipped with no further log.
                Logger.Error("##4##", ex);
                SECSTransaction transaction = msg.Transaction;
                if (this.SecsEvent != null)
                {
                    this.SecsEvent.Invoke(SECSEventType.PrimarySent, transaction, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                }
            }
            if (totalBuffer != null && totalBuffer.Length > 0)
            {
                try
                {
                    lock (writer)
                    {
                        writer.Write(totalBuffer);
                        writer.Flush();
                    }
                    Logger.Info(string.Format("SECSII TX:  S{0}F{1}  {2} [SystemBytes]:{3} Data:{4}", msg.Stream, msg.Function, (msg.WBit == true) ? "W" : "", msg.SystemBytes, HexEncoder.ToLowerHex(totalBuffer)));
                    Logger.Warn("MSG:" + SecsMessageFormatter.FormatMessage(msg));
                    // false marks a primary for MessageSent handlers.
                    if (MessageSent != null) MessageSent(false, msg);
                }
                catch (Exception ex)
                {
                    // The write failed, so PrimarySent carries the error and LogMessage stops the
                    // worker.
                    Logger.Error("##5##", ex);
                    SECSTransaction transaction = msg.Transaction;
                    if (this.SecsEvent != null)
                    {
                        this.SecsEvent.Invoke(SECSEventType.PrimarySent, transaction, string.Format("Error: Code={0}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError)));
                    }
                    LogMessage(ex.Message);
                }
            }
        }

        /// <summary>
        /// 监听线程
        /// </summary>
        protected override void DoWork()
        {
            // The loop repeats while IsRunning is true; Stop, which LogMessage calls, is the stop
            // request made in this class.
            while (IsRunning)
            {
                try
                {
                    // Replies are checked first on each pass, and each pass sends at most one
                    // reply and one primary. A long run of primaries therefore can't hold back
                    // replies.
                    if (replyMessages.Count > 0)
                    {
                        SECSMessage msg = null;
                        lock (_msg_lock2)
                        {
                            msg = replyMessages.Dequeue();
                        }
                        if (msg != null)
                        {
                            Logger.Debug("receive Msg:" + msg.SystemBytes);
                            SendSecondary(msg);
                        }
                    }
                    if (sendingMessages.Count > 0)
                    {
                        SECSMessage msg = null;
                        lock (_msg_lock)
                        {
                            msg = sendingMessages.Dequeue();
                        }
                        if (msg != null)
                        {
                            Logger.Debug("sending Msg:" + msg.SystemBytes);
                            SendPrimary(msg);
                        }
                    }
                    // Sleeps only when both queues are empty, so a backlog drains with no pause
                    // and an idle channel polls every 5 ms.
                    if (replyMessages.Count <= 0 && sendingMessages.Count <= 0)
                    {
                        Thread.Sleep(5);
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions that escape the send methods or the queue handling. It
                    // reports them as an Error event and stops the worker through LogMessage.
                    Logger.Error("##1##", ex);
                    if (this.SecsEvent != null)
                    {
                        this.SecsEvent.Invoke(SECSEventType.Error, null, string.Format("Socket write error:{0} {1}", SecsErrorMessages.GetErrorMessage(SECSErrors.WriteError), ex.Message));
                    }
                    LogMessage(ex.Message);
                }
            }
        }
    }
}
