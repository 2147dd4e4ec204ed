namespace SecsMessages
{
    /// <summary>
    /// One received HSMS message, or one SECS-I block: its 10-byte header, its body and, for a
    /// block, its 2-byte checksum.
    /// </summary>
    internal class MessageFragment
    {
        public byte[] Header { get; set; }
        public byte[] Body { get; set; }
        public byte[] Checksum { get; set; }
        public int Length { get; set; }
        public bool Sent { get; set; }
        public bool IsControlMessage { get; set; }
    }
}
