namespace OVZSjSDhttP93pFBD4
{
    /// <summary>A timer signal that ran out, with the message it concerns, if any.</summary>
    internal class Secs1EventArgs
    {
        public KZs1um90feDTnOKgHvp.LayerSignal Signal { get; set; }
        public Ralvelix.RenraTec.SECSMessage Message { get; set; }
    }
}
