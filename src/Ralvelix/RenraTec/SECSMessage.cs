/*
 * Holds one SECS message as a mutable record: stream and function numbers, the W-bit, a root
 * SECSItem tree, name and description, device id, system bytes in numeric and raw form, host and
 * auto-reply flags, and the owning transaction. Both constructors run StartupHelper.Initialize and
 * set IsGenSysBytes to true, while the static constructor validates the license before any
 * instance can exist. Device id, raw system bytes and the SystemBytes setter are internal, so only
 * the same assembly can set them. Clone copies every field and replaces only the root with its own
 * clone, and ToString hands the whole message to SecsMessageFormatter.
 */
namespace Ralvelix.RenraTec
{
    /// <summary>
    /// The license provider named in the next attribute is what LicenseManager.Validate in the
    /// static constructor consults for this type.
    /// </summary>
    [System.Serializable]
    [System.ComponentModel.LicenseProviderAttribute(typeof(LicenseSupport.LicenseKeyProvider))]
    public class SECSMessage : System.ICloneable
    {
        private string description;
        private string name;
        private int function;
        private int stream;
        private SECSItem root;
        /// <summary>
        /// Reached only through the internal GetDeviceId and SetDeviceId methods, not through a
        /// public property.
        /// </summary>
        private short deviceId;
        private bool wBit;
        /// <summary>
        /// Numeric form of the system bytes; public callers can read it through SystemBytes, but
        /// only code in this assembly can set it.
        /// </summary>
        private long systemBytes;
        private bool isHost;
        /// <summary>
        /// Byte form of the system bytes, stored separately from systemBytes; nothing in this class
        /// keeps the two in step, so whoever sets one must set the other.
        /// </summary>
        private byte[] rawSystemBytes;
        /// <summary>
        /// Set to true by the constructor; this class only reads and writes it through
        /// IsGenSysBytes and never acts on it itself.
        /// </summary>
        private bool isGenSysBytes;

        /// <summary>
        /// Hidden from debugger variable windows, like the two auto-reply fields below; the
        /// attribute changes only what the debugger shows, not behavior.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private SECSTransaction transaction;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool isAutoReply;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string autoReplyMessageName;

        public bool IsGenSysBytes
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return isGenSysBytes;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                isGenSysBytes = value;
            }
        }

        public SECSTransaction Transaction
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => transaction;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => transaction = value;
        }

        /// <summary>
        /// Chains to the two-string constructor with empty name and description, then calls
        /// StartupHelper.Initialize again in its own body, so a parameterless construction runs
        /// Initialize twice and still ends with IsGenSysBytes true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SECSMessage() : this("", "")
            => App.Startup.StartupHelper.Initialize();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SECSMessage(string name, string desc)
        {
            App.Startup.StartupHelper.Initialize();
            // Only construction sets this default; a cloned message keeps whatever value its
            // source had.
            isGenSysBytes = true;
            this.name = name;
            description = desc;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public object Clone()
        {
            // MemberwiseClone copies every field as is, so reference fields such as transaction
            // and rawSystemBytes stay shared with the original, and writing into the raw byte
            // array of one shows in the other.
            SECSMessage copy = (SECSMessage)MemberwiseClone();
            // Only the item tree gets replaced, with whatever root.Clone() returns; a null root
            // stays null in the copy.
            if (root != null)
                copy.root = (SECSItem)root.Clone();
            return copy;
        }

        public SECSItem Root
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return root;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                root = value;
            }
        }

        public int Function
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return function;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                function = value;
            }
        }

        public bool WBit
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return wBit;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                wBit = value;
            }
        }

        public string Name
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return name;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                name = value;
            }
        }

        public int Stream
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return stream;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                stream = value;
            }
        }

        public long SystemBytes
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return systemBytes;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal set
            {
                systemBytes = value;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Runtime.CompilerServices.SpecialName]
        internal short GetDeviceId()
        {
            return deviceId;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Runtime.CompilerServices.SpecialName]
        internal void SetDeviceId(short value)
        {
            deviceId = value;
        }

        public bool IsHost
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return isHost;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                isHost = value;
            }
        }

        public string Description
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return description;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                description = value;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetRawSystemBytes()
        {
            return rawSystemBytes;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Runtime.CompilerServices.SpecialName]
        internal void SetRawSystemBytes(byte[] value)
        {
            rawSystemBytes = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            // The text comes entirely from SecsMessageFormatter, so any change to the output
            // format belongs there, not here.
            return Conversion.SecsMessageFormatter.FormatMessage(this);
        }

        /// <summary>
        /// Plain storage; nothing here checks that AutoReplyMessageName is set when IsAutoReply is
        /// true.
        /// </summary>
        public bool IsAutoReply
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => isAutoReply;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => isAutoReply = value;
        }

        public string AutoReplyMessageName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => autoReplyMessageName;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => autoReplyMessageName = value;
        }

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used; if
        /// LicenseManager.Validate throws because no valid license is granted, every later use of
        /// the type fails with a TypeInitializationException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static SECSMessage()
            => System.ComponentModel.LicenseManager.Validate(typeof(SECSMessage));
    }
}
