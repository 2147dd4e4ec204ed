namespace ConnectionModes
{
    /// <summary>How a TCP link is set up: not at all, by connecting, or by listening.</summary>
    internal enum ConnectionState
    {
        Disconnected,
        ACTIVE,
        PASSIVE
    }
}
