/*
 * Runs one HSMS (SECS over TCP) link for a device, in active or passive mode. Start builds
 * connection settings from HSMSParameters and then starts HsmsConnection, a MessageDispatcher and
 * a TransactionMonitor. Each socket that HsmsConnection reports goes to update_connection, which
 * wraps it in a MessageReceiver and a SecsChannel. raise_HSMS_message uses control messages to
 * drive the select, deselect, link test and separate handshakes, and passes data messages through
 * the dispatcher to Server_Event_Track_Msg, which pairs replies with waiting primaries in
 * primary_queue by system bytes. Timeouts, sends and errors surface through StatusChanged, and
 * fatal failures go through drop_drv, which tears the link down and asks HsmsConnection to
 * reconnect.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Ralvelix.RenraTec;
using System.ComponentModel;
using App.Connection;
using App.ErrorMessages;
using App.Messaging;
using DataConversion;
using HexEncoding;
using LicenseSupport;
using ResourceStrings;
using SecsDriver;
using SecsTransport;
using Support;
using TransactionTimeouts;
using HsmsControl;
using SecsSignals;
using SecsEvents;
using HsmsConnections;
using SecsMessages;
using HsmsLinkState = HsmsStates.ConnectionState;
using HsmsConnectMode = ConnectionModes.ConnectionState;

namespace SecsHsmsClient
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal partial class HsmsSession
    {

        #region Event
        /// <summary>
        /// Single outlet for everything the session reports: connect and disconnect, sent and
        /// received messages, timeouts and errors. Every raise checks for null first, so with no
        /// subscriber the reports are skipped.
        /// </summary>
        public event StatusChangedHandler StatusChanged;
        #endregion
        #region Member vars
        /// <summary>
        /// Held by Start, Stop, update_connection, drop_drv and control-message handling so that
        /// setup, teardown and link changes never interleave. Monitor locks are reentrant, so
        /// drop_drv can run from the control handler while that thread already holds the lock.
        /// </summary>
        object Main_Connect_Lock = new object();
        HSMSParameters Hsms_Paras;
        /// <summary>
        /// Owns the TCP connect or listen cycle. Its Connected event hands each new socket to
        /// update_connection, and drop_drv asks it to Reconnect. Its own status, not
        /// connection_status, decides whether a drop is already under way.
        /// </summary>
        HsmsConnection Tcp_Manager;
        MessageDispatcher Message_Dispatcher;
        /// <summary>
        /// Reader over m_sockIn, rebuilt for each connection and cleared on drop or stop; every
        /// message it reads goes to raise_HSMS_message.
        /// </summary>
        MessageReceiver ReadWrite_Thread;
        /// <summary>
        /// Writer over m_sockOut. Control headers are written through it directly, and SECS
        /// messages are queued to it by Send and SendDirect. It is null before the first connection
        /// and after a drop.
        /// </summary>
        SecsChannel Send_Thread;
        /// <summary>
        /// Socket of the current connection; m_sockIn and m_sockOut both wrap its one stream.
        /// </summary>
        TcpClient m_sockaccept;
        BinaryReader m_sockIn;
        BinaryWriter m_sockOut;
        /// <summary>
        /// Built from T3, T6, T7, T8 and the link test setting; every signal it raises reaches
        /// pop_hsms_msg through Notification.
        /// </summary>
        TransactionMonitor HsmsMessage_Trans;
        /// <summary>
        /// Settings handed to HsmsConnection: mode, endpoint, port text and reply timeout, all
        /// filled in by init_hsms_connection.
        /// </summary>
        ConnectionSettings Hsms_Timer;

        /// <summary>
        /// 一级序列ID最大值
        /// </summary>
        const long SYSTEM_BYTE_MAX = 0xFFFFFFFF;
        /// <summary>
        /// 一级序列ID起始值
        /// </summary>
        const long SYSTEM_BYTE_INIT = 0x7F000000;
        /// <summary>
        /// 一级序列变量
        /// </summary>
        private long system_bytes;
        /// <summary>
        /// 一级消息ID变量
        /// </summary>
        private long primary_message_id;
        /// <summary>
        /// 消息队列
        /// </summary>
        private Dictionary<long, SECSMessage> primary_queue = new Dictionary<long, SECSMessage>();
        /// <summary>
        /// Guards primary_queue, which Send writes and which Server_Event_Track_Msg and
        /// pop_hsms_msg read and prune.
        /// </summary>
        private object primary_queue_lock = new object();

        /// <summary>
        /// 连接状态，-1 连包中，0 标准SECSI-E连接状态，1 链接状态
        /// </summary>
        HsmsLinkState connection_status = HsmsLinkState.INITIAL;
        /// <summary>
        /// State before the last change. set_connection_status_manager shifts connection_status
        /// into it, and Stop reads it to learn whether the link was selected.
        /// </summary>
        HsmsLinkState PreV_connection_status = HsmsLinkState.UNKNOWN;

        /// <summary>
        /// Null until SetLogger is called. Start, Stop and the handlers use it with no null check,
        /// so it must be set before Start.
        /// </summary>
        log4net.ILog logger = null;
        string device_name = "";
        /// <summary>
        /// Guards primary_message_id in NextTransactionId; both constructors create it.
        /// </summary>
        private object id_lock;
        #endregion

        #region property
        /// <summary>
        /// Device name handed to each component when it is created; changing it later does not
        /// rename components already built.
        /// </summary>
        public string Name
        {
            get
            {
                return this.device_name;
            }
            set
            {
                this.device_name = value;
            }
        }
        internal log4net.ILog GetLogger()
        {
            return this.logger;
        }
        internal void SetLogger(log4net.ILog value)
        {
            this.logger = value;
        }
        #endregion
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public HsmsSession() { id_lock = new object(); }
        public HSMSParameters GetHsmsParameters()
        {
            return this.Hsms_Paras;
        }
        /// <summary>
        /// With the parameterless constructor this must be called before Start, because
        /// init_hsms_connection reads the parameters with no null check.
        /// </summary>
        public void SetHsmsParameters(HSMSParameters value)
        {
            this.Hsms_Paras = value;
        }
        /// <summary>
        /// HSMS驱动类构造函数
        /// </summary>
        /// <param name="hsms_paras">HSMS参数</param>
        /// <param name="deviceName">设备名称</param>
        public HsmsSession(HSMSParameters hsms_paras, string deviceName)
        {
            id_lock = new object();
            this.Hsms_Paras = hsms_paras;
            this.device_name = deviceName;
        }

        /// <summary>
        /// 初始化变量
        /// </summary>
        private void init_variables()
        {
            // Both counters restart on every Start. Data ids begin again at 1 and control system
            // bytes at SYSTEM_BYTE_INIT, so a restarted session reuses ids from its previous run.
            this.primary_message_id = 1;

            this.system_bytes = SYSTEM_BYTE_INIT;
        }

        /// <summary>
        /// 初始化驱动
        /// </summary>
        public void Start()
        {
            try
            {
                this.logger.Debug("method Init");

                // The whole setup runs under Main_Connect_Lock. An update_connection call from
                // another thread therefore waits until the dispatcher and TransactionMonitor it
                // needs exist, even though HsmsConnection is started before them.
                lock (Main_Connect_Lock)
                {

                    this.init_variables();

                    this.init_hsms_connection();
                }


            }
            catch (Exception e)
            {
                // A failure is only logged; Start does not rethrow, so callers learn of it only
                // from the log.
                this.logger.Error("can't initialize the driver! \r\n", e);
            }
        }
        /// <summary>
        /// 初始化状态连接管理器
        /// </summary>
        private void init_hsms_connection()
        {
            this.Hsms_Timer = new ConnectionSettings();
            // Active mode records the remote endpoint to connect to, passive mode the local
            // endpoint to listen on; the port is passed through SetDescription as text.
            if (this.Hsms_Paras.ConnectionMode == eHSMS_CONNECT_MODE.ACTIVE)
            {
                Hsms_Timer.SetConnectionState(HsmsConnectMode.ACTIVE);
                Hsms_Timer.SetDeviceName(this.Hsms_Paras.RemoteIP);
                Hsms_Timer.SetDescription(this.Hsms_Paras.RemotePort.ToString());
            }
            else
            {
                Hsms_Timer.SetConnectionState(HsmsConnectMode.PASSIVE);
                Hsms_Timer.SetDeviceName(this.Hsms_Paras.LocalIP);
                Hsms_Timer.SetDescription(this.Hsms_Paras.LocalPort.ToString());
            }
            // T5 is given in seconds and stored in milliseconds, so T5 = 10 gives 10000. A T5
            // outside 1..240 is ignored, and the next check replaces any timeout outside
            // 1000..240000 ms with 10000.
            if (((this.Hsms_Paras.T5) >= 1) && ((this.Hsms_Paras.T5) <= 240))
                Hsms_Timer.SetReplyTimeout(this.Hsms_Paras.T5 * 1000);

            if ((Hsms_Timer.GetReplyTimeout() < 1000) || (Hsms_Timer.GetReplyTimeout() > 240000))
                Hsms_Timer.SetReplyTimeout(10000);

            this.Init_Hsms_TCPManager();
            this.Init_Hsms_Dispatcher();
            // This also subscribes pop_hsms_msg, so timer signals are handled from this point on.
            this.active_timer_from_config();
        }
        
        /// <summary>
        /// 对method set_connection_status内部的调用封装
        /// </summary>
        /// <param name="value"></param>
        private void set_connection_status_manager(HsmsLinkState value)
        {
            logger.DebugFormat("for initial method set_connection_status_manager, the preconnection_status is {0}," +
                "the connection_status is {1}, the new value to be set is: {2}.",
                PreV_connection_status, connection_status, value);

            // The old state is saved before the new one is stored. After Stop sets DISCONNECTED,
            // the previous state therefore still shows whether the link was CONNECTED.
            PreV_connection_status = connection_status;
            connection_status = value;

            logger.DebugFormat("now the preconnection_status is {0}," +
                "the connection_status is {1} in method set_connection_status_manager.",
                PreV_connection_status, connection_status);
        }

        public HsmsLinkState GetCurrentState()
        {
            return this.connection_status;
        }

        public HsmsLinkState GetPreviousState()
        {
            return this.PreV_connection_status;
        }

        /// <summary>
        /// 生成新的系统字节, 没有考虑线程安全
        /// </summary>
        /// <returns>返回新的系统字节</returns>
        private long New_System_Bytes()
        {
            // Counts from SYSTEM_BYTE_INIT to SYSTEM_BYTE_MAX inclusive. The call that returns
            // SYSTEM_BYTE_MAX leaves the counter one above it, and the next call resets it to
            // SYSTEM_BYTE_INIT. The field is a long, so stepping past the 32-bit maximum cannot
            // overflow.
            if (this.system_bytes > SYSTEM_BYTE_MAX)
            {
                this.system_bytes = SYSTEM_BYTE_INIT;
            }

            return this.system_bytes++;
        }

        /// <summary>
        /// 关闭驱动
        /// </summary>
        public void Stop()
        {
            // The state changes before the lock is taken, so raise_HSMS_message starts ignoring
            // incoming messages at once. The saved previous state then decides whether a separate
            // request is due.
            this.set_connection_status_manager(HsmsLinkState.DISCONNECTED);

            try
            {
                lock (Main_Connect_Lock)
                {
                    // The reader is stopped first, so no incoming message is acted on while the
                    // rest is torn down.
                    this.Destroy_Hsms_ReadWrite_Thread();
                    try
                    {
                        // Only a selected link is told to separate. The 60 ms pause gives the
                        // sender time to write the header before it is destroyed below.
                        if (this.GetPreviousState() == HsmsLinkState.CONNECTED)
                        {
                            long systemBytes = New_System_Bytes();
                            Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.SeparateRequest, 255, 255);
                            Thread.Sleep(60);
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.Error("In method Close, Try Send hsms_control SelectReq error!", e);
                    }

                    // Teardown order: the dispatcher, then the TCP manager so no reconnect starts,
                    // then the sender; after a pause come the timers and finally the socket.
                    // Tcp_Manager is set to null, so a drop_drv that runs afterwards ends in its
                    // catch block.
                    Destroy_Hsms_Dispatcher();
                    Destroy_Hsms_TCPManager();
                    Destroy_Hsms_Send_Thread();

                    Thread.Sleep(90);
                    Destroy_Hsms_Message_Trans();
                    destroy_tcp();
                    Thread.Sleep(90);
                }
            }
            catch (Exception e)
            {
                this.logger.Error("method Close run in error!\r\n", e);
            }
        }
        /// <summary>
        /// Forwards read failures from HsmsConnection and MessageReceiver as ReadError; it does not
        /// drop the link.
        /// </summary>
        private void read_error_event(string str)
        {
            if (StatusChanged != null)
            {
                StatusChanged(SECSEventType.Error, null, SECSErrors.ReadError, str);
            }
        }
        /// <summary>
        /// Reports dispatcher failures as ParseError, with no transaction.
        /// </summary>
        private void parse_error_on_event(string str)
        {
            if (StatusChanged != null)
            {
                StatusChanged(SECSEventType.Error, null, SECSErrors.ParseError, str);
            }
        }
        /// <summary>
        /// Reports a failed send from SecsChannel. The event type that was being raised goes into
        /// the text, and the report itself is always an Error with WriteError.
        /// </summary>
        private void write_error_event(SECSEventType eventype, SECSTransaction trans, string str)
        {
            if (StatusChanged != null)
            {
                StatusChanged(SECSEventType.Error, trans,
                   SECSErrors.WriteError, string.Format("Invoke Event {0} error:{1}.", eventype.ToString(), str));
            }
        }
        /// <summary>
        /// 释放TCP资源
        /// </summary>
        private void destroy_tcp()
        {
            // Close errors are logged at debug level only, so a socket that is already closed or
            // was never opened does not stop Stop or drop_drv.
            try
            {
                this.m_sockaccept.Close();
                this.logger.Debug("method destroy_tcp, Closed m_sockaccpect!");
            }
            catch (Exception e)
            {
                this.logger.Debug("method destroy_tcp, close m_sockaccpect error!", e);
            }
        }
        /// <summary>
        /// 从队列中弹出消息，并处理超时事件
        /// </summary>
        /// <param name="evnt">超时事件</param>
        private void pop_hsms_msg(Secs1EventArgs evnt)
        {
            try
            {
                // A signal that carries a message removes that message from primary_queue first,
                // so a reply that arrives after a timeout is later treated as unknown.
                if (evnt.Message != null)
                {
                    lock (primary_queue_lock)
                    {
                        if (primary_queue.ContainsKey(evnt.Message.SystemBytes))
                        {
                            primary_queue.Remove(evnt.Message.SystemBytes);
                        }
                    }
                }

                LayerSignal signal = evnt.Signal;
                switch (signal)
                {
                    // The link test period has run out: a link test request is sent and the
                    // operation timer restarted, so the next period begins.
                    case LayerSignal.LINKTEST_TIMER:
                        {
                            this.SendLinkTest();
                            this.HsmsMessage_Trans.StartOperationTimer();
                            break;
                        }
                    // T8, T7 and T6 are fatal. Each is reported, and then drop_drv tears the link
                    // down and reconnects, after first waiting two seconds on this thread.
                    case LayerSignal.TIMEOUT_T8:
                        {
                            if (this.StatusChanged != null)
                            {
                                this.StatusChanged(
                                    SECSEventType.Error,
                                    null,
                                     SECSErrors.T8TimeOut,
                                     SecsErrorMessages.GetErrorMessage(SECSErrors.T8TimeOut));
                            }
                            this.drop_drv(SecsErrorMessages.GetErrorMessage(SECSErrors.T8TimeOut));
                            break;
                        }
                    case LayerSignal.TIMEOUT_T7:
                        {
                            if (this.StatusChanged != null)
                            {
                                this.StatusChanged(
                                      SECSEventType.Error,
                                      null,
                                       SECSErrors.T7TimeOut,
                                       SecsErrorMessages.GetErrorMessage(SECSErrors.T7TimeOut));
                            }
                            this.drop_drv(SecsErrorMessages.GetErrorMessage(SECSErrors.T7TimeOut));
                            break;
                        }
                    case LayerSignal.TIMEOUT_T6:
                        {
                            if (this.StatusChanged != null)
                            {
                                this.logger.Debug("E3");
                                this.StatusChanged(SECSEventType.Error,
                                                            null,
                                                            SECSErrors.T6TimeOut,
                                                            SecsErrorMessages.GetErrorMessage(SECSErrors.T6TimeOut));
                            }
                            logger.Debug("E4, Driver Try to Trigger Server_Event_BroadcastHsmsState event!");
                            this.drop_drv(SecsErrorMessages.GetErrorMessage(SECSErrors.T6TimeOut));
                            break;
                        }
                    // T5 is only reported; nothing is torn down.
                    case LayerSignal.TIMEOUT_T5:
                        {
                            if (this.StatusChanged != null)
                            {
                                this.StatusChanged(
                                       SECSEventType.Error,
                                       null,
                                       SECSErrors.T5TimeOut,
                                       SecsErrorMessages.GetErrorMessage(SECSErrors.T5TimeOut));
                            }
                            break;
                        }
                    // No reply came for a primary. Its transaction is reported with Secondary set
                    // to null, and its entry was already removed from primary_queue above.
                    case LayerSignal.TIMEOUT_T3:
                        {
                            if (this.StatusChanged != null)
                            {
                                SECSTransaction trans = evnt.Message.Transaction;
                                trans.Secondary = null;
                                this.StatusChanged(
                                        SECSEventType.Error,
                                        trans,
                                         SECSErrors.T3TimeOut,
                                         SecsErrorMessages.GetErrorMessage(SECSErrors.T3TimeOut));
                            }
                            break;
                        }
                    default: break;
                }

            }
            catch (Exception e)
            {
                // Any exception from a branch is logged here and is not passed back to
                // TransactionMonitor.
                this.logger.Debug("method pop_hsms_msg in for loop error!", e);
            }
        }
        /// <summary>
        /// 发送链路测试消息
        /// </summary>
        internal void SendLinkTest()
        {
            // Link test requests use the control counter. Their response is handled in
            // raise_HSMS_message, which stops the connection timer.
            long systemBytes = New_System_Bytes();
            Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.LinkTestRequest, 255, 255);
        }
        /// <summary>
        /// 启动超时定时器
        /// </summary>
        private void active_timer_from_config()
        {
            // Built once per Start. The timer values go in as configured, without the range check
            // that T5 gets.
            this.HsmsMessage_Trans = new TransactionMonitor(this.Hsms_Paras.T3, this.Hsms_Paras.T6, this.Hsms_Paras.T7,
                this.Hsms_Paras.T8, this.Hsms_Paras.LinkTest, this.device_name);

            this.HsmsMessage_Trans.Notification += this.pop_hsms_msg;
            this.HsmsMessage_Trans.SetLogger(this.logger);
            this.HsmsMessage_Trans.Start();
        }
        private void Destroy_Hsms_Message_Trans()
        {
            // Unsubscribes first so no late signal reaches pop_hsms_msg during teardown, then
            // stops the monitor and its operation and connection timers.
            if (this.HsmsMessage_Trans != null)
            {
                this.HsmsMessage_Trans.Notification -= this.pop_hsms_msg;
                this.HsmsMessage_Trans.Stop();
                this.HsmsMessage_Trans.StopOperationTimer();
                this.HsmsMessage_Trans.StopConnectionTimer();
            }
        }
        /// <summary>
        /// 建立同远端的TCP连接成功
        /// </summary>
        /// <param name="client">TCP连接</param>
        private void update_connection(TcpClient client)
        {
            try
            {
                // Runs for each new socket from HsmsConnection. The link stays NOT_CONNECTED until
                // a select completes. The reader and sender are rebuilt over the new stream, and
                // each first destroys any old one.
                lock (Main_Connect_Lock)
                {
                    this.logger.Debug(string.Format(StringTable.GetString(7130), this.GetCurrentState()));
                    this.set_connection_status_manager(HsmsLinkState.NOT_CONNECTED);
                    m_sockaccept = client;
                    // A ReceiveTimeout of 0 makes reads block with no time limit, so spotting an
                    // idle link is left to the TransactionMonitor timers.
                    m_sockaccept.ReceiveTimeout = 0;
                    m_sockIn = new BinaryReader(m_sockaccept.GetStream());
                    m_sockOut = new BinaryWriter(m_sockaccept.GetStream());

                    this.Init_Hsms_ReadWrite_Thread();
                    this.Init_Hsms_Send_Thread();
                    this.HsmsMessage_Trans.StartOperationTimer();
                    // A passive side waits T7 for the peer's select request. Starting the timer under
                    // the lock keeps a select request that arrives at once from stopping it first.
                    if (this.Hsms_Paras.ConnectionMode == eHSMS_CONNECT_MODE.PASSIVE)
                        this.HsmsMessage_Trans.StartSelectTimer();
                }
                // The active side opens selection. It sends a select request with a fresh control
                // system byte, outside the lock, after the reader is already listening for the
                // response.
                if (this.Hsms_Paras.ConnectionMode == eHSMS_CONNECT_MODE.ACTIVE)
                {
                    long systemBytes = New_System_Bytes();
                    Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.SelectRequest, 255, 255);
                }
            }
            catch (Exception e)
            {
                this.logger.Error(StringTable.GetString(7198), e);
            }
        }
        /// <summary>
        /// 断开驱动
        /// </summary>
        /// <param name="str">断开原因</param>
        /// <returns></returns>
        private void drop_drv(string str)
        {
            try
            {
                // The two-second pause comes before this method takes the lock, on the thread that
                // reported the failure. When a separate request calls it from the control handler,
                // Main_Connect_Lock is already held during the pause.
                Thread.Sleep(2000);
                // The check and the whole drop hold Main_Connect_Lock, so of two drops at once
                // (reader and sender both failing) the second waits and then sees CONNECTING.
                lock (Main_Connect_Lock)
                {
                    if (this.Tcp_Manager.GetConnectionStatus() == eConnectionStatus.CONNECTING ||
                        this.Tcp_Manager.GetConnectionStatus() == eConnectionStatus.DISCONNECTED)
                    {
                        this.logger.Error(string.Format(@"the CURRENT_CONNECTION_STATUS is {0}, but it had already changed so passed this!", this.Tcp_Manager.GetConnectionStatus()));
                        return;
                    }

                    // Subscribers hear HSMSDisconnected before any teardown, while the old reader
                    // and sender still exist.
                    if (this.StatusChanged != null)
                    {
                        this.logger.Debug("Tigger SERVER_EVENT and trans value is hsmsdisconnected");
                        this.StatusChanged(SECSEventType.HSMSDisconnected, null, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
                    }
                    this.logger.Error("Try to lock Main_Connect_Lock");
                    this.logger.Error("fail to lock Main_Connect_Lock");
                    // CONNECTING marks the link as being rebuilt; the next update_connection moves
                    // it to NOT_CONNECTED.
                    this.set_connection_status_manager(HsmsLinkState.CONNECTING);
                    this.Destroy_Hsms_ReadWrite_Thread();
                    this.Destroy_Hsms_Send_Thread();

                    // All three timers are stopped, and after a short pause the monitor's pending
                    // events are drained. A stale T3 or link test signal then does not act on the
                    // next connection.
                    this.HsmsMessage_Trans.StopOperationTimer();
                    this.HsmsMessage_Trans.StopConnectionTimer();
                    this.HsmsMessage_Trans.StopSelectTimer();
                    Thread.Sleep(20);
                    this.HsmsMessage_Trans.DrainEventQueue();
                    this.destroy_tcp();
                    // Reconnect hands connecting back to HsmsConnection; a socket it reports comes
                    // back through update_connection.
                    this.Tcp_Manager.Reconnect();
                    this.logger.Error("destroyed the tcp resources");

                }
            }
            catch (Exception e)
            {
                this.logger.Error("mehod drop_drv in error!", e);
            }
        }
        private void Init_Hsms_TCPManager()
        {
            // The manager gets the settings from init_hsms_connection. Connected and ReadError are
            // hooked before Start so the first connection is not missed.
            this.Tcp_Manager = new HsmsConnection(this.device_name, this.Hsms_Timer);

            this.Tcp_Manager.Connected += this.update_connection;

            this.Tcp_Manager.ReadError += this.read_error_event;
            this.Tcp_Manager.SetLogger(this.logger);

            this.Tcp_Manager.Start();
        }
        private void Destroy_Hsms_TCPManager()
        {
            // Unhooks before Stop so a connection that completes during shutdown does not reach
            // update_connection.
            if (Tcp_Manager != null)
            {
                this.Tcp_Manager.Connected -= this.update_connection;
                this.Tcp_Manager.ReadError -= this.read_error_event;
                this.Tcp_Manager.Stop();
                this.Tcp_Manager = null;
            }
        }
        private void Init_Hsms_ReadWrite_Thread()
        {
            // Any previous reader is destroyed first, so one connection never has two readers on
            // the same stream. Reader errors trigger drop_drv.
            this.Destroy_Hsms_ReadWrite_Thread();
            this.ReadWrite_Thread = new MessageReceiver(m_sockIn, HsmsMessage_Trans, this.device_name);
            this.ReadWrite_Thread.ErrorRaised += new LicenseHolder.MessageLoggedHandler(drop_drv);
            this.ReadWrite_Thread.MessageReceived += raise_HSMS_message;
            this.ReadWrite_Thread.ReadFailed += read_error_event;
            this.ReadWrite_Thread.SetLogger(this.logger);
            this.ReadWrite_Thread.Start();
        }
        private void Destroy_Hsms_ReadWrite_Thread()
        {
            if (ReadWrite_Thread != null)
            {
                // A new delegate over the same method compares equal to the one that was added, so
                // this removes the earlier subscription.
                ReadWrite_Thread.ErrorRaised -= new LicenseHolder.MessageLoggedHandler(drop_drv);
                ReadWrite_Thread.MessageReceived -= raise_HSMS_message;
                ReadWrite_Thread.ReadFailed -= read_error_event;
                ReadWrite_Thread.Stop();
                ReadWrite_Thread = null;
            }
        }
        private void Init_Hsms_Send_Thread()
        {
            this.Destroy_Hsms_Send_Thread();
            // Built over m_sockOut and the shared HsmsMessage_Trans. Its error path also ends in
            // drop_drv, and its successful sends are reported by Send_message_Track.
            this.Send_Thread = new SecsChannel(HsmsMessage_Trans, m_sockOut, this.Name);
            this.Send_Thread.MessageLogged += new LicenseHolder.MessageLoggedHandler(drop_drv);
            this.Send_Thread.MessageSent += new LicenseHolder.MessageSentHandler(Send_message_Track);
            this.Send_Thread.SecsEvent += new LicenseHolder.SecsEventHandler(write_error_event);
            this.Send_Thread.SetLogger(this.logger);
            this.Send_Thread.Start();
        }

        private void Destroy_Hsms_Send_Thread()
        {
            if (Send_Thread != null)
            {
                Send_Thread.MessageLogged -= new LicenseHolder.MessageLoggedHandler(drop_drv);
                Send_Thread.MessageSent -= new LicenseHolder.MessageSentHandler(Send_message_Track);
                Send_Thread.SecsEvent -= new LicenseHolder.SecsEventHandler(write_error_event);
                Send_Thread.Stop();
                Send_Thread = null;
            }
        }
        private void Init_Hsms_Dispatcher()
        {
            // Created once per Start and kept across reconnects. It turns the data-message
            // fragments queued by raise_HSMS_message into SECSMessage objects for
            // Server_Event_Track_Msg.
            this.Message_Dispatcher = new MessageDispatcher(this.device_name);
            this.Message_Dispatcher.MessageReceived += new LicenseHolder.MessageReceivedHandler(Server_Event_Track_Msg);
            this.Message_Dispatcher.ErrorOccurred += new LicenseHolder.ErrorHandler(parse_error_on_event);
            this.Message_Dispatcher.SetLogger(this.logger);
            this.Message_Dispatcher.Start();
        }
        private void Destroy_Hsms_Dispatcher()
        {
            // The field stays set after Stop; a later Start replaces it.
            if (Message_Dispatcher != null)
            {
                Message_Dispatcher.MessageReceived -= new LicenseHolder.MessageReceivedHandler(Server_Event_Track_Msg);
                Message_Dispatcher.ErrorOccurred -= new LicenseHolder.ErrorHandler(parse_error_on_event);
                Message_Dispatcher.Stop();
            }
        }
        private void raise_HSMS_message(MessageFragment msg)
        {
            try
            {
                // Once Stop has set DISCONNECTED, incoming messages are logged and ignored. If the
                // check itself throws, handling carries on.
                if (this.GetCurrentState() == HsmsLinkState.DISCONNECTED)
                {
                    this.logger.Error(StringTable.GetString(7930));
                    return;
                }
            }
            catch (Exception e)
            {
                this.logger.Error(StringTable.GetString(8010), e);
            }
            // Header byte 5 is the session type and header bytes 6 to 9 are the system bytes. A
            // session type of zero means a data message; any other value means a control message.
            byte[] bResult = new byte[4];
            byte[] headerbuffer = msg.Header;
            System.Array.Copy(headerbuffer, 6, bResult, 0, bResult.Length);
            long systemBytes = ByteArrayDecoder.ToUInt32Value(bResult);
            byte sType = headerbuffer[5];

            if (sType == 0)
            {
                this.logger.Debug("Receive SelectRequest and send SelectRsp, Trans the select request event!");
                // Data messages are queued for the dispatcher outside Main_Connect_Lock; only
                // control handling is serialized with connect and drop.
                msg.IsControlMessage = false;
                this.Message_Dispatcher.Enqueue(msg);
            }
            else
            {
                this.logger.Debug("Recieve a HSMS_Control message!");
                // Control handling holds Main_Connect_Lock so it cannot interleave with
                // update_connection or drop_drv. Every reply reuses the request's system bytes.
                lock (Main_Connect_Lock)
                {
                    msg.IsControlMessage = true;
                    switch ((ControlType)sType)
                    {
                        case ControlType.SelectRequest:
                            {
                                // A select request stops the select timer that update_connection
                                // started for a passive link. The first request gets status 0 and
                                // moves the link to CONNECTED; one arriving while already
                                // CONNECTED gets status 1 and changes nothing.
                                this.HsmsMessage_Trans.StopSelectTimer();
                                this.logger.Info(String.Format(
                                    "receive message {0} is HSMS_CONTROL_SELECT_REQ", HexEncoder.ToLowerHex(msg.Header)));
                                if (this.GetCurrentState() != HsmsLinkState.CONNECTED)
                                {
                                    Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.SelectResponse, 255, 255);
                                    this.update_state_NOT_CONNECTED_TO_CONNECTED();
                                }
                                else
                                {
                                    Send_Thread.WriteHeaderMessage(systemBytes, 1, ControlType.SelectResponse, 255, 255);
                                }
                                break;
                            }
                        case ControlType.SelectResponse:
                            {
                                // The select status is header byte 3. accept_select_rsq_message
                                // moves the link to CONNECTED only on 0.
                                this.HsmsMessage_Trans.StopConnectionTimer();
                                this.logger.Info(String.Format("receive message {0} is HSMS_CONTROL_SELECT_RSP", HexEncoder.ToLowerHex(msg.Header)));
                                this.accept_select_rsq_message(headerbuffer[3]);
                                break;
                            }
                        case ControlType.DeselectRequest:
                            {
                                this.logger.Info(String.Format(StringTable.GetString(8314), HexEncoder.ToLowerHex(msg.Header)));
                                // A deselect returns the link to NOT_CONNECTED and is answered
                                // with status 0; the socket stays open.
                                this.set_connection_status_manager(HsmsLinkState.NOT_CONNECTED);
                                Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.DeselectResponse, 255, 255);
                                break;
                            }
                        case ControlType.LinkTestRequest:
                            {
                                this.logger.Info(String.Format("receive message {0} is HSMS_CONTROL_LINKTEST_REQ", HexEncoder.ToLowerHex(msg.Header)));
                                Send_Thread.WriteHeaderMessage(systemBytes, 0, ControlType.LinkTestResponse, 255, 255);
                                break;
                            }
                        case ControlType.LinkTestResponse:
                            {
                                this.HsmsMessage_Trans.StopConnectionTimer();
                                this.logger.Info(String.Format("receive message {0} is HSMS_CONTROL_LINKTEST_RSP", HexEncoder.ToLowerHex(msg.Header)));
                                break;
                            }
                        case ControlType.RejectRequest:
                        {
                            // Reject requests are only logged.
                            this.logger.Info(String.Format("receive message {0} is HSMS_CONTROL_REJECT_REQ", HexEncoder.ToLowerHex(msg.Header)));
                            break;
                           }
                        case ControlType.SeparateRequest:
                            {
                                this.logger.Info(String.Format("receive message {0} is HSMS_CONTROL_SEPARATE_REQ", HexEncoder.ToLowerHex(msg.Header)));
                                // A separate request drops the link and starts a reconnect, with
                                // Main_Connect_Lock already held.
                                this.drop_drv(StringTable.GetString(8570));
                                break;
                            }
                    }
                }
            }
        }
        /// <summary>
        /// 转换状态NOT_CONNECTED_TO_CONNECTED
        /// </summary>
        private void update_state_NOT_CONNECTED_TO_CONNECTED()
        {
            // The only path to CONNECTED, reached from an accepted select request or a select
            // response with status 0. Subscribers get HSMSConnected after the state has changed.
            this.set_connection_status_manager(HsmsLinkState.CONNECTED);
            if (this.StatusChanged != null)
                StatusChanged(SECSEventType.HSMSConnected, null, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
        }
        private void accept_select_rsq_message(byte selectStatus)
        {
            switch (selectStatus)
            {
                // Status 0 accepts the select. Statuses 1, 2, 3 and any other value leave the link
                // NOT_CONNECTED and raise no event.
                case 0:
                    {
                        this.update_state_NOT_CONNECTED_TO_CONNECTED();
                        break;
                    }
                case 1:
                case 2:
                case 3:
                default:
                    {
                        break;
                    }
            }
        }
        private void Send_message_Track(bool isSecondary, SECSMessage msg)
        {
            try
            {
                // A primary's transaction is filled from the sent message (device id, system bytes
                // and wait bit) before PrimarySent is raised; a secondary is reported as it
                // stands. With no subscriber, nothing is filled in.
                SECSTransaction trans = msg.Transaction;
                if (this.StatusChanged != null)
                {
                    if (isSecondary)
                    {
                        this.StatusChanged(SECSEventType.SecondarySent, trans, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
                    }
                    else
                    {
                        trans.DeviceID = msg.GetDeviceId();
                        trans.SystemBytes = msg.SystemBytes;
                        trans.ExpectReply = msg.WBit;

                        this.StatusChanged(SECSEventType.PrimarySent, trans, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.Error("trigger WriteSuccess method in error!", e);
            }
        }

        public long NextTransactionId()
        {
            lock (id_lock)
            {
                // Ids run from 1 up to SYSTEM_BYTE_MAX - 1. Once the counter reaches
                // SYSTEM_BYTE_MAX, this call returns 1 and the next returns 2, so SYSTEM_BYTE_MAX
                // itself is never handed out.
                if (this.primary_message_id >= SYSTEM_BYTE_MAX)
                {
                    this.primary_message_id = 2;

                    return 1;
                }
                else
                {
                    return this.primary_message_id++;
                }
            }
        }

        public void Send(SECSMessage msg)
        {
            // Every message takes the configured device id. A new id is drawn only when
            // IsGenSysBytes is set; otherwise the caller's SystemBytes is kept.
            msg.SetDeviceId(this.Hsms_Paras.DeviceID);

            if (msg.IsGenSysBytes)
                msg.SystemBytes = NextTransactionId();

            // A message that expects a reply is stored before it is queued, so a fast reply finds
            // its primary. A second message with the same system bytes replaces the first.
            if (msg.WBit)
            {
                lock (primary_queue_lock)
                {
                    primary_queue[msg.SystemBytes] = msg;
                }
            }

            // With no sender, as between connections, the message is not queued for sending.
            if (Send_Thread != null)
                Send_Thread.EnqueuePrimary(msg);
        }

        public void SendDirect(SECSMessage msg)
        {
            // Messages sent this way keep their own system bytes and are not stored in
            // primary_queue, so no reply is matched to them here.
            msg.SetDeviceId(this.Hsms_Paras.DeviceID);
            if (Send_Thread != null)
                Send_Thread.EnqueueSecondary(msg);
        }

        /// <summary>
        /// 监控收到的消息
        /// </summary>
        /// <param name="msg"></param>
        private void Server_Event_Track_Msg(SECSMessage msg)
        {
            try
            {
                // Even functions are replies and odd functions are primaries. A reply is matched
                // by system bytes: an S1F2 with system bytes 7 finds the S1F1 that Send stored
                // under 7.
                if (msg.Function % 2 == 0)
                {
                    SECSMessage message = null;
                    // The lookup is locked, as every change to the queue is, so a T3 removal or a
                    // new entry on another thread cannot break it.
                    lock (primary_queue_lock)
                    {
                        this.primary_queue.TryGetValue(msg.SystemBytes, out message);
                    }
                    if (message != null)
                    {
                        // The monitor completes the transaction before the entry is removed. A
                        // match with stream 0 or function 0, such as an S1F0 answering an S1F1, is
                        // an abort and is reported as an error.
                        this.HsmsMessage_Trans.CompleteTransaction(message);
                        lock (primary_queue_lock)
                        {
                            this.primary_queue.Remove(msg.SystemBytes);
                        }

                        if (msg.Stream < 1 || msg.Function < 1)
                        {
                            this.Server_Event_RcvdAbortMsg(message, msg);
                        }
                        else
                        {
                            this.Server_Event_SecondaryRcvd(msg, message);
                        }
                    }
                    else
                    {
                        // A reply with no waiting primary, including one that came after its T3
                        // timeout, is reported as unknown.
                        this.Server_Event_RcvdUnknownMsg(msg);
                    }
                }
                else
                {
                    this.Server_Event_PrimaryRcvd(msg);
                }
            }
            catch (Exception e)
            {
                this.logger.Error("method Server_Event_Track_Msg in error!", e);
            }
        }
        /// <summary>
        /// 触发Driver事件
        /// </summary>
        /// <param name="InTrans">SECS消息</param>
        /// <param name="primaryTrans">一级消息</param>
        private void Server_Event_SecondaryRcvd(SECSMessage InTrans, SECSMessage primaryTrans)
        {
            if (this.StatusChanged != null)
            {
                // The reply is attached to the primary's own transaction, so subscribers get the
                // primary and the secondary together.
                SECSTransaction trans = primaryTrans.Transaction;
                trans.Secondary = InTrans;

                this.StatusChanged(SECSEventType.SecondaryRcvd, trans, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
            }
        }
        private void Server_Event_PrimaryRcvd(SECSMessage msg)
        {
            if (this.StatusChanged != null)
            {
                // A new transaction is built only when there is a subscriber. It carries the wait
                // bit so the subscriber knows whether a reply is due.
                SECSTransaction InTrans = new SECSTransaction();
                InTrans.Primary = msg;
                InTrans.SystemBytes = msg.SystemBytes;
                InTrans.Secondary = null;
                InTrans.ExpectReply = msg.WBit;
                InTrans.DeviceID = msg.GetDeviceId();

                this.StatusChanged(SECSEventType.PrimaryRcvd, InTrans, SECSErrors.None, SecsErrorMessages.GetErrorMessage(SECSErrors.None));
            }
        }

        /// <summary>
        /// 触发Driver事件
        /// </summary>
        /// <param name="trans">SECS消息</param>
        /// <param name="msg">收到的消息</param>
        private void Server_Event_RcvdAbortMsg(SECSMessage trans, SECSMessage msg)
        {
            // Secondary is set on the primary's transaction even when there is no subscriber.
            SECSTransaction InTrans = trans.Transaction;
            InTrans.Secondary = msg;
            if (this.StatusChanged != null)
            {
                this.StatusChanged(SECSEventType.Error, InTrans, SECSErrors.RcvdAbortMessage, SecsErrorMessages.GetErrorMessage(SECSErrors.RcvdAbortMessage));
            }
        }
        private void Server_Event_RcvdUnknownMsg(SECSMessage msg)
        {
            // With no primary to attach to, the unknown reply goes out as the Secondary of an
            // otherwise empty transaction.
            SECSTransaction trans = new SECSTransaction();
            trans.Primary = null;
            trans.Secondary = msg;
            if (this.StatusChanged != null)
            {
                this.StatusChanged(SECSEventType.Error, trans, SECSErrors.RcvdUnknownMessage, SecsErrorMessages.GetErrorMessage(SECSErrors.RcvdUnknownMessage));
            }
        }

        /// <summary>
        /// Runs once before the type is first used. If LicenseManager.Validate rejects the license,
        /// the type initializer throws and no HsmsSession can be used.
        /// </summary>
        static HsmsSession()
        {
            LicenseManager.Validate(typeof(HsmsSession));
        }
    }
}
