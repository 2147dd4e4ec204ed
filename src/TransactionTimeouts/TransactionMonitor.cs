/*
 * Tracks sent messages that are waiting for replies, plus four named signal timers, and reports
 * each one that outlasts its configured number of seconds. Callers register work with
 * TrackSentMessage or the Start* methods and clear it with CompleteTransaction or the Stop*
 * methods. These calls only touch concurrent dictionaries, so any thread may make them. Once a
 * second, DoWork scans both dictionaries, removes expired entries, queues a Secs1EventArgs for
 * each one and then raises Notification for the queued events on the worker thread. All replies
 * share one limit, while each signal has its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Ralvelix.RenraTec;
using SecsSignals;
using LicenseSupport;
using SecsEvents;
using ResourceStrings;
using Support;

namespace TransactionTimeouts
{
    /// <summary>
    /// 超时监控工具类
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(LicenseKeyProvider))]
    class TransactionMonitor : Workers.ThreadedWorker
    {
        // 私有变量
        private readonly long replyTimeout;
        /// <summary>
        /// Each limit here belongs to one signal in CheckSignalTimeouts: connectionTimeout to
        /// TIMEOUT_T6, selectTimeout to TIMEOUT_T7, sessionTimeout to TIMEOUT_T8 and
        /// operationTimeout to LINKTEST_TIMER; replyTimeout covers every tracked message.
        /// </summary>
        private readonly long connectionTimeout;
        private readonly long selectTimeout;
        private readonly long sessionTimeout;
        private readonly long operationTimeout;
        /// <summary>
        /// Joined in front of a table string to build Name.
        /// </summary>
        private readonly string namePrefix;
        /// <summary>
        /// Keyed by the message's SystemBytes, so tracking a second message with the same system
        /// bytes replaces the first entry and restarts its clock.
        /// </summary>
        private readonly ConcurrentDictionary<long, TransactionMonitor.PendingTransaction> pendingReplies;
        /// <summary>
        /// Holds at most one entry per signal; starting a running timer replaces its start time.
        /// </summary>
        private readonly ConcurrentDictionary<LayerSignal, TransactionMonitor.PendingTransaction> pendingSignals;
        /// <summary>
        /// Filled by the two check methods and emptied by DoWork or DrainEventQueue, which
        /// separates finding an expiry from raising Notification.
        /// </summary>
        private readonly ConcurrentQueue<Secs1EventArgs> eventQueue;
        /// <summary>
        /// 超时事件
        /// </summary>
        public event LicenseHolder.Secs1EventHandler Notification;
        static TransactionMonitor()
        {
            // LicenseManager.Validate throws a LicenseException when no valid license is granted;
            // thrown here, it surfaces as a TypeInitializationException on first use of the type.
            System.ComponentModel.LicenseManager.Validate(typeof(TransactionMonitor));
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public TransactionMonitor(long replyTimeoutSeconds, long connectionTimeoutSeconds, long selectTimeoutSeconds, long sessionTimeoutSeconds, long operationTimeoutSeconds, string name)
        {
            App.Startup.StartupHelper.Initialize();
            // 初始化集合
            pendingReplies = new ConcurrentDictionary<long, TransactionMonitor.PendingTransaction>();
            pendingSignals = new ConcurrentDictionary<LayerSignal, TransactionMonitor.PendingTransaction>();
            eventQueue = new ConcurrentQueue<Secs1EventArgs>();
            // All five limits are in seconds and are compared against elapsed time measured with
            // DateTime.UtcNow, which a daylight-saving change does not move.
            replyTimeout = replyTimeoutSeconds;
            // No limit is range-checked; with a limit of 0 a started timer expires on the first
            // pass that sees any elapsed time, because every test is strictly greater-than.
            connectionTimeout = connectionTimeoutSeconds;
            selectTimeout = selectTimeoutSeconds;
            sessionTimeout = sessionTimeoutSeconds;
            operationTimeout = operationTimeoutSeconds;
            namePrefix = name;
        }
        /// <summary>
        /// 抽象方法的实现,监控程序名称
        /// </summary>
        public override string Name
        {
            get
            {
                // The name is the caller's prefix followed by a fixed table string.
                return namePrefix + StringTable.GetString(9000);
            }
        }
        /// <summary>
        /// 抽象方法的实现,监控程序执行的方法
        /// </summary>
        protected override void DoWork()
        {
            // Polling once a second means an expiry is found up to about a second late: with a 45
            // s reply limit, the event is raised roughly 45 to 46 s after tracking.
            while (IsRunning)
            {
                try
                {
                    // 检查消息接收超时
                    CheckReplyTimeouts();
                    // Both checks run before the drain, so an expiry found in this pass is raised
                    // in the same pass.
                    CheckSignalTimeouts();
                    // 处理超时队列
                    while (eventQueue.Count > 0)
                    {
                        Secs1EventArgs eventData;
                        if (eventQueue.TryDequeue(out eventData))
                        {
                            // Only reply timeouts carry a message; signal timeouts are queued with
                            // Message null.
                            if (eventData.Signal == LayerSignal.TIMEOUT_T3 && eventData.Message != null)
                            {
                                Logger.Debug(string.Format(StringTable.GetString(9016), eventData.Message.SystemBytes));
                            }
                            // Events are dequeued even with no subscriber, or after a stop request
                            // arrives mid-drain, so those events are dropped rather than kept for
                            // later.
                            if (Notification != null)
                            {
                                // 检查是否应该停止
                                if (IsRunning)
                                {
                                    // If a handler throws, the drain stops, the error is logged by
                                    // the catch below, and the rest of the queue waits for the
                                    // next pass.
                                    Notification(eventData);
                                }
                            }
                        }
                        else
                        {
                            // 队列元素未取出，可能被其他代码处理
                            Logger.Debug(string.Format(StringTable.GetString(9106), eventQueue.Count));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the loop alive; the sleep still runs before the next
                    // pass.
                    Logger.Error(StringTable.GetString(9200), ex);
                }
                // 使用简短的睡眠时间
                System.Threading.Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// 添加信号超时监控任务
        /// </summary>
        private void AddSignalTimer(LayerSignal timeoutType)
        {
            try
            {
                // Id stores the enum's int value, which no timing code reads; SentAt is the start
                // time every check measures from.
                var timeoutInfo = new TransactionMonitor.PendingTransaction
                {
                    Id = (int)timeoutType, // 将枚举转换为int存储在Id中
                    Message = null,
                    SentAt = DateTime.UtcNow
                };
                // The indexer overwrites any existing entry, so starting an already running timer
                // restarts it.
                pendingSignals[timeoutType] = timeoutInfo;
                Logger.Debug(string.Format(StringTable.GetString(9222), timeoutType));
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(9268), ex);
            }
        }
        /// <summary>
        /// 移除信号超时监控任务
        /// </summary>
        private void RemoveSignalTimer(LayerSignal timeoutType)
        {
            try
            {
                // 不需要转换，直接使用枚举类型进行字典操作
                if (pendingSignals.ContainsKey(timeoutType))
                {
                    TransactionMonitor.PendingTransaction timeoutInfo;
                    if (!pendingSignals.TryRemove(timeoutType, out timeoutInfo))
                    {
                        Logger.Debug(string.Format(StringTable.GetString(9308), timeoutType));
                    }
                }
                // Stopping a timer that is not running, or one that has already expired, leaves
                // nothing to remove and only logs.
                Logger.Debug(string.Format(StringTable.GetString(9382), timeoutType));
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(9426), ex);
            }
        }
        /// <summary>
        /// 添加连接超时监控任务
        /// </summary>
        public void StartConnectionTimer()
        {
            AddSignalTimer(LayerSignal.TIMEOUT_T6);
        }
        /// <summary>
        /// 添加选择超时监控任务
        /// </summary>
        public void StartSelectTimer()
        {
            AddSignalTimer(LayerSignal.TIMEOUT_T7);
        }
        /// <summary>
        /// 添加会话超时监控任务
        /// </summary>
        public void StartSessionTimer()
        {
            AddSignalTimer(LayerSignal.TIMEOUT_T8);
        }
        /// <summary>
        /// 添加发送链路测试超时监控任务
        /// </summary>
        public void StartOperationTimer()
        {
            // A non-positive operation limit disables the link test timer; StopOperationTimer can
            // still be called and then only logs.
            if (operationTimeout > 0)
            {
                AddSignalTimer(LayerSignal.LINKTEST_TIMER);
            }
        }
        /// <summary>
        /// 添加接收消息监控任务
        /// </summary>
        public void TrackSentMessage(Ralvelix.RenraTec.SECSMessage secsMessage)
        {
            // A null message is ignored without logging.
            if (secsMessage == null) return;
            try
            {
                var timeoutInfo = new TransactionMonitor.PendingTransaction
                {
                    Id = secsMessage.SystemBytes,
                    Message = secsMessage,
                    SentAt = DateTime.UtcNow
                };
                // Overwrites any entry with the same system bytes, restarting that transaction's
                // clock.
                pendingReplies[timeoutInfo.Id] = timeoutInfo;
                Logger.Debug(string.Format(StringTable.GetString(9462), secsMessage.SystemBytes));
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(9538), ex);
            }
        }
        /// <summary>
        /// 移除连接超时监控任务
        /// </summary>
        public void StopConnectionTimer()
        {
            RemoveSignalTimer(LayerSignal.TIMEOUT_T6);
        }
        /// <summary>
        /// 移除选择超时监控任务
        /// </summary>
        public void StopSelectTimer()
        {
            RemoveSignalTimer(LayerSignal.TIMEOUT_T7);
        }
        /// <summary>
        /// 移除会话超时监控任务
        /// </summary>
        public void StopSessionTimer()
        {
            RemoveSignalTimer(LayerSignal.TIMEOUT_T8);
        }
        /// <summary>
        /// 移除发送链路测试超时监控任务
        /// </summary>
        public void StopOperationTimer()
        {
            RemoveSignalTimer(LayerSignal.LINKTEST_TIMER);
        }
        /// <summary>
        /// 清空所有超时事件
        /// </summary>
        public void DrainEventQueue()
        {
            // Discards queued events without raising Notification; it may run while DoWork drains,
            // and whichever side dequeues an event owns it.
            while (eventQueue.Count > 0)
            {
                try
                {
                    Secs1EventArgs temp;
                    if (eventQueue.TryDequeue(out temp))
                    {
                        // 已取出但不处理
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(StringTable.GetString(9580), ex);
                }
            }
        }
        /// <summary>
        /// 从接收消息队列中删除指定消息
        /// </summary>
        public void CompleteTransaction(Ralvelix.RenraTec.SECSMessage secsMessage)
        {
            if (secsMessage == null) return;
            try
            {
                // If the entry is absent because it already expired, an event may already be
                // queued and is not withdrawn by this call.
                if (pendingReplies.ContainsKey(secsMessage.SystemBytes))
                {
                    TransactionMonitor.PendingTransaction timeoutInfo;
                    if (!pendingReplies.TryRemove(secsMessage.SystemBytes, out timeoutInfo))
                    {
                        Logger.Debug(string.Format(StringTable.GetString(9620), secsMessage.SystemBytes));
                    }
                }
                Logger.Debug(string.Format(StringTable.GetString(9722), secsMessage.SystemBytes));
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(9796), ex);
            }
        }
        /// <summary>
        /// 监控消息接收超时
        /// </summary>
        private void CheckReplyTimeouts()
        {
            try
            {
                // Copying the keys first lets the loop remove entries without iterating the live
                // dictionary.
                var keysToCheck = new List<long>();
                foreach (var key in pendingReplies.Keys)
                {
                    keysToCheck.Add(key);
                }
                for (int i = 0; i < keysToCheck.Count; i++)
                {
                    // The key list is a snapshot, so another thread may have removed this key
                    // since; such a key is skipped and the pass goes on with the others.
                    TransactionMonitor.PendingTransaction timeoutInfo;
                    if (!pendingReplies.TryGetValue(keysToCheck[i], out timeoutInfo)) continue;
                    DateTime currentTime = DateTime.UtcNow;
                    TimeSpan timeSpan = currentTime - timeoutInfo.SentAt;
                    // Elapsed time is fractional: with a 45 s limit, 45 500 ms gives 45.5 and
                    // expires, while exactly 45 000 ms gives 45.0 and does not.
                    double seconds = timeSpan.TotalMilliseconds / 1000.0;
                    if (seconds > this.replyTimeout)
                    {
                        Logger.Debug(string.Format(StringTable.GetString(9836), seconds, timeoutInfo.Id));
                        // Removal comes only after the expiry is logged, so a reply completed
                        // between these steps still stops the event below.
                        Logger.Warn(string.Format(StringTable.GetString(9910), timeoutInfo.Id));
                        TransactionMonitor.PendingTransaction removedItem;
                        // A failed removal means a concurrent CompleteTransaction won the race: the
                        // reply came, so no timeout is queued.
                        if (!pendingReplies.TryRemove(keysToCheck[i], out removedItem))
                        {
                            Logger.Debug(string.Format(StringTable.GetString(9970), seconds, timeoutInfo.Id));
                            continue;
                        }
                        // 创建超时事件数据
                        var timeoutEventData = new Secs1EventArgs
                        {
                            Signal = LayerSignal.TIMEOUT_T3,
                            Message = timeoutInfo.Message
                        };
                        // 队列操作是原子的，不需要额外加锁
                        eventQueue.Enqueue(timeoutEventData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(10072), ex);
            }
        }
        /// <summary>
        /// 监控发送超时
        /// </summary>
        private void CheckSignalTimeouts()
        {
            try
            {
                var keysToCheck = new List<LayerSignal>();
                foreach (var key in pendingSignals.Keys)
                {
                    keysToCheck.Add(key);
                }
                for (int i = 0; i < keysToCheck.Count; i++)
                {
                    // The clock is read per entry, so a long pass does not measure later entries
                    // against a stale time.
                    DateTime currentTime = DateTime.UtcNow;
                    var timeoutType = keysToCheck[i];
                    // Same race as for replies: a timer stopped after the snapshot is skipped.
                    TransactionMonitor.PendingTransaction timeoutInfo;
                    if (!pendingSignals.TryGetValue(timeoutType, out timeoutInfo)) continue;
                    TimeSpan timeSpan = currentTime - timeoutInfo.SentAt;
                    double seconds = timeSpan.TotalMilliseconds / 1000.0;
                    // The limit is chosen by signal; for example, a TIMEOUT_T7 entry started 12.3
                    // s ago with selectTimeout 10 expires, while TIMEOUT_T8 at the same age with
                    // sessionTimeout 20 does not.
                    bool timedOut =
                        (timeoutType == LayerSignal.TIMEOUT_T6 && seconds > connectionTimeout) ||
                        (timeoutType == LayerSignal.TIMEOUT_T7 && seconds > selectTimeout) ||
                        (timeoutType == LayerSignal.TIMEOUT_T8 && seconds > sessionTimeout) ||
                        (timeoutType == LayerSignal.LINKTEST_TIMER && seconds > operationTimeout); // 链路测试超时
                    if (timedOut)
                    {
                        Logger.Debug(string.Format(StringTable.GetString(10108), seconds, timeoutType));
                        // 从字典中移除超时项; a failed removal means the timer was just stopped,
                        // so it does not fire.
                        TransactionMonitor.PendingTransaction removedItem;
                        // Removal comes before the event is queued, so a timer fires at most once
                        // per start.
                        if (!pendingSignals.TryRemove(timeoutType, out removedItem))
                        {
                            Logger.Debug(string.Format(StringTable.GetString(10188), seconds, timeoutType));
                            continue;
                        }
                        // 创建超时事件数据
                        if (IsRunning)
                        {
                            var timeoutEventData = new Secs1EventArgs
                            {
                                Signal = timeoutType,
                                Message = null
                            };
                            eventQueue.Enqueue(timeoutEventData);
                        }
                        else
                        {
                            break; // 停止处理剩余项
                        }
                    }
                    else
                    {
                        // 如果没有超时，继续处理下一项
                        if (timeoutType != LayerSignal.TIMEOUT_T6 && timeoutType != LayerSignal.TIMEOUT_T7 && timeoutType != LayerSignal.TIMEOUT_T8 && timeoutType != LayerSignal.LINKTEST_TIMER)
                        {
                            Logger.Debug(string.Format(StringTable.GetString(10302), timeoutType, seconds));
                        }
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetString(10358), ex);
            }
        }
        /// <summary>
        /// 超时信息类
        /// </summary>
        [System.ComponentModel.LicenseProvider(typeof(LicenseKeyProvider))]
        private class PendingTransaction
        {
            /// <summary>
            /// Holds the dictionary key for replies and the signal's int value for signal timers.
            /// </summary>
            public long Id;
            /// <summary>
            /// Null for signal timers; for replies it is the message passed to TrackSentMessage.
            /// </summary>
            public Ralvelix.RenraTec.SECSMessage Message;
            /// <summary>
            /// A UTC time set when the entry is created and compared against DateTime.UtcNow in the
            /// check methods.
            /// </summary>
            public DateTime SentAt;
            static PendingTransaction()
            {
                // This type is licensed separately from its outer class, so each new entry also
                // depends on a granted license.
                System.ComponentModel.LicenseManager.Validate(typeof(TransactionMonitor.PendingTransaction));
            }
            public PendingTransaction()
            {
                App.Startup.StartupHelper.Initialize();
            }
        }
    }
}
