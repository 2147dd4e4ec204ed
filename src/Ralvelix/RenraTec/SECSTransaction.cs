namespace Ralvelix.RenraTec
{
    /// <summary>
    /// A primary message and its reply, with the device id and system bytes that tie them
    /// together.
    /// </summary>
    [System.Serializable]
    [System.ComponentModel.LicenseProviderAttribute(typeof(LicenseSupport.LicenseKeyProvider))]
    public class SECSTransaction
    {
        public SECSTransaction() : this("", "")
        {
        }

        public SECSTransaction(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public short DeviceID { get; set; }
        public bool ExpectReply { get; set; }
        public long SystemBytes { get; set; }
        public object Tag { get; set; }
        public SECSMessage Primary { get; set; }
        public SECSMessage Secondary { get; set; }

        static SECSTransaction()
            => System.ComponentModel.LicenseManager.Validate(typeof(SECSTransaction));
    }
}
