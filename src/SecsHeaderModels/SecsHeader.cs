/*
 * Holds the fields of a fixed-layout SECS message header; SetHeader fills in the size and packs
 * option flags into ControlFlags.
 */
using System.ComponentModel;

namespace SecsHeaderModels
{
    internal struct SecsHeader
    {
        internal int Size;
        internal int SessionId;
        internal int ControlFlags;
        internal short DeviceId;
        internal short TransactionId;
        internal short PartIndex;

        internal byte ReplyFlags;
        internal byte Stream;
        internal byte Function;
        internal byte PresentationType;
        internal byte SessionType;
        internal byte Status;
        internal byte Padding;
        internal byte Reserved;
        internal short Checksum;

        static SecsHeader()
        {
            LicenseManager.Validate(typeof(SecsHeader));
        }

        /// <summary>
        /// Rebuilds ControlFlags from 32769 on every call, so flags from an earlier call never
        /// carry over. Only the low two bits of mode and level are kept: mode 6 gives
        /// (6&amp;3)&lt;&lt;4 = 32, and level 1 gives 1&lt;&lt;12 = 4096.
        /// </summary>
        internal void SetHeader(bool flag1, bool flag2, bool flag3, int mode, bool flag6, bool flag7, bool flag8, bool flag9, int level)
        {
            Size = 28;
            ControlFlags = 32769;
            if (flag1) ControlFlags |= 2;
            if (flag2) ControlFlags |= 4;
            if (flag3) ControlFlags |= 8;
            ControlFlags |= (mode & 3) << 4;
            if (flag6) ControlFlags |= 64;
            if (flag7) ControlFlags |= 128;
            if (flag8) ControlFlags |= 256;
            if (flag9) ControlFlags |= 512;
            ControlFlags |= (level & 3) << 12;
        }
    }
}
