namespace SecsHandshake
{
    /// <summary>The SECS-I handshake characters.</summary>
    internal enum HandshakeCode : byte
    {
        Eot = 4,
        Enq = 5,
        Ack = 6,
        Nak = 21
    }
}
