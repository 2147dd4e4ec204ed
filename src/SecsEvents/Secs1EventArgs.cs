namespace SecsEvents
{
    /// <summary>A timer signal that ran out, with the message it concerns, if any.</summary>
    internal class Secs1EventArgs
    {
        public SecsSignals.LayerSignal Signal { get; set; }
        public Ralvelix.RenraTec.SECSMessage Message { get; set; }
    }
}
