/*
 * Each member's byte value is the SType code itself, so a header byte casts straight to it; 8 has
 * no member.
 */
namespace HsmsControl
{
    /// <summary>HSMS control message types (SType).</summary>
    internal enum ControlType : byte
    {
        SelectRequest = 1,
        SelectResponse = 2,
        DeselectRequest = 3,
        DeselectResponse = 4,
        LinkTestRequest = 5,
        LinkTestResponse = 6,
        RejectRequest = 7,
        SeparateRequest = 9
    }
}
