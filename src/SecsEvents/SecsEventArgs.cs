/*
 * Bundles the four StatusChangedHandler arguments into one object, one property for each.
 */
namespace SecsEvents
{
    internal class SecsEventArgs
    {
        public Ralvelix.RenraTec.SECSEventType EventType { get; set; }
        public Ralvelix.RenraTec.SECSTransaction Transaction { get; set; }
        public Ralvelix.RenraTec.SECSErrors Error { get; set; }
        public string ErrorText { get; set; }
    }
}
