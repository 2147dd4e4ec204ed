/*
 * A worker thread loops on a volatile status that Start and Reconnect set to CONNECTING. On each
 * CONNECTING pass it either connects out or accepts a peer, as the settings' connection state
 * chooses. A client gained while still running sets CONNECTED and goes to the Connected
 * subscribers, and the loop then idles in 50 ms sleeps until Reconnect. A failed attempt returns
 * null and waits out the reply timeout before the next pass.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Connection;
using LicenseSupport;
using Support;
using Workers;
using HsmsConnectMode = ConnectionModes.ConnectionState;

namespace HsmsConnections
{
    internal enum eConnectionStatus
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED
    }

    /// <summary>
    /// The TCP link of an HSMS session. Active: connects to the address in the settings and, on
    /// failure, waits the T5 time (ReplyTimeout) and tries again until stopped. Passive: listens
    /// on the address and accepts the peer. Reconnect, after a drop, sets the link up again.
    /// </summary>
    [LicenseProvider(typeof(LicenseKeyProvider))]
    internal class HsmsConnection : ThreadedWorker
    {
        private readonly string name;
        private readonly ConnectionSettings settings;
        private TcpListener listener;
        /// <summary>
        /// Written by Start, Stop and Reconnect and read by the worker loop, hence volatile.
        /// </summary>
        private volatile eConnectionStatus status = eConnectionStatus.DISCONNECTED;

        public event Action<TcpClient> Connected;

        public event LicenseHolder.ReadFailedHandler ReadError;

        static HsmsConnection()
        {
            // A refused licence makes the first use of this type throw
            // TypeInitializationException.
            LicenseManager.Validate(typeof(HsmsConnection));
        }

        public HsmsConnection(string name, ConnectionSettings settings)
        {
            this.name = name;
            this.settings = settings;
        }

        public override string Name => name + " TCP";

        public eConnectionStatus GetConnectionStatus()
        {
            return status;
        }

        public override void Start()
        {
            // Set before the worker starts, so its first pass makes an attempt instead of idling.
            status = eConnectionStatus.CONNECTING;
            base.Start();
        }

        public override void Stop()
        {
            base.Stop();
            status = eConnectionStatus.DISCONNECTED;
            if (listener != null)
                listener.Stop();
        }

        public void Reconnect()
        {
            status = eConnectionStatus.CONNECTING;
        }

        protected override void DoWork()
        {
            while (IsRunning)
            {
                if (status != eConnectionStatus.CONNECTING)
                {
                    Thread.Sleep(50);
                    continue;
                }
                TcpClient client = settings.GetConnectionState() == HsmsConnectMode.ACTIVE ? ConnectActive() : AcceptPassive();
                // Null means a failed attempt or no pending peer: status stays CONNECTING and the
                // next pass tries again. A client obtained once IsRunning is false is not passed
                // on.
                if (client == null || !IsRunning)
                    continue;
                status = eConnectionStatus.CONNECTED;
                Connected?.Invoke(client);
            }
        }

        /// <summary>
        /// Parsed from the description on each use, e.g. "5000" gives 5000. Both callers read it
        /// inside their try blocks, so a bad value is caught and retried.
        /// </summary>
        private int Port => int.Parse(settings.GetDescription());

        private TcpClient ConnectActive()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(settings.GetDeviceName(), Port);
                return client;
            }
            catch (Exception e)
            {
                client.Close();
                Logger.Debug(string.Format("connect to {0}:{1} failed, retry in {2} ms: {3}", settings.GetDeviceName(), settings.GetDescription(), settings.GetReplyTimeout(), e.Message));
                WaitRetry();
                return null;
            }
        }

        private TcpClient AcceptPassive()
        {
            try
            {
                if (listener == null)
                {
                    listener = new TcpListener(IPAddress.Parse(settings.GetDeviceName()), Port);
                    listener.Start();
                }
                // Pending keeps AcceptTcpClient from blocking, so while no peer waits the loop
                // rechecks IsRunning every 50 ms.
                if (!listener.Pending())
                {
                    Thread.Sleep(50);
                    return null;
                }
                return listener.AcceptTcpClient();
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("listen on {0}:{1} failed", settings.GetDeviceName(), settings.GetDescription()), e);
                ReadError?.Invoke(e.Message);
                if (listener != null)
                    listener.Stop();
                // Dropping the listener makes the next pass bind a fresh one.
                listener = null;
                WaitRetry();
                return null;
            }
        }

        private void WaitRetry()
        {
            // The reply timeout is taken as milliseconds and waited out in 50 ms sleeps, so Stop
            // ends the wait early; e.g. 10000 gives up to 200 sleeps.
            DateTime until = DateTime.Now.AddMilliseconds(settings.GetReplyTimeout());
            while (IsRunning && DateTime.Now < until)
                Thread.Sleep(50);
        }
    }
}
