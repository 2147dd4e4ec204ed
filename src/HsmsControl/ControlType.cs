namespace HsmsControl
{
    /// <summary>HSMS control message types (SType), under both names the code uses.</summary>
    internal enum ControlType : byte
    {
        SelectReq = 1,
        SelectRequest = SelectReq,
        SelectRsp = 2,
        SelectResponse = SelectRsp,
        DeselectReq = 3,
        DeselectRequest = DeselectReq,
        DeselectRsp = 4,
        DeselectResponse = DeselectRsp,
        LinkTestReq = 5,
        LinktestRequest = LinkTestReq,
        LinkTestRsp = 6,
        LinktestResponse = LinkTestRsp,
        RejectReq = 7,
        RejectRequest = RejectReq,
        SeparateReq = 9,
        SeparateRequest = SeparateReq
    }
}
