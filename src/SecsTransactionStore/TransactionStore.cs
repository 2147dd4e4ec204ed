/*
 * Keeps SECS transactions in memory, keyed by name, and converts them to and from XML. IsValidFile
 * loads a file and refills the store through ParseTransaction and WriteTransaction, and
 * ClearTransaction writes the store back out through TransactionToXml. Message and item conversion
 * is delegated to SECSSerializeXml. WriteTransaction renames duplicates so keys stay unique, and
 * ReadTransaction hands out deep copies. _SECSDoc holds whichever document was last loaded, parsed
 * or built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Globalization;
using Ralvelix.RenraTec;
using LicenseSupport;
using SecsFormats;

namespace SecsTransactionStore
{
    [LicenseProviderAttribute(typeof(LicenseKeyProvider))]
    internal class TransactionStore : SecsFormatBase
    {
        /// <summary>
        /// Keys are transaction names; WriteTransaction keeps them unique by rewriting the incoming
        /// item's Name.
        /// </summary>
        private readonly Dictionary<string, SECSTransaction> _SECSTransactions;
        private XDocument _SECSDoc = null;
        /// <summary>
        /// The root and message element names come from the resource string table, so files are
        /// read and written with whatever names that table supplies.
        /// </summary>
        private static readonly string XML_ROOT = ResourceStrings.StringTable.GetString(17722);
        private static readonly string XML_MESSAGE = ResourceStrings.StringTable.GetString(17910);
        private const string XML_NAME = "Name";
        private const string XML_DESCRIPTION = "Description";
        private const string XML_SECSTRANSACTION = "SECSTransaction";
        private const string XML_EXPECTREPLY = "ExpectReply";
        private const string XML_PRIMARY = "Primary";
        private const string XML_SECONDARY = "Secondary";

        static TransactionStore()
        {
            // Runs once, before first use of the type; if validation throws, the type cannot be
            // used, and the failure arrives wrapped in a TypeInitializationException.
            LicenseManager.Validate(typeof(TransactionStore));
        }

        public TransactionStore(string devicePath, string driverName)
            : base(devicePath, driverName)
        {
            _SECSTransactions = new Dictionary<string, SECSTransaction>();
            _SECSDoc = new XDocument();
        }

        /// <summary>
        /// A null item is ignored, so a failed ParseTransaction result can be passed straight in.
        /// </summary>
        public override void WriteTransaction(SECSTransaction item)
        {
            if (item == null) return;
            if (_SECSTransactions.ContainsKey(item.Name))
            {
                // The caller's object is renamed in place. With "A" already stored, the item
                // becomes "A.2"; if "A.2" and "A.21" also exist, the loop stops at fix 2 and the
                // key is "A.22".
                item.Name += ".2";
                if (_SECSTransactions.ContainsKey(item.Name))
                {
                    int fix = 1;
                    while (_SECSTransactions.ContainsKey(item.Name + fix))
                    {
                        fix++;
                    }
                    item.Name = item.Name + fix;
                    _SECSTransactions.Add(item.Name, item);
                }
                else
                {
                    _SECSTransactions.Add(item.Name, item);
                }
            }
            else
            {
                _SECSTransactions.Add(item.Name, item);
            }
        }

        public override SECSTransaction ReadTransaction(string Name)
        {
            if (_SECSTransactions.ContainsKey(Name))
            {
                // Returns a serialized deep copy, so changes the caller makes do not reach the
                // stored transaction; a missing name yields null.
                SECSTransaction transaction = Clone(_SECSTransactions[Name]);
                return transaction;
            }
            else
                return null;
        }

        public override void RemoveTransaction(string Name)
        {
            if (_SECSTransactions.ContainsKey(Name))
                _SECSTransactions.Remove(Name);
        }

        internal override bool HasStream(int Stream)
        {
            // Only primary messages are checked here, unlike HasStreamFunction, which also matches
            // secondaries.
            return _SECSTransactions.Any(item => (item.Value.Primary != null) && (item.Value.Primary.Stream == Stream));
        }

        internal override bool HasStreamFunction(int Stream, int Function)
        {
            foreach (var item in _SECSTransactions)
            {
                if ((item.Value.Primary != null) && (item.Value.Primary.Stream == Stream) && (item.Value.Primary.Function == Function))
                {
                    return true;
                }
                if ((item.Value.Secondary != null) && (item.Value.Secondary.Stream == Stream) && (item.Value.Secondary.Function == Function))
                {
                    return true;
                }
            }
            return false;
        }

        public override SECSMessage ReadMessageByName(string Name)
        {
            throw new NotSupportedException("Method not supported.");
        }

        /// <summary>
        /// Collects a clone of at most one message per transaction. When the primary matches, the
        /// secondary of that same transaction is not examined.
        /// </summary>
        internal override List<SECSMessage> ReadMessagesByStreamFunction(int stream, int function)
        {
            List<SECSMessage> messages = new List<SECSMessage>();
            foreach (var item in _SECSTransactions)
            {
                if ((item.Value.Primary != null) && (item.Value.Primary.Stream == stream) && (item.Value.Primary.Function == function))
                {
                    SECSMessage msg = item.Value.Primary.Clone() as SECSMessage;
                    messages.Add(msg);
                }
                else if ((item.Value.Secondary != null) && (item.Value.Secondary.Stream == stream) && (item.Value.Secondary.Function == function))
                {
                    SECSMessage msg = item.Value.Secondary.Clone() as SECSMessage;
                    messages.Add(msg);
                }
            }
            return messages;
        }

        /// <summary>
        /// Besides checking the file, this replaces the store's contents. The store is cleared only
        /// after a root element is found, so a file that fails to load or has the wrong root leaves
        /// the existing transactions in place.
        /// </summary>
        public override bool IsValidFile(string filename)
        {
            // Cleared first so that, if loading throws, _SECSDoc is left null rather than holding
            // the previous document.
            _SECSDoc = null;
            try
            {
                _SECSDoc = XDocument.Load(filename);
                XElement root = _SECSDoc.Element(XML_ROOT);
                if (root == null) return false;

                _SECSTransactions.Clear();
                // Name and Description belong to the store itself, inherited from the base class;
                // they are read from the root element.
                if (root.Element(XML_NAME) != null) Name = (string)root.Element(XML_NAME);
                if (root.Element(XML_DESCRIPTION) != null) Description = (string)root.Element(XML_DESCRIPTION);

                IEnumerable<XElement> Transactions = root.Elements(XML_SECSTRANSACTION);
                foreach (var item in Transactions)
                {
                    // Any transaction that cannot be parsed comes back null and is skipped by
                    // WriteTransaction. Duplicate names in the file get the suffixes
                    // WriteTransaction adds.
                    SECSTransaction transaction = ParseTransaction(item);
                    WriteTransaction(transaction);
                }
            }
            catch (Exception) { return false; }
            return true;
        }

        /// <summary>
        /// Writes the whole store to filename as a new XML document: a root holding Name,
        /// Description and one element per transaction. It does not remove anything from the store.
        /// </summary>
        public override void ClearTransaction(string filename)
        {
            // Create XML file
            _SECSDoc = null;
            _SECSDoc = new XDocument();
            XElement root = new XElement(XML_ROOT);
            _SECSDoc.AddFirst(root);
            root.Add(new XElement(XML_NAME, new XText(Name)));
            root.Add(new XElement(XML_DESCRIPTION, new XText(Description)));
            foreach (var item in _SECSTransactions)
            {
                SECSTransaction transaction = item.Value;
                XElement element = TransactionToXml(transaction);
                if (element != null) root.Add(element);
            }
            _SECSDoc.Save(filename);
        }

        public override SECSTransaction LoadTransaction(string messages)
        {
            try
            {
                // Expects the string's root element to be a single SECSTransaction. Any parse
                // failure, or a missing element, gives null.
                _SECSDoc = XDocument.Parse(messages);
                SECSTransaction transaction = ParseTransaction(_SECSDoc.Element(XML_SECSTRANSACTION));
                return transaction;
            }
            catch (Exception) { return null; }
        }

        public override string FormatTransaction(SECSTransaction item)
        {
            XElement root = TransactionToXml(item);
            return root.ToString();
        }

        public override XElement TransactionToXml(SECSTransaction item)
        {
            if (item == null) return null;
            XElement secsElement = new XElement(XML_SECSTRANSACTION);
            secsElement.Add(new XElement(XML_NAME, new XText(item.Name)));
            secsElement.Add(new XElement(XML_DESCRIPTION, new XText(item.Description)));
            // ExpectReply is written with bool.ToString ("True"/"False"), which ParseTransaction
            // reads back case-insensitively.
            secsElement.Add(new XElement(XML_EXPECTREPLY, new XText(item.ExpectReply.ToString())));
            if (item.Primary != null)
            {
                XElement primaryElement = MessageToXml(item.Primary);
                // The Name attribute ("Primary" or "Secondary") is what ParseTransaction uses to
                // put each message back in the right slot.
                primaryElement.SetAttributeValue(XML_NAME, XML_PRIMARY);
                secsElement.Add(primaryElement);
            }
            if (item.Secondary != null)
            {
                XElement secondaryElement = MessageToXml(item.Secondary);
                secondaryElement.SetAttributeValue(XML_NAME, XML_SECONDARY);
                secsElement.Add(secondaryElement);
            }
            return secsElement;
        }

        /// <summary>
        /// Missing Name or Description elements leave the new transaction's defaults in place. Any
        /// exception makes the whole result null.
        /// </summary>
        public override SECSTransaction ParseTransaction(XElement element)
        {
            try
            {
                if (element == null) return null;
                SECSTransaction transaction = new SECSTransaction();
                if (element.Element(XML_NAME) != null) transaction.Name = (string)element.Element(XML_NAME);
                if (element.Element(XML_DESCRIPTION) != null) transaction.Description = (string)element.Element(XML_DESCRIPTION);
                String expectReply = null;
                if (element.Element(XML_EXPECTREPLY) != null) expectReply = (string)element.Element(XML_EXPECTREPLY);
                // Only "true" in any letter case, with surrounding whitespace ignored, sets
                // ExpectReply; anything else, including a missing element, gives false.
                if ((expectReply != null) && (expectReply.Trim().ToUpper(CultureInfo.InvariantCulture) == "TRUE"))
                {
                    transaction.ExpectReply = true;
                }
                else
                {
                    transaction.ExpectReply = false;
                }

                // The round trip depends on the serializer's message elements being named
                // XML_MESSAGE. A message element without a Name attribute throws and so fails the
                // whole transaction.
                IEnumerable<XElement> messages = element.Elements(XML_MESSAGE);
                foreach (var message in messages)
                {
                    XAttribute attri = message.Attribute(XML_NAME);
                    // Values other than Primary or Secondary are ignored. If two elements share a
                    // role, the later one wins.
                    if (attri.Value.Trim() == XML_PRIMARY)
                    {
                        transaction.Primary = XmlToMessage(message);
                    }
                    else if (attri.Value.Trim() == XML_SECONDARY)
                    {
                        transaction.Secondary = XmlToMessage(message);
                    }
                }
                return transaction;
            }
            catch (Exception) { return null; }
        }

        public override SECSMessage XmlToMessage(XElement element)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.XElementToSECSMessage(element);
        }

        public override XElement MessageToXml(SECSMessage transaction)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.SECSMessageToXElement(transaction);
        }

        public override XElement ItemToXml(SECSItem item)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.SECSItemToXElement(item);
        }

        public override SECSItem XmlToItem(XElement element)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.XElementToSECSItem(element);
        }

        /// <summary>
        /// Exposes the live dictionary, so entries added through it skip the renaming done by
        /// WriteTransaction, and reads through it are not copies.
        /// </summary>
        public IDictionary<string, SECSTransaction> Transactions
        {
            get { return _SECSTransactions; }
        }

        /// <summary>
        /// Deep copies by binary serialization. This throws if anything reachable from the
        /// transaction is not serializable.
        /// </summary>
        private static SECSTransaction Clone(SECSTransaction item)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bf.Serialize(ms, item);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                return (SECSTransaction)bf.Deserialize(ms);
            }
        }

        /// <summary>
        /// Checks whether oriItem fits the shape described by newItem, recursing into lists with
        /// 1-based indexes. On a list match, newItem's Name and Description are copied onto
        /// oriItem. Any exception counts as no match.
        /// </summary>
        internal override bool MatchItems(ref SECSItem oriItem, ref SECSItem newItem)
        {
            try
            {
                if (oriItem.Format != newItem.Format) return false;
                if (newItem.Format == eSECS_FORMAT.LIST)
                {
                    // A fixed list needs oriItem.ItemCount equal to newItem.Length, and each child
                    // must match its counterpart at the same index.
                    if (newItem.Fixed)
                    {
                        if (oriItem.ItemCount != newItem.Length) return false;
                        for (int i = 1; i <= newItem.ItemCount; i++)
                        {
                            SECSItem eachNewItem = newItem.Item(i);
                            SECSItem eachOriItem = oriItem.Item(i);
                            if (!MatchItems(ref eachOriItem, ref eachNewItem)) return false;
                        }
                        oriItem.Name = newItem.Name;
                        oriItem.Description = newItem.Description;
                        return true;
                    }
                    else
                    {
                        // A variable list accepts up to newItem.Length original children, each
                        // compared against newItem's first child. For example, Length 5 with 3
                        // original children runs three comparisons against Item(1).
                        if (oriItem.ItemCount > newItem.Length) return false;
                        for (int i = 1; i <= oriItem.ItemCount; i++)
                        {
                            SECSItem eachNewItem = newItem.Item(1);
                            SECSItem eachOriItem = oriItem.Item(i);
                            if (!MatchItems(ref eachOriItem, ref eachNewItem)) return false;
                        }
                        oriItem.Name = newItem.Name;
                        oriItem.Description = newItem.Description;
                        return true;
                    }
                }
                else if (newItem.Format == eSECS_FORMAT.ASCII)
                {
                    // A null or non-string value counts as empty, so for a fixed length of 0 it
                    // matches, and for any variable length it fits.
                    string str = (oriItem.Value as string) ?? "";
                    if (newItem.Fixed)
                    {
                        if (str.Length != newItem.Length) return false;
                        return true;
                    }
                    else
                    {
                        if (str.Length > newItem.Length) return false;
                        return true;
                    }
                }
                else
                {
                    // Formats other than LIST and ASCII match on format alone.
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }
}
