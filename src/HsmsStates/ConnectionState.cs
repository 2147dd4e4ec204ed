namespace HsmsStates
{
    /// <summary>State of an HSMS link.</summary>
    internal enum ConnectionState
    {
        INITIAL,
        UNKNOWN,
        DISCONNECTED,
        NOT_CONNECTED,
        CONNECTED,
        CONNECTING
    }
}
