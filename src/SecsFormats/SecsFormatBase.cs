/*
 * Defines the abstract contract for a named store of SECS transactions and messages: writing,
 * reading, loading, clearing and removing transactions, looking messages up by name or by stream
 * and function, and converting items, messages and transactions to and from XML. The static
 * LoadFormat picks a concrete store by loading an XML file and matching its root element against
 * three names from the string table, then has that store validate the same path. Subclasses pass a
 * name and description to the protected constructor, and the static constructor validates the
 * license before the type is used.
 */
namespace SecsFormats
{
    [System.ComponentModel.LicenseProviderAttribute(typeof(LicenseSupport.LicenseKeyProvider))]
    internal abstract class SecsFormatBase
    {
        private string name;
        private string description;

        public abstract void WriteTransaction(Ralvelix.RenraTec.SECSTransaction transaction);
        public abstract Ralvelix.RenraTec.SECSTransaction ReadTransaction(string name);
        public abstract void RemoveTransaction(string name);

        internal abstract bool HasStream(int stream);

        internal abstract bool HasStreamFunction(int stream, int function);

        public abstract Ralvelix.RenraTec.SECSMessage ReadMessageByName(string name);

        internal abstract System.Collections.Generic.List<Ralvelix.RenraTec.SECSMessage> ReadMessagesByStreamFunction(int stream, int function);

        public abstract bool IsValidFile(string path);

        public abstract Ralvelix.RenraTec.SECSTransaction ParseTransaction(System.Xml.Linq.XElement element);
        public abstract Ralvelix.RenraTec.SECSTransaction LoadTransaction(string name);

        public abstract void ClearTransaction(string name);

        public abstract System.Xml.Linq.XElement TransactionToXml(Ralvelix.RenraTec.SECSTransaction transaction);

        public abstract string FormatTransaction(Ralvelix.RenraTec.SECSTransaction transaction);

        public abstract System.Xml.Linq.XElement ItemToXml(Ralvelix.RenraTec.SECSItem item);

        public abstract Ralvelix.RenraTec.SECSItem XmlToItem(System.Xml.Linq.XElement element);

        public abstract System.Xml.Linq.XElement MessageToXml(Ralvelix.RenraTec.SECSMessage message);

        public abstract Ralvelix.RenraTec.SECSMessage XmlToMessage(System.Xml.Linq.XElement element);

        /// <summary>
        /// Both items are passed by ref, so an implementation is able to replace either reference
        /// the caller holds, not just inspect them.
        /// </summary>
        internal abstract bool MatchItems(ref Ralvelix.RenraTec.SECSItem left, ref Ralvelix.RenraTec.SECSItem right);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected SecsFormatBase(string name, string description)
        {
            App.Startup.StartupHelper.Initialize();
            // Both fields start as empty strings but are overwritten at once through the
            // properties, so a null argument leaves the field null rather than empty.
            this.name = "";
            this.description = "";
            Name = name;
            Description = description;
        }

        public string Name
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return name;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                name = value;
            }
        }

        public string Description
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return description;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                description = value;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SecsFormatBase LoadFormat(string path)
        {
            System.Xml.Linq.XDocument document;
            // DTD processing is ignored and XmlResolver is null, so no DTD is processed and no
            // external resource is fetched while reading; the reader is disposed once loading
            // ends, and a missing file or malformed XML throws out of this method.
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null }))
            {
                document = System.Xml.Linq.XDocument.Load(reader);
            }
            // XDocument.Element looks only at the document's single root element, so at most one
            // of the three branches can match; they are tried in this order and an unrecognized
            // root yields null.
            System.Xml.Linq.XElement root = document.Element(ResourceStrings.StringTable.GetString(20482));
            if (root != null)
            {
                SecsStorage.XmlSecsStore xmlSecsStore = new SecsStorage.XmlSecsStore("", "");
                // A store with empty name and description is built only to run IsValidFile on the
                // same path; if that check fails the method returns null instead of trying the
                // remaining formats.
                if (xmlSecsStore.IsValidFile(path)) return xmlSecsStore; else return null;
            }
            else
            {
                root = document.Element(ResourceStrings.StringTable.GetString(19346));
                if (root != null)
                {
                    // Same pattern for the second root name: a matching root that fails
                    // IsValidFile still returns null.
                    XmlTransactionStore xmlTransactionStore = new XmlTransactionStore("", "");
                    if (xmlTransactionStore.IsValidFile(path)) return xmlTransactionStore; else return null;
                }
                else
                {
                    root = document.Element(ResourceStrings.StringTable.GetString(17722));
                    if (root != null)
                    {
                        // Last recognized root name; beyond this branch no further format is
                        // tried.
                        SecsTransactionStore.TransactionStore transactionStore = new SecsTransactionStore.TransactionStore("", "");
                        if (transactionStore.IsValidFile(path)) return transactionStore; else return null;
                    }
                    else return null;
                }
            }
        }

        /// <summary>
        /// Validates the license once per type, before any subclass instance can be created or
        /// LoadFormat can run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static SecsFormatBase()
            => System.ComponentModel.LicenseManager.Validate(typeof(SecsFormatBase));
    }
}
