namespace SecsStates
{
    /// <summary>State of the SECS-I line protocol.</summary>
    internal enum ConnectionState
    {
        Idle,
        LineControl,
        Send,
        Receive,
        Completion
    }
}
