/*
 * Holds the public enums, the event delegate and the two parameter classes a SECSPort is
 * configured with. A format code shifted left by two, plus the count of length bytes, gives the
 * item's format byte: ASCII 16 becomes 64, and with one length byte 65 (0x41).
 */
namespace Ralvelix.RenraTec
{
    /// <summary>SECS-II item format codes: the upper six bits of an item's format byte.</summary>
    public enum eSECS_FORMAT
    {
        LIST = 0,
        BINARY = 8,
        BOOLEAN = 9,
        ASCII = 16,
        JIS8 = 17,
        CHAR2 = 18,
        I8 = 24,
        I1 = 25,
        I2 = 26,
        I4 = 28,
        F8 = 32,
        F4 = 36,
        U8 = 40,
        U1 = 41,
        U2 = 42,
        U4 = 44
    }

    public enum LCEncodingCode
    {
        None
    }

    public enum SECSEventType
    {
        PrimaryRcvd,
        SecondaryRcvd,
        PrimarySent,
        SecondarySent,
        Error,
        HSMSConnected,
        HSMSDisconnected
    }

    public enum SECSErrors
    {
        None,
        T1TimeOut,
        T2TimeOut,
        /// <summary>
        /// Reported with the unanswered primary's own transaction, then announced to the peer by
        /// S9F9.
        /// </summary>
        T3TimeOut,
        T4TimeOut,
        T5TimeOut,
        T6TimeOut,
        T7TimeOut,
        T8TimeOut,
        RcvdNAK,
        RcvdAbortMessage,
        RcvdUnknownMessage,
        PortNotConnected,
        PortNotOpen,
        WriteError,
        ReadError,
        ParseError,
        /// <summary>
        /// These four are answered with S9F1, S9F3, S9F5 and S9F7 in turn when S9Fx checking is on.
        /// </summary>
        UnrecognizedDeviceID,
        UnrecognizedStreamType,
        UnrecognizedFunctionType,
        IllegalData,
        /// <summary>
        /// Raised when an accepted conversation gets no follow-up in time; the peer then receives
        /// S9F9.
        /// </summary>
        ConversationTimeout
    }

    public enum eSECS_PORT_TYPE
    {
        HSMS,
        SECS1
    }

    public enum eHSMS_CONNECT_MODE
    {
        ACTIVE,
        PASSIVE
    }

    public enum eSECS1_MS
    {
        EQP,
        HOST
    }

    public enum eLOG_LEVEL
    {
        ERROR,
        SECSII,
        SECSI,
        DEBUG
    }

    public delegate void StatusChangedHandler(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string errorText);

    /// <summary>HSMS settings of a port; the timeouts are in seconds.</summary>
    public class HSMSParameters
    {
        public eHSMS_CONNECT_MODE ConnectionMode { get; set; }
        public string LocalIP { get; set; }
        public int LocalPort { get; set; }
        public string RemoteIP { get; set; }
        public int RemotePort { get; set; }
        public short DeviceID { get; set; }
        /// <summary>
        /// HSMS defaults in seconds: reply timeout T3 45, T5 10, T6 5, T7 10, T8 5.
        /// </summary>
        public int T3 { get; set; } = 45;
        public int T5 { get; set; } = 10;
        public int T6 { get; set; } = 5;
        public int T7 { get; set; } = 10;
        public int T8 { get; set; } = 5;
        /// <summary>Link-test interval; 0 sends no link test.</summary>
        public int LinkTest { get; set; }
        public bool IsHost { get; set; }
    }

    /// <summary>SECS-I settings of a port; the timeouts are in seconds.</summary>
    public class SECS1Parameters
    {
        public string SerialPort { get; set; }
        /// <summary>
        /// SECS-I defaults: 9600 baud, T1 0.5 s, T2 10 s, T3 and T4 45 s, and three retries.
        /// </summary>
        public int Baudrate { get; set; } = 9600;
        public short DeviceID { get; set; }
        public double T1 { get; set; } = 0.5;
        public double T2 { get; set; } = 10;
        public int T3 { get; set; } = 45;
        public int T4 { get; set; } = 45;
        public int RetryCount { get; set; } = 3;
        public eSECS1_MS MasterSlave { get; set; }
        public bool IsHost { get; set; }
    }
}
