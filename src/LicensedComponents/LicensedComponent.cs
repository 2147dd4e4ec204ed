/*
 * A licensed component that checks its license once, when the type is first used, and then turns
 * written bytes into processing calls. Write sends each byte to a telegram or raw handler
 * according to a mode flag, WriteBytes sends arrays to a bits-telegram handler, and TryParseMode
 * turns a command name into a byte for Write. Both status accessors return one shared StatusFlags
 * object, created in the constructor.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LicensedComponents
{
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    internal partial class LicensedComponent : ComponentBase
    {
        private StatusFlags status;
        /// <summary>
        /// Chooses Write's path: true uses HandleByteTelegram, false uses HandleRawByte; the
        /// constructor sets it to false.
        /// </summary>
        private bool useTelegram;
        public event ByteEventHandler DataReceived;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicensedComponent()
        {
            // If the license provider rejects the type, Validate throws, type initialization
            // fails, and every later use of the class fails too.
            LicenseManager.Validate(typeof(LicensedComponent));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicensedComponent()
        {
            status = new StatusFlags();
            useTelegram = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(byte value)
        {
            try
            {
                if (useTelegram)
                {
                    HandleByteTelegram(value);
                }
                else
                {
                    HandleRawByte(value);
                }
            }
            catch (ProcessingException)
            {
                // Rethrows with the original stack trace; other exceptions also propagate, since
                // nothing else is caught.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteBytes(byte[] data)
        {
            // Arrays skip the mode flag and always take the bits-telegram path.
            HandleBitsTelegram(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryParseMode(string text)
        {
            CommandCode code = 0;
            try
            {
                // Case-insensitive; Enum.Parse also accepts numeric text, so "2" yields value 2
                // even if no name has it.
                code = (CommandCode)System.Enum.Parse(code.GetType(), text, true);
            }
            catch
            {
                // Any parse failure, including null or empty text, returns false and writes
                // nothing.
                return false;
            }
            // The command is then handled like any written byte, so the mode flag decides its
            // path.
            Write((byte)code);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override StatusSnapshot GetStatus()
        {
            return status;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatusSnapshot CurrentStatus()
        {
            // Public counterpart of GetStatus, backed by the same field.
            return status;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDataReceived(byte value)
        {
            // Skips raising when there are no subscribers.
            if (DataReceived != null)
            {
                DataReceived(value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReset()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool CanStart()
        {
            StateChangeInfo stateChange = GetStateChange();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnabledChanged(bool enabled)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnStateChanged(StateChangeInfo previous, StateChangeInfo current)
        {
        }
    }
}
