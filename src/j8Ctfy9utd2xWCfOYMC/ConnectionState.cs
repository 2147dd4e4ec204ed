namespace j8Ctfy9utd2xWCfOYMC
{
    /// <summary>How a TCP link is set up: not at all, by connecting, or by listening.</summary>
    internal enum ConnectionState
    {
        Disconnected,
        ACTIVE,
        PASSIVE
    }
}
