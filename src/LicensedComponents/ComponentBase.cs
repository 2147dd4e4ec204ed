/*
 * Open asks the subclass through CanStart and GetStatus, opens the serial port and starts a
 * background thread. That thread hands each byte read to OnDataReceived until Close clears the
 * reading flag and joins it. OnEnabledChanged reports true at the end of Open and false at the end
 * of Close. Every write goes through HandleBitsTelegram, which the two single-byte helpers wrap,
 * and StatusSnapshot carries the port name and baud rate.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace LicensedComponents
{
    /// <summary>
    /// The serial line under a SECS-I session: opens the port named by the status, reads its bytes
    /// on a thread of its own (Mono never raises SerialPort.DataReceived) and writes the bytes it
    /// is given.
    /// </summary>
    internal abstract class ComponentBase
    {
        private SerialPort serialPort;
        private Thread readThread;
        /// <summary>
        /// volatile so the read thread sees the value Close writes.
        /// </summary>
        private volatile bool reading;

        protected abstract StatusSnapshot GetStatus();
        protected abstract void OnDataReceived(byte value);
        protected abstract void OnReset();
        protected abstract bool CanStart();
        protected abstract void OnEnabledChanged(bool enabled);
        protected abstract void OnStateChanged(StateChangeInfo previous, StateChangeInfo current);

        public void Open()
        {
            if (!CanStart())
                return;
            StatusSnapshot status = GetStatus();
            // The 100 ms timeout lets ReadLoop wake and recheck the flag, so Close waits about one
            // timeout for the thread.
            serialPort = new SerialPort(status.PortName, status.BaudRate) { ReadTimeout = 100 };
            serialPort.Open();
            reading = true;
            readThread = new Thread(ReadLoop) { IsBackground = true, Name = status.PortName };
            readThread.Start();
            OnEnabledChanged(true);
        }

        public void Close()
        {
            reading = false;
            // Joining first means ReadByte is no longer running when the port closes.
            if (readThread != null)
                readThread.Join();
            if (serialPort != null)
                serialPort.Close();
            OnEnabledChanged(false);
        }

        protected StateChangeInfo GetStateChange()
        {
            return new StateChangeInfo();
        }

        protected void HandleRawByte(byte value)
        {
            // Wraps the byte in a one-element array, e.g. 5 becomes { 5 }.
            HandleBitsTelegram(new byte[] { value });
        }

        protected void HandleByteTelegram(byte value)
        {
            HandleBitsTelegram(new byte[] { value });
        }

        protected void HandleBitsTelegram(byte[] data)
        {
            // Writing before Open or after Close throws ProcessingException.
            if (serialPort == null || !serialPort.IsOpen)
                throw new ProcessingException();
            serialPort.Write(data, 0, data.Length);
        }

        private void ReadLoop()
        {
            while (reading)
            {
                int value;
                try
                {
                    value = serialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                // ReadByte can return -1 at end of stream; only values 0 to 255 reach
                // OnDataReceived.
                if (value >= 0)
                    OnDataReceived((byte)value);
            }
        }
    }

    internal class StatusSnapshot
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
    }

    internal class StatusFlags : StatusSnapshot
    {
    }

    internal class StateChangeInfo
    {
    }

    internal class ProcessingException : Exception
    {
    }

    /// <summary>The handshake characters a mode name stands for.</summary>
    internal enum CommandCode : byte
    {
        EOT = 4,
        ENQ = 5,
        ACK = 6,
        NAK = 21
    }

    internal partial class LicensedComponent
    {
        public delegate void ByteEventHandler(byte value);
    }
}
