namespace SecsSignals
{
    /// <summary>
    /// Timer signals: T1 to T4 of the SECS-I line, and the HSMS timers, each under the name the
    /// timer monitor raises it by and the name the HSMS session reads it by.
    /// </summary>
    internal enum LayerSignal
    {
        T1,
        T2,
        T3,
        T4,
        ReplyTimeout,
        TIMEOUT_T3 = ReplyTimeout,
        ConnectionTimeout,
        TIMEOUT_T6 = ConnectionTimeout,
        SelectTimeout,
        TIMEOUT_T7 = SelectTimeout,
        SessionTimeout,
        TIMEOUT_T8 = SessionTimeout,
        OperationTimeout,
        LINKTEST_TIMER = OperationTimeout,
        TIMEOUT_T5
    }
}
