/*
 * Keeps SECS transactions in a name-keyed dictionary and converts them to and from an XML layout.
 * The layout has a SECSLib root holding Name, Description and SECSTransaction children, and each
 * transaction holds Name, Description, ExpectReply, Stream, Function and Primary/Secondary
 * elements that wrap a recursive Item tree. IsValidFile loads a file and fills the dictionary
 * through ParseTransaction and WriteTransaction, while ClearTransaction goes the other way,
 * serializing the stored transactions through TransactionToXml and saving them.
 * ParseTransaction/XmlToItem and TransactionToXml/ItemToXml are mirror pairs that share the same
 * format codes and the same scalar-versus-array rule, so changes to one side must be matched on
 * the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ralvelix.RenraTec;
using Conversion;
using ArrayParsing;

namespace SecsFormats
{
    /// <summary>
    /// RenraTec XML转换类
    /// </summary>
    internal class XmlTransactionStore : SecsFormatBase
    {
        #region Var

        /// <summary>
        /// Store of all loaded or written transactions, keyed by transaction name; WriteTransaction
        /// renames on collision, so a key is never overwritten through that path.
        /// </summary>
        private readonly Dictionary<string, SECSTransaction> _SECSTransactions =
            new Dictionary<string, SECSTransaction>();

        /// <summary>
        /// Holds the most recently loaded or built XML document; IsValidFile and LoadTransaction
        /// replace it on load, and ClearTransaction rebuilds it before saving.
        /// </summary>
        private XDocument _XmlDocument = new XDocument();

        #endregion

        #region Construction
        /// <summary>
        /// Passes name and description to the base class; the dictionary and document start empty.
        /// </summary>
        public XmlTransactionStore(string name,string description):base(name,description)
        { 
        }
        #endregion Construction

        #region Methods

        #region WriteTransaction / CloneSECSTransaction / ReadTransaction / RemoveTransaction

        /// <summary>
        /// Adds a transaction, renaming it in place when its name is taken, so the caller's object
        /// ends up carrying the stored name; a null argument is ignored, which lets IsValidFile
        /// pass failed parses straight through.
        /// </summary>
        public override void WriteTransaction(SECSTransaction secsTransaction)
        {
            if (secsTransaction == null) return;
            // Collision handling: for an existing "S1F1" the name first becomes "S1F11"; if that
            // is also taken, a counter starting at 1 is appended to it, giving "S1F111", "S1F112"
            // and so on until a free key is found.
            if (_SECSTransactions.ContainsKey(secsTransaction.Name))
            { 
                secsTransaction.Name=secsTransaction.Name+"1";
                if (_SECSTransactions.ContainsKey(secsTransaction.Name))
                { 
                    int index=1;
                    // The probe uses the already-suffixed name, so the counter is tacked onto
                    // "…1", not onto the original name.
                    while(_SECSTransactions.ContainsKey(secsTransaction.Name+index))
                    { 
                        index++;
                    }
                    secsTransaction.Name = secsTransaction.Name + index;
                    _SECSTransactions.Add(secsTransaction.Name, secsTransaction);
                }
                else
                { 
                    _SECSTransactions.Add(secsTransaction.Name, secsTransaction);
                }
            }
            else
            { 
                _SECSTransactions.Add(secsTransaction.Name, secsTransaction);
            }
        }

        /// <summary>
        /// Looks up by exact key and returns a copy, so edits by the caller do not reach the stored
        /// entry; an unknown name yields null rather than an exception.
        /// </summary>
        public override SECSTransaction ReadTransaction(string name)
        {
            if (_SECSTransactions.ContainsKey(name))
            {
                //非浅拷贝，防止外面修改影响XmlCOnvert内部处理
                SECSTransaction secsTransaction = CloneSECSTransaction(_SECSTransactions[name]);
                return secsTransaction;
            }
            else
                return null;
        }

        /// <summary>
        /// Removing an unknown name is a no-op.
        /// </summary>
        public override void RemoveTransaction(string name)
        {
            if (_SECSTransactions.ContainsKey(name))
                _SECSTransactions.Remove(name);
        }

        /// <summary>
        /// Builds a new transaction with the same name, description and reply flag, and takes each
        /// message through its own Clone; a missing Primary or Secondary stays null in the copy.
        /// </summary>
        private static SECSTransaction CloneSECSTransaction(SECSTransaction secsTransaction)
        {
            SECSTransaction clone = new SECSTransaction();
            clone.Name = secsTransaction.Name;
            clone.Description = secsTransaction.Description;
            clone.ExpectReply = secsTransaction.ExpectReply;
            // The as-cast yields null if Clone returns something other than a SECSMessage, leaving
            // that message null in the copy.
            if (secsTransaction.Primary != null)
                clone.Primary = secsTransaction.Primary.Clone() as SECSMessage;
            if (secsTransaction.Secondary != null)
                clone.Secondary = secsTransaction.Secondary.Clone() as SECSMessage;
            return clone;
        }
        #endregion WriteTransaction / CloneSECSTransaction / ReadTransaction / RemoveTransaction

        #region HasStream / ReadMessageByName / ReadMessagesByStreamFunction
        /// <summary>
        /// Only primary messages are considered here, so a transaction holding just a secondary in
        /// the requested stream does not count.
        /// </summary>
        internal override bool HasStream(int stream)
        {
            return _SECSTransactions.Any(item =>
                (item.Value.Primary != null && item.Value.Primary.Stream == stream));
        }

        /// <summary>
        /// Unlike HasStream, this matches on either the primary or the secondary message and
        /// returns at the first hit.
        /// </summary>
        internal override bool HasStreamFunction(int stream, int function)
        {
            foreach (KeyValuePair<string, SECSTransaction> item in _SECSTransactions)
            {
                if (item.Value.Primary != null &&
                    item.Value.Primary.Stream == stream &&
                    item.Value.Primary.Function == function)
                { 
                    return true;
                }
                // Checked even when a primary exists, so a query for S1F2 finds a transaction
                // whose primary is S1F1 and whose secondary is S1F2.
                if (item.Value.Secondary != null &&
                    item.Value.Secondary.Stream == stream &&
                    item.Value.Secondary.Function == function)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This converter keeps whole transactions only, so lookup of a single message by name
        /// always throws.
        /// </summary>
        public override SECSMessage ReadMessageByName(string name)
        {
            throw new NotSupportedException("XML Converter does not support this method!");
        }

        /// <summary>
        /// Collects clones of matching messages across all stored transactions; an empty list means
        /// no match.
        /// </summary>
        internal override List<SECSMessage> ReadMessagesByStreamFunction(int stream, int function)
        {
            List<SECSMessage> secsMessages = new List<SECSMessage>();
            foreach (KeyValuePair<string, SECSTransaction> item in _SECSTransactions)
            {
                // The primary is tested first and the secondary only in the else branch, so each
                // transaction contributes at most one message to the result.
                if (item.Value.Primary != null &&
                    item.Value.Primary.Stream == stream &&
                    item.Value.Primary.Function == function)
                {
                    SECSMessage secsMessage = item.Value.Primary.Clone() as SECSMessage;
                    secsMessages.Add(secsMessage);
                }
                else if (item.Value.Secondary != null &&
                    item.Value.Secondary.Stream == stream &&
                    item.Value.Secondary.Function == function)
                {
                    SECSMessage secsMessage = item.Value.Secondary.Clone() as SECSMessage;
                    secsMessages.Add(secsMessage);
                }
            }
            return secsMessages;
        }
        #endregion HasStream / ReadMessageByName / ReadMessagesByStreamFunction

        #region IsValidFile
        /// <summary>
        /// Loads a file and, if it has a SECSLib root, replaces the store contents with the
        /// transactions it holds; any exception during load or parsing is swallowed and reported as
        /// false.
        /// </summary>
        public override bool IsValidFile(string fileName)
        {
            // The document is reset before loading, so after a failed load it is null until
            // another load or ClearTransaction rebuilds it.
            _XmlDocument = null;
            try
            {
                // DTDs are parsed but external resources are not resolved because the resolver is
                // null, entity expansion is capped at ten million characters, and whitespace-only
                // nodes are dropped so element values read cleanly.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersFromEntities = 10000000, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(fileName, settings))
                {
                    _XmlDocument = XDocument.Load(reader);
                }
                // A missing root returns false before the dictionary is cleared, so previously
                // stored transactions survive that case.
                XElement xElement = _XmlDocument.Element("SECSLib");
                if (xElement == null)
                    return false;
                // Clearing happens before parsing; an exception later in the loop leaves the store
                // holding only the transactions added so far.
                _SECSTransactions.Clear();
                // The explicit string cast of an XElement gives null for a missing element instead
                // of throwing.
                Name = (string)xElement.Element("Name");
                Description = (string)xElement.Element("Description");
                IEnumerable<XElement> xElements =
                    xElement.Elements("SECSTransaction");
                foreach (XElement element in xElements)
                {
                    // ParseTransaction returns null on any failure, and WriteTransaction ignores
                    // null, so a bad transaction is skipped while the others still load; duplicate
                    // names get renamed.
                    SECSTransaction transaction = ParseTransaction(element);
                    WriteTransaction(transaction);
                }
            }
            catch (Exception ex)
            {
                // Every exception ends up here, including XML syntax errors and a missing file.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one SECSTransaction element into an object; Stream and Function are read from the
        /// transaction element itself, not from inside Primary or Secondary, and any exception
        /// makes the result null.
        /// </summary>
        public override SECSTransaction ParseTransaction(XElement xElement)
        {
            try
            {
                if (xElement == null)
                    return null;
                SECSTransaction secsTransaction = new SECSTransaction();
                secsTransaction.Name = (string)xElement.Element("Name");
                secsTransaction.Description = (string)xElement.Element("Description");
                // ExpectReply is true only for the text "true" in any case with surrounding spaces
                // ignored; a missing element or any other text gives false.
                string expectReply = (string)xElement.Element("ExpectReply");
                // TransactionToXml writes bool.ToString(), which gives "True" or "False", so a
                // round trip keeps the flag.
                if (expectReply != null && expectReply.Trim().ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "TRUE")
                {
                    secsTransaction.ExpectReply = true;
                }
                else
                {
                    secsTransaction.ExpectReply = false;
                }
                XElement xElementPrimary = xElement.Element("Primary");
                if (xElementPrimary != null)
                {
                    secsTransaction.Primary = new SECSMessage();
                    secsTransaction.Primary.Name = secsTransaction.Name;
                    secsTransaction.Primary.Description = secsTransaction.Description;
                    // The reply flag becomes the primary's W-bit; the primary also inherits the
                    // transaction's name and description.
                    secsTransaction.Primary.WBit = secsTransaction.ExpectReply;
                    // The int cast throws when Stream or Function is missing, which the catch
                    // below turns into a null transaction.
                    secsTransaction.Primary.Stream = (int)(xElement.Element("Stream"));
                    secsTransaction.Primary.Function = (int)(xElement.Element("Function"));
                    XElement xElementItem = xElementPrimary.Element("Item");
                    secsTransaction.Primary.Root = XmlToItem(xElementItem);
                }
                XElement xElementSecondary = xElement.Element("Secondary");
                // The secondary takes neither a name, a description nor a W-bit from the
                // transaction, unlike the primary.
                if (xElementSecondary != null)
                {
                    // With a primary present, the secondary's stream and function are derived
                    // rather than read from the XML.
                    if (secsTransaction.Primary != null)
                    { 
                        // With a primary function of 0, the Secondary element is ignored and no
                        // secondary is created; TransactionToXml writes no item under Secondary in
                        // that case.
                        if (secsTransaction.Primary.Function!=0)
                        { 
                            // The reply function is the primary function plus one in the same
                            // stream, so a primary S6F11 yields a secondary S6F12.
                            secsTransaction.Secondary = new SECSMessage() 
                            { Stream = secsTransaction.Primary.Stream, Function = secsTransaction.Primary.Function + 1 };
                            XElement xElementItem = xElementSecondary.Element("Item");
                            secsTransaction.Secondary.Root = XmlToItem(xElementItem);
                        }
                    }
                    else
                    { 
                        // Without a primary, the transaction-level Stream and Function are used
                        // for the secondary as written, which matches how TransactionToXml emits
                        // them when only a secondary exists.
                        secsTransaction.Secondary = new SECSMessage() 
                        { Stream = (int)(xElement.Element("Stream")), Function = (int)(xElement.Element("Function")) };
                        XElement xElementItem = xElementSecondary.Element("Item");
                        secsTransaction.Secondary.Root = XmlToItem(xElementItem);
                    }
                }
                return secsTransaction;
            }
            catch (Exception ex)
            {
                // Reached by missing Stream/Function values, by missing
                // Name/Description/Format/Value inside an item, and by unparsable values.
                return null;
            }
        }

        #endregion IsValidFile

        #region LoadTransaction

        /// <summary>
        /// Parses an XML string whose root is a single SECSTransaction element and returns it
        /// without adding it to the store; parse errors give null.
        /// </summary>
        public override SECSTransaction LoadTransaction(string xmlString)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersFromEntities = 10000000, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xmlString), settings))
                {
                    _XmlDocument = XDocument.Load(reader);
                }
                // Element looks only at the root, so a string rooted at SECSLib returns null
                // through ParseTransaction's null check.
                SECSTransaction secsTransaction = ParseTransaction(_XmlDocument.Element("SECSTransaction"));
                return secsTransaction;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        #endregion LoadTransaction

        #region ClearTransaction
        /// <summary>
        /// Writes the whole store to the given file by rebuilding the document from scratch: the
        /// root name and description first, then one element per stored transaction.
        /// </summary>
        public override void ClearTransaction(string fileName)
        {
            _XmlDocument = null;
            _XmlDocument = new XDocument();
            XElement root=new XElement("SECSLib");
            _XmlDocument.AddFirst(root);
            // Name and Description come from the base class, which IsValidFile sets from the
            // loaded file.
            root.Add(new XElement("Name", new XText(Name)));
            root.Add(new XElement("Description", new XText(Description)));
            // Transactions are written in dictionary enumeration order; TransactionToXml returns
            // null only for a null value, which is skipped.
            foreach (var item in _SECSTransactions)
            {
                SECSTransaction secsTransaction = item.Value;
                XElement xElementSecsTransaction = TransactionToXml(secsTransaction);
                if (xElementSecsTransaction != null)
                    root.Add(xElementSecsTransaction);
            }
            // The file is written here; exceptions from saving are not caught in this method.
            _XmlDocument.Save(fileName);
        }


        /// <summary>
        /// Builds the SECSTransaction element in the layout ParseTransaction reads; a null
        /// transaction gives null.
        /// </summary>
        public override XElement TransactionToXml(SECSTransaction secsTransaction)
        {
            if (secsTransaction == null) return null;
            XElement xElement = new XElement("SECSTransaction");
            xElement.Add(new XElement("Name", new XText(secsTransaction.Name)));
            xElement.Add(new XElement("Description", new XText(secsTransaction.Description)));
            // bool.ToString() gives "True" or "False", which ParseTransaction reads
            // case-insensitively.
            xElement.Add(new XElement("ExpectReply", new XText(secsTransaction.ExpectReply.ToString())));
            // Stream and Function are written once per transaction, from the primary if it exists,
            // otherwise from the secondary; a transaction with neither gets no Stream or Function
            // and ParseTransaction then builds no messages for it.
            if (secsTransaction.Primary != null)
            { 
                xElement.Add(new XElement("Stream", new XText(secsTransaction.Primary.Stream.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                xElement.Add(new XElement("Function", new XText(secsTransaction.Primary.Function.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
            else if (secsTransaction.Secondary != null)
            {
                xElement.Add(new XElement("Stream", new XText(secsTransaction.Secondary.Stream.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                xElement.Add(new XElement("Function", new XText(secsTransaction.Secondary.Function.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }

            // An empty Primary element is written even when the message has no root item, so the
            // reader still recreates a primary with a null root.
            if (secsTransaction.Primary != null)
            {
                XElement xElementPrimary = new XElement("Primary");
                xElement.Add(xElementPrimary);
                if (secsTransaction.Primary.Root != null)
                {
                    XElement xElementItem = ItemToXml(secsTransaction.Primary.Root);
                    xElementPrimary.Add(xElementItem);
                }
            }
            if (secsTransaction.Secondary != null)
            {
                XElement xElementSecondary = new XElement("Secondary");
                xElement.Add(xElementSecondary);
                // The secondary's item is written only when there is no primary or the primary
                // function is nonzero, matching the condition under which ParseTransaction reads
                // it back; the empty Secondary element is written either way.
                if (secsTransaction.Primary == null ||
                    (secsTransaction.Primary != null && secsTransaction.Primary.Function!=0))
                { 
                    if (secsTransaction.Secondary.Root != null)
                    {
                        XElement xElementItem = ItemToXml(secsTransaction.Secondary.Root);
                        xElementSecondary.Add(xElementItem);
                    }
                }
            }
            return xElement;
        }

        /// <summary>
        /// Returns the transaction element as indented XML text; it is the string counterpart of
        /// LoadTransaction.
        /// </summary>
        public override string FormatTransaction(SECSTransaction secsTransaction)
        {
            XElement xElementSecsTransaction = TransactionToXml(secsTransaction);
            return xElementSecsTransaction.ToString();
        }

        /// <summary>
        /// Whole-message conversion is handed to the library serializer rather than to this class's
        /// item layout.
        /// </summary>
        public override XElement MessageToXml(SECSMessage message)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.SECSMessageToXElement(message);
        }

        public override SECSMessage XmlToMessage(XElement element)
        {
            return Ralvelix.RenraTec.SECSMSG.SECSSerializeXml.XElementToSECSMessage(element);
        }

        /// <summary>
        /// Serializes one item recursively as Name, Description, Format and then either child Item
        /// elements for a list or a single Value element.
        /// </summary>
        public override XElement ItemToXml(SECSItem secsItem)
        {
            if (secsItem == null) return null;
            XElement xElement = new XElement("Item");
            xElement.Add(new XElement("Name", new XText(secsItem.Name)));
            xElement.Add(new XElement("Description", new XText(secsItem.Description)));
            // Lists use format code "L" and get no Value element; their children follow directly
            // as sibling Item elements.
            if (secsItem.Format == eSECS_FORMAT.LIST)
            {
                XElement xElementFormat = new XElement("Format", new XText("L"));
                xElement.Add(xElementFormat);
                // Child items are fetched with a 1-based index, so a list with ItemCount 3 is read
                // through Item(1), Item(2) and Item(3).
                for(int i=0;i<secsItem.ItemCount;i++)
                { 
                    XElement xElementSub=ItemToXml(secsItem.Item(i+1));
                    xElement.Add(xElementSub);
                }
            }
            else
            { 
                // Each format maps to the code XmlToItem accepts; JIS8 is written as "J" and read
                // back from either "J" or "JIS8".
                XElement xElementFormat = new XElement("Format");
                XText xFormatText = null;
                switch (secsItem.Format)
                {
                    case eSECS_FORMAT.ASCII:
                        xFormatText = new XText("A");
                        break;
                    case eSECS_FORMAT.BINARY:
                        xFormatText = new XText("B");
                        break;
                    case eSECS_FORMAT.BOOLEAN:
                        xFormatText = new XText("BOOL");
                        break;
                    case eSECS_FORMAT.F4:
                        xFormatText = new XText("F4");
                        break;
                    case eSECS_FORMAT.F8:
                        xFormatText = new XText("F8");
                        break;
                    case eSECS_FORMAT.U1:
                        xFormatText = new XText("U1");
                        break;
                    case eSECS_FORMAT.U2:
                        xFormatText = new XText("U2");
                        break;
                    case eSECS_FORMAT.U4:
                        xFormatText = new XText("U4");
                        break;
                    case eSECS_FORMAT.U8:
                        xFormatText = new XText("U8");
                        break;
                    case eSECS_FORMAT.I1:
                        xFormatText = new XText("I1");
                        break;
                    case eSECS_FORMAT.I2:
                        xFormatText = new XText("I2");
                        break;
                    case eSECS_FORMAT.I4:
                        xFormatText = new XText("I4");
                        break;
                    case eSECS_FORMAT.I8:
                        xFormatText = new XText("I8");
                        break;
                    case eSECS_FORMAT.JIS8:
                        xFormatText = new XText("J");
                        break;
                    case eSECS_FORMAT.CHAR2:
                        xFormatText = new XText("C2");
                        break;
                }
                // For a format not handled by the switch the text stays null, and adding null to
                // an XElement adds nothing, leaving an empty Format element.
                xElementFormat.Add(xFormatText);
                xElement.Add(xElementFormat);
                XElement xElementValue = new XElement("Value");
                XText xValueText = null;
                // Empty items get an empty Value, which XmlToItem turns back into a null value.
                if (secsItem.IsEmpty)
                {
                    xValueText = new XText("");
                }
                else
                {
                    switch (secsItem.Format)
                    {
                        case eSECS_FORMAT.ASCII:
                            xValueText = new XText((string)secsItem.Value);
                            break;
                        case eSECS_FORMAT.BINARY:
                            // Each numeric, boolean and binary format holds either an array or a
                            // single value; single values are wrapped in a one-element array so
                            // the same text formatter serves both shapes.
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.BinaryToHex((byte[])secsItem.Value).Trim());
                            }
                            else
                            {
                                // The cast assumes a non-array BINARY value is a boxed byte, and
                                // the same holds for each scalar cast below with its own type.
                                xValueText = new XText(SecsMessageFormatter.BinaryToHex(new byte[] { (byte)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.BOOLEAN:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.BoolArrayToText((bool[])secsItem.Value));
                            }
                            else
                            { 
                                // A single boolean becomes a one-element array, which XmlToItem
                                // reads back as a scalar because the parsed length is 1.
                                bool[] bools=new bool[]{(bool)secsItem.Value};
                                xValueText = new XText(SecsMessageFormatter.BoolArrayToText(bools));
                            }
                            break;
                        case eSECS_FORMAT.F4:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.FloatArrayToText((float[])secsItem.Value));
                            }
                            else
                            {
                                float[] floats = new float[] { (float)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.FloatArrayToText(floats));
                            }
                            break;
                        case eSECS_FORMAT.F8:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.DoubleArrayToText((double[])secsItem.Value));
                            }
                            else
                            {
                                double[] doubles = new double[] { (double)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.DoubleArrayToText(doubles));
                            }
                            break;
                        case eSECS_FORMAT.U1:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.ByteArrayToText((byte[])secsItem.Value));
                            }
                            else
                            {
                                byte[] bytes = new byte[] { (byte)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.ByteArrayToText(bytes));
                            }
                            break;
                        case eSECS_FORMAT.U2:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.UShortArrayToText((UInt16[])secsItem.Value));
                            }
                            else
                            {
                                UInt16[] uInt16s = new UInt16[] { (UInt16)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.UShortArrayToText(uInt16s));
                            }
                            break;
                        case eSECS_FORMAT.U4:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.UIntArrayToText((UInt32[])secsItem.Value));
                            }
                            else
                            {
                                UInt32[] uInt32s = new UInt32[] { (UInt32)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.UIntArrayToText(uInt32s));
                            }
                            break;
                        case eSECS_FORMAT.U8:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.ULongArrayToText((UInt64[])secsItem.Value));
                            }
                            else
                            {
                                UInt64[] uInt64s = new UInt64[] { (UInt64)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.ULongArrayToText(uInt64s));
                            }
                            break;
                        case eSECS_FORMAT.I1:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.SByteArrayToText((sbyte[])secsItem.Value));
                            }
                            else
                            {
                                sbyte[] sbytes = new sbyte[] { (sbyte)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.SByteArrayToText(sbytes));
                            }
                            break;
                        case eSECS_FORMAT.I2:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.ShortArrayToText((Int16[])secsItem.Value));
                            }
                            else
                            {
                                Int16[] int16s = new Int16[] { (Int16)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.ShortArrayToText(int16s));
                            }
                            break;
                        case eSECS_FORMAT.I4:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.IntArrayToText((Int32[])secsItem.Value));
                            }
                            else
                            {
                                Int32[] int32s = new Int32[] { (Int32)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.IntArrayToText(int32s));
                            }
                            break;
                        case eSECS_FORMAT.I8:
                            if (secsItem.IsArray)
                            {
                                xValueText = new XText(SecsMessageFormatter.LongArrayToText((Int64[])secsItem.Value));
                            }
                            else
                            {
                                Int64[] int64s = new Int64[] { (Int64)secsItem.Value };
                                xValueText = new XText(SecsMessageFormatter.LongArrayToText(int64s));
                            }
                            break;
                        // JIS8 and CHAR2 are written as raw strings, the same way as ASCII.
                        case eSECS_FORMAT.JIS8:
                            xValueText = new XText((string)secsItem.Value);
                            break;
                        case eSECS_FORMAT.CHAR2:
                            xValueText = new XText((string)secsItem.Value);
                            break;
                    }
                }
                xElementValue.Add(xValueText);
                xElement.Add(xElementValue);
            }
            return xElement;
        }

        /// <summary>
        /// Rebuilds an item tree from an Item element; Name, Description and Format must be present
        /// and, for non-lists, Value too, because Trim on a missing element's null string throws
        /// and the caller's catch then fails the whole transaction.
        /// </summary>
        public override SECSItem XmlToItem(XElement xElement)
        {
            if (xElement == null) return null;

            // Names, descriptions and values are trimmed, so leading and trailing spaces in text
            // values do not survive a round trip.
            string name = ((string)xElement.Element("Name")).Trim();
            string description = ((string)xElement.Element("Description")).Trim();
            // Format codes are uppercased with the invariant culture, so "l" or "u4" are accepted.
            string format = ((string)xElement.Element("Format")).Trim().ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            // List children are read recursively in document order and appended, which restores
            // the 1-based order ItemToXml wrote.
            if (format == "L")
            {
                SECSItem secsItem = new SECSItem(eSECS_FORMAT.LIST, name, description);
                IEnumerable<XElement> xElements = xElement.Elements("Item");
                foreach (XElement xElementSub in xElements)
                {
                    SECSItem secsItemSub = XmlToItem(xElementSub);
                    secsItem.Add(secsItemSub);
                }
                return secsItem;
            }
            else
            {
                SECSItem secsItem = null;
                // Value is read before the format is checked, so it must exist even for an unknown
                // format code.
                string valueString = ((string)xElement.Element("Value")).Trim();
                // An unrecognized format code leaves the item null, and null is what this method
                // returns for that element.
                switch (format)
                {
                    case "A":
                        secsItem = new SECSItem(eSECS_FORMAT.ASCII, name, description);
                        break;
                    case "C2":
                        secsItem = new SECSItem(eSECS_FORMAT.CHAR2, name, description);
                        break;
                    case "B":
                        secsItem = new SECSItem(eSECS_FORMAT.BINARY, name, description);
                        break;
                    case "BOOL":
                        secsItem = new SECSItem(eSECS_FORMAT.BOOLEAN, name, description);
                        break;
                    case "I1":
                        secsItem = new SECSItem(eSECS_FORMAT.I1, name, description);
                        break;
                    case "I2":
                        secsItem = new SECSItem(eSECS_FORMAT.I2, name, description);
                        break;
                    case "I4":
                        secsItem = new SECSItem(eSECS_FORMAT.I4, name, description);
                        break;
                    case "I8":
                        secsItem = new SECSItem(eSECS_FORMAT.I8, name, description);
                        break;
                    case "U1":
                        secsItem = new SECSItem(eSECS_FORMAT.U1, name, description);
                        break;
                    case "U2":
                        secsItem = new SECSItem(eSECS_FORMAT.U2, name, description);
                        break;
                    case "U4":
                        secsItem = new SECSItem(eSECS_FORMAT.U4, name, description);
                        break;
                    case "U8":
                        secsItem = new SECSItem(eSECS_FORMAT.U8, name, description);
                        break;
                    case "F4":
                        secsItem = new SECSItem(eSECS_FORMAT.F4, name, description);
                        break;
                    case "F8":
                        secsItem = new SECSItem(eSECS_FORMAT.F8, name, description);
                        break;
                    // Both "JIS8" and the "J" that ItemToXml writes are accepted.
                    case "JIS8":
                    case "J":
                        secsItem = new SECSItem(eSECS_FORMAT.JIS8, name, description);
                        break;
                }
                // An empty or whitespace-only Value becomes a null value rather than an empty
                // array or string.
                if (string.IsNullOrEmpty(valueString))
                { 
                    if(secsItem!=null)secsItem.Value = null;
                }
                else
                { 
                    // Text formats take the trimmed string directly, without parsing.
                    if(secsItem!=null&&(
                        secsItem.Format==eSECS_FORMAT.ASCII||
                        secsItem.Format==eSECS_FORMAT.JIS8||
                        secsItem.Format==eSECS_FORMAT.CHAR2))
                    { 
                        secsItem.Value=valueString;
                    }
                    else
                    {
                        if (secsItem != null)
                        { 
                            switch (secsItem.Format)
                            { 
                                // Binary text is parsed as hex; more than one byte is stored as an
                                // array, otherwise the first byte as a scalar.
                                case eSECS_FORMAT.BINARY:
                                    byte[] binaryValue = ArrayStringParser.ParseHexBytes(valueString);
                                    // The binary test is Length greater than 1 while the other
                                    // formats test Length equal to 1; both place a single parsed
                                    // value as a scalar.
                                    if (binaryValue.Length > 1) secsItem.Value = binaryValue;
                                    else secsItem.Value = binaryValue[0];
                                    break;
                                case eSECS_FORMAT.BOOLEAN:
                                    bool[] booleanValue = ArrayStringParser.ParseBoolArray(valueString);
                                    // A one-element result is unwrapped to a scalar for every
                                    // numeric and boolean format, so an array of length 1 that was
                                    // written out is read back as a scalar.
                                    if (booleanValue.Length == 1)
                                    {
                                        secsItem.Value = booleanValue[0];
                                    }
                                    else
                                    { 
                                        secsItem.Value=booleanValue;
                                    }
                                    break;
                                case eSECS_FORMAT.U1:
                                    byte[] u1Value = ArrayStringParser.ParseByteArray(valueString);
                                    if (u1Value.Length == 1)
                                    {
                                        secsItem.Value = u1Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = u1Value;
                                    }
                                    break;
                                case eSECS_FORMAT.U2:
                                    UInt16[] u2Value = ArrayStringParser.ParseUShortArray(valueString);
                                    if (u2Value.Length == 1)
                                    {
                                        secsItem.Value = u2Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = u2Value;
                                    }
                                    break;
                                case eSECS_FORMAT.U4:
                                    UInt32[] u4Value = ArrayStringParser.ParseUIntArray(valueString);
                                    if (u4Value.Length == 1)
                                    {
                                        secsItem.Value = u4Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = u4Value;
                                    }
                                    break;
                                case eSECS_FORMAT.U8:
                                    UInt64[] u8Value = ArrayStringParser.ParseULongArray(valueString);
                                    if (u8Value.Length == 1)
                                    {
                                        secsItem.Value = u8Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = u8Value;
                                    }
                                    break;
                                case eSECS_FORMAT.I1:
                                    sbyte[] i1Value = ArrayStringParser.ParseSByteArray(valueString);
                                    if (i1Value.Length == 1)
                                    {
                                        secsItem.Value = i1Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = i1Value;
                                    }
                                    break;
                                case eSECS_FORMAT.I2:
                                    Int16[] i2Value = ArrayStringParser.ParseShortArray(valueString);
                                    if (i2Value.Length == 1)
                                    {
                                        secsItem.Value = i2Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = i2Value;
                                    }
                                    break;
                                case eSECS_FORMAT.I4:
                                    Int32[] i4Value = ArrayStringParser.ParseIntArray(valueString);
                                    if (i4Value.Length == 1)
                                    {
                                        secsItem.Value = i4Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = i4Value;
                                    }
                                    break;
                                case eSECS_FORMAT.I8:
                                    Int64[] i8Value = ArrayStringParser.ParseLongArray(valueString);
                                    if (i8Value.Length == 1)
                                    {
                                        secsItem.Value = i8Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = i8Value;
                                    }
                                    break;
                                case eSECS_FORMAT.F4:
                                    float[] f4Value = ArrayStringParser.ParseFloatArray(valueString);
                                    if (f4Value.Length == 1)
                                    {
                                        secsItem.Value = f4Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = f4Value;
                                    }
                                    break;
                                case eSECS_FORMAT.F8:
                                    double[] f8Value = ArrayStringParser.ParseDoubleArray(valueString);
                                    if (f8Value.Length == 1)
                                    {
                                        secsItem.Value = f8Value[0];
                                    }
                                    else
                                    {
                                        secsItem.Value = f8Value;
                                    }
                                    break;
                            }
                         }
                    }
                }
                return secsItem;
            }
        }
        #endregion ClearTransaction

        /// <summary>
        /// Hands out the live dictionary rather than a copy, so changes through it affect the store
        /// directly and skip the renaming done by WriteTransaction, unlike ReadTransaction which
        /// clones.
        /// </summary>
        public IDictionary<string, SECSTransaction> GetTransactionMap()
        {
            return _SECSTransactions;
        }

        #endregion Methods

        #region Methods-Private

        #region MatchItems
        /// <summary>
        /// Checks two item trees for matching format structure and, where they match, copies names
        /// and descriptions from item2 onto item1; values are never compared, and any exception,
        /// such as a null item, yields false.
        /// </summary>
        internal override bool MatchItems(ref SECSItem item1, ref SECSItem item2)
        {
            try
            {
                // A format mismatch fails at once, so a U4 never matches a U2 even when the values
                // agree.
                if(item1.Format!=item2.Format)
                {
                    return false;
                }
                // The format of item2 alone decides list handling; that is sufficient because both
                // formats are equal past the check above.
                if (item2.Format == eSECS_FORMAT.LIST)
                {
                    // Both branches compare only the first min(count1, count2) children, so a list
                    // of 2 against a list of 3 compares children 1 and 2 and ignores the extra
                    // one.
                    if (item1.ItemCount < item2.ItemCount)
                    {
                        for (int i = 0; i < item1.ItemCount; i++)
                        {
                            SECSItem item = item2.Item(i + 1);
                            SECSItem item12 = item1.Item(i + 1);
                            if (!MatchItems(ref item12, ref item))
                                return false;
                        }
                        // Names are copied only after all compared children match, but the
                        // recursive calls have already renamed the matching children, so a later
                        // mismatch can leave item1 partly renamed.
                        item1.Name = item2.Name;
                        item1.Description = item2.Description;
                        return true;
                    }
                    else
                    {
                        for (int i = 0; i < item2.ItemCount; i++)
                        {
                            SECSItem item = item2.Item(i + 1);
                            SECSItem item12 = item1.Item(i + 1);
                            if (!MatchItems(ref item12, ref item))
                                return false;
                        }
                        item1.Name = item2.Name;
                        item1.Description = item2.Description;
                        return true;
                    }
                }
                else
                {
                    // Non-list items of equal format always match and take item2's name and
                    // description.
                    item1.Name = item2.Name;
                    item1.Description = item2.Description;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception is discarded; the caller sees only a failed match.
                return false;
            }
        }
        #endregion MatchItems
        #endregion Methods-Private
    }
}
