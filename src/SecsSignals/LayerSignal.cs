namespace SecsSignals
{
    /// <summary>
    /// Timer signals: T1 to T4 of the SECS-I line, and the HSMS timers.
    /// </summary>
    internal enum LayerSignal
    {
        T1,
        T2,
        T3,
        T4,
        TIMEOUT_T3,
        TIMEOUT_T6,
        TIMEOUT_T7,
        TIMEOUT_T8,
        LINKTEST_TIMER,
        TIMEOUT_T5
    }
}
