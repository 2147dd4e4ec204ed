namespace SF5uQM9fuAmtKGTvIqn
{
    /// <summary>The SECS-I handshake characters.</summary>
    internal enum HsmsMessageType : byte
    {
        Eot = 4,
        Enq = 5,
        Ack = 6,
        Nak = 21
    }
}
