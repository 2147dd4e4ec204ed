/*
 * Converts SECS items, messages and transactions to and from XML trees built with System.Xml.Linq,
 * with every element and attribute name taken from the numbered GetString lookups. Writing runs
 * top down: SECSTransactionToElement wraps two SECSMessageToXElement results, each message wraps
 * its root item, and ListToXElement recurses through nested lists while ItemToXElement turns each
 * leaf into text via SecsMessageFormatter. Reading mirrors this: XElementToSECSTransaction and
 * XElementToSECSMessage scan child elements by name, and XElementToSECSItem picks XElementToList
 * or XElementToItem, which parse text through ArrayStringParser. The shared UseAlternateAttributes
 * flag is read on every write and selects the name and description layout, while ReadAttributes
 * accepts both layouts. The static constructor, license check included, must complete before any
 * member can run.
 */
using Conversion;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using ArrayParsing;
using System.ComponentModel;
using ResourceStrings;
using System.Runtime.CompilerServices;

namespace Ralvelix.RenraTec.SECSMSG
{
    /// <summary>
    /// Static converter with no instance state; LicenseManager.Validate in the static constructor
    /// uses this attribute to find the license provider for the type.
    /// </summary>
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    public static class SECSSerializeXml
    {
        /// <summary>
        /// Chooses the write layout. When true, items get the 17756 and 17768 attributes for name
        /// and description, and messages carry the name only as a 17756 child. When false, items
        /// get a single 23586 name attribute, and messages carry the name both as an attribute and
        /// as a 23606 child. It starts false from the static constructor, and because it is read at
        /// each write, changing it between calls affects only later output.
        /// </summary>
        internal static bool UseAlternateAttributes;

        /// <summary>
        /// Validates the license first. If LicenseManager.Validate throws, the startup helper is
        /// never called and the type fails to initialise, so every later use of any member of this
        /// class throws a TypeInitializationException. The layout flag is set only after both steps
        /// succeed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static SECSSerializeXml()
        {
            LicenseManager.Validate(typeof(SECSSerializeXml));
            App.Startup.StartupHelper.Initialize();
            UseAlternateAttributes = false;
        }

        /// <summary>
        /// Builds the element for one leaf item, writing attributes before the value text. Every
        /// scalar numeric or boolean value is wrapped in a one-element array, so the same array
        /// formatter serves both shapes; for example, a U2 scalar 5 is formatted exactly like the
        /// array [5]. ASCII, JIS8 and CHAR2 strings are stored unchanged. A format not listed in
        /// the switch leaves the element text empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static XElement ItemToXElement(SECSItem item)
        {
            // FormatName receives the format as an Int32, so the element name depends only on the
            // enum's numeric value.
            XElement element = new XElement(ElementNames.FormatCodes.FormatName((Int32)item.Format));
            WriteAttributes(element, item);
            // An empty item still carries its attributes but gets empty text, and its Value is
            // never cast.
            if (item.IsEmpty)
            {
                element.Value = "";
            }
            else
            {
                switch (item.Format)
                {
                    case eSECS_FORMAT.ASCII: element.Value = (String)item.Value; break;
                    // Binary data, a single byte too, is written as hex text and read back through
                    // ParseHexBytes in XElementToItem.
                    case eSECS_FORMAT.BINARY: element.Value = SecsMessageFormatter.BinaryToHex((item.Value as Byte[]) ?? new[] { (Byte)item.Value }); break;
                    // IsArray decides which cast is used. The scalar branch unboxes directly, so
                    // Value must hold exactly the matching type; for example, a boxed Int32 in a
                    // U2 item throws InvalidCastException. The same pattern holds for each numeric
                    // case below.
                    case eSECS_FORMAT.BOOLEAN:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.BoolArrayToText((item.Value as Boolean[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.BoolArrayToText(new[] { (Boolean)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.F4:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.FloatArrayToText((item.Value as Single[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.FloatArrayToText(new[] { (Single)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.F8:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.DoubleArrayToText((item.Value as Double[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.DoubleArrayToText(new[] { (Double)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.U1:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.ByteArrayToText((item.Value as Byte[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.ByteArrayToText(new[] { (Byte)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.U2:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.UShortArrayToText((item.Value as UInt16[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.UShortArrayToText(new[] { (UInt16)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.U4:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.UIntArrayToText((item.Value as UInt32[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.UIntArrayToText(new[] { (UInt32)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.U8:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.ULongArrayToText((item.Value as UInt64[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.ULongArrayToText(new[] { (UInt64)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.I1:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.SByteArrayToText((item.Value as SByte[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.SByteArrayToText(new[] { (SByte)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.I2:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.ShortArrayToText((item.Value as Int16[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.ShortArrayToText(new[] { (Int16)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.I4:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.IntArrayToText((item.Value as Int32[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.IntArrayToText(new[] { (Int32)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.I8:
                        if (item.IsArray)
                        {
                            element.Value = SecsMessageFormatter.LongArrayToText((item.Value as Int64[]));
                        }
                        else
                        {
                            element.Value = SecsMessageFormatter.LongArrayToText(new[] { (Int64)item.Value });
                        }
                        break;
                    case eSECS_FORMAT.JIS8: element.Value = (String)item.Value; break;
                    case eSECS_FORMAT.CHAR2: element.Value = (String)item.Value; break;
                }
            }
            return element;
        }

        /// <summary>
        /// Writes a list element named by 21198 with its attributes, then one child per entry in
        /// order. SECSItem.Item is indexed from 1 here, so the loop runs from 1 through ItemCount
        /// inclusive, and an empty list yields an element with attributes only. Nested lists
        /// recurse: a list holding a U4 and a two-item list gives an element with two children, the
        /// second of which has two children of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static XElement ListToXElement(SECSItem item)
        {
            XElement element = new XElement(21198.GetString());
            WriteAttributes(element, item);
            for (int index = 1; index <= item.ItemCount; index++)
            {
                eSECS_FORMAT format = item.Item(index).Format;
                element.Add(format == eSECS_FORMAT.LIST ? ListToXElement(item.Item(index)) : ItemToXElement(item.Item(index)));
            }
            return element;
        }

        /// <summary>
        /// Both layouts write the count from ItemCount with the invariant culture, so the text does
        /// not depend on the current locale, and they write the fixed flag as one of two looked-up
        /// strings. The alternate layout adds name and description under 17756 and 17768. The
        /// default writes only the name, under 23586, so item descriptions are not kept in that
        /// layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteAttributes(XElement element, SECSItem item)
        {
            if (UseAlternateAttributes)
            {
                element.SetAttributeValue(23558.GetString(), item.ItemCount.ToString(CultureInfo.InvariantCulture));
                element.SetAttributeValue(23572.GetString(), item.Fixed ? 20914.GetString() : 20926.GetString());
                element.SetAttributeValue(17756.GetString(), item.Name);
                element.SetAttributeValue(17768.GetString(), item.Description);
            }
            else
            {
                element.SetAttributeValue(23558.GetString(), item.ItemCount.ToString(CultureInfo.InvariantCulture));
                element.SetAttributeValue(23572.GetString(), item.Fixed ? 20914.GetString() : 20926.GetString());
                element.SetAttributeValue(23586.GetString(), item.Name);
            }
        }

        /// <summary>
        /// Maps a leaf element back to an item by comparing its trimmed, upper-cased name with each
        /// looked-up format name in turn. It returns null for a name that matches none, and in that
        /// case no attributes are read. The text is trimmed first, so leading and trailing spaces
        /// of ASCII, CHAR2 and JIS8 values are not preserved. For numeric and boolean formats, a
        /// parse result of exactly one element becomes a scalar Value; otherwise the whole array is
        /// kept. For example, text parsing to one I4 value 7 gives the Int32 7, while two values
        /// give an Int32 array, so a one-element array written out reads back as a scalar.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SECSItem XElementToItem(XElement element)
        {
            SECSItem item = null;
            String name = element.Name.ToString().Trim().ToUpper();
            String text = element.Value.Trim();
            if (name == 21192.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.ASCII) { Value = text };
            }
            else if (name == 21204.GetString())
            {
                // BINARY always gets the whole array from ParseHexBytes, so a single byte comes
                // back as a Byte array of length one rather than a scalar.
                item = new SECSItem(eSECS_FORMAT.BINARY) { Value = ArrayStringParser.ParseHexBytes(text) };
            }
            else if (name == 19646.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.BOOLEAN);
                Boolean[] boolValues = ArrayStringParser.ParseBoolArray(text);
                if (boolValues.Length == 1)
                {
                    item.Value = boolValues[0];
                }
                else
                {
                    item.Value = boolValues;
                }
            }
            else if (name == 19514.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.U1);
                Byte[] byteValues = ArrayStringParser.ParseByteArray(text);
                if (byteValues.Length == 1)
                {
                    item.Value = byteValues[0];
                }
                else
                {
                    item.Value = byteValues;
                }
            }
            else if (name == 19522.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.U2);
                UInt16[] ushortValues = ArrayStringParser.ParseUShortArray(text);
                if (ushortValues.Length == 1)
                {
                    item.Value = ushortValues[0];
                }
                else
                {
                    item.Value = ushortValues;
                }
            }
            else if (name == 19530.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.U4);
                UInt32[] uintValues = ArrayStringParser.ParseUIntArray(text);
                if (uintValues.Length == 1)
                {
                    item.Value = uintValues[0];
                }
                else
                {
                    item.Value = uintValues;
                }
            }
            else if (name == 19538.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.U8);
                UInt64[] ulongValues = ArrayStringParser.ParseULongArray(text);
                if (ulongValues.Length == 1)
                {
                    item.Value = ulongValues[0];
                }
                else
                {
                    item.Value = ulongValues;
                }
            }
            else if (name == 19546.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.I1);
                SByte[] sbyteValues = ArrayStringParser.ParseSByteArray(text);
                if (sbyteValues.Length == 1)
                {
                    item.Value = sbyteValues[0];
                }
                else
                {
                    item.Value = sbyteValues;
                }
            }
            else if (name == 19554.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.I2);
                Int16[] shortValues = ArrayStringParser.ParseShortArray(text);
                if (shortValues.Length == 1)
                {
                    item.Value = shortValues[0];
                }
                else
                {
                    item.Value = shortValues;
                }
            }
            else if (name == 19562.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.I4);
                Int32[] intValues = ArrayStringParser.ParseIntArray(text);
                if (intValues.Length == 1)
                {
                    item.Value = intValues[0];
                }
                else
                {
                    item.Value = intValues;
                }
            }
            else if (name == 19570.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.I8);
                Int64[] longValues = ArrayStringParser.ParseLongArray(text);
                if (longValues.Length == 1)
                {
                    item.Value = longValues[0];
                }
                else
                {
                    item.Value = longValues;
                }
            }
            else if (name == 19590.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.CHAR2) { Value = text };
            }
            else if (name == 19578.GetString())
            {
                item = new SECSItem(eSECS_FORMAT.JIS8) { Value = text };
            }
            // Attributes are applied only to a recognised item, after its Value is set.
            if (item != null)
            {
                ReadAttributes(item, element);
            }
            return item;
        }

        /// <summary>
        /// Rebuilds a list from every child element, recursing when a child's upper-cased name
        /// matches the list name and otherwise treating the child as a leaf. Children that
        /// XElementToItem does not recognise come back null and are dropped, so the list keeps only
        /// convertible children, in document order. The list's own attributes are read after all
        /// children are added, so values from them, including Length, are the last assignments made
        /// to the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SECSItem XElementToList(XElement element)
        {
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST);
            foreach (XElement child in element.Elements())
            {
                String name = child.Name.ToString().Trim().ToUpper();
                SECSItem childItem = name == 21198.GetString() ? XElementToList(child) : XElementToItem(child);
                if (childItem != null)
                {
                    list.Add(childItem);
                }
            }
            ReadAttributes(list, element);
            return list;
        }

        /// <summary>
        /// Copies whichever attributes are present and leaves the item's properties unchanged for
        /// missing ones. The name is read from 23586 first and then from 17756, so when both are
        /// present the 17756 value wins; this accepts output from either write layout. The count
        /// attribute goes into Length through Int32.Parse, which throws FormatException on
        /// non-numeric text. Fixed becomes true only when the trimmed, upper-cased value equals the
        /// 17898 string, and any other value present sets it false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadAttributes(SECSItem item, XElement element)
        {
            if (element.Attribute(23586.GetString()) != null)
            {
                item.Name = element.Attribute(23586.GetString()).Value;
            }
            if (element.Attribute(17756.GetString()) != null)
            {
                item.Name = element.Attribute(17756.GetString()).Value;
            }
            if (element.Attribute(17768.GetString()) != null)
            {
                item.Description = element.Attribute(17768.GetString()).Value;
            }
            if (element.Attribute(23558.GetString()) != null)
            {
                item.Length = Int32.Parse(element.Attribute(23558.GetString()).Value);
            }
            if (element.Attribute(23572.GetString()) != null)
            {
                item.Fixed = element.Attribute(23572.GetString()).Value.Trim().ToUpper() == 17898.GetString();
            }
        }
        /// <summary>
        /// Entry point for items: returns null for null input, otherwise dispatches on the root
        /// format, so LIST roots recurse and any other root becomes a single leaf element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XElement SECSItemToXElement(SECSItem root)
        {
            if (root == null) return null; else return root.Format == eSECS_FORMAT.LIST ? ListToXElement(root) : ItemToXElement(root);
        }
        /// <summary>
        /// Reverse entry point: null input gives null, and a leaf element whose name is not
        /// recognised also gives null, so callers must check the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SECSItem XElementToSECSItem(XElement element)
        {
            if (element == null) return null; else {
                String name = element.Name.ToString().Trim().ToUpper();
                SECSItem item = name == 21198.GetString() ? XElementToList(element) : XElementToItem(element);
                return item;
            }
        }
        /// <summary>
        /// Builds a message that starts with empty name and description and fills it from
        /// recognised child elements in document order. Unknown children are skipped, and a
        /// repeated child overwrites the earlier value. Unlike item names, child names here are
        /// only trimmed, not upper-cased, so the comparison is case-sensitive. Only child elements
        /// are examined, never attributes of the message element itself. Either 23606 or 17756
        /// supplies the name, matching both write layouts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SECSMessage XElementToSECSMessage(XElement element)
        {
            SECSMessage message = new SECSMessage("", "");
            foreach (XElement child in element.Elements())
            {
                String name = child.Name.ToString().Trim();
                if (name == 23606.GetString() || name == 17756.GetString())
                {
                    message.Name = child.Value.Trim();
                }
                else if (name == 17768.GetString())
                {
                    message.Description = child.Value.Trim();
                }
                else if (name == 19390.GetString())
                {
                    // Stream and Function use Int32.Parse, so text that is not an integer throws
                    // FormatException and aborts the whole conversion.
                    message.Stream = Int32.Parse(child.Value.Trim());
                }
                else if (name == 19406.GetString())
                {
                    message.Function = Int32.Parse(child.Value.Trim());
                }
                else if (name == 23632.GetString())
                {
                    // Each flag is true only for one exact upper-cased string: WBit and
                    // IsAutoReply compare with 17898, IsHost with 20458, and anything else reads
                    // as false.
                    message.WBit = child.Value.Trim().ToUpper() == 17898.GetString();
                }
                else if (name == 23644.GetString())
                {
                    message.IsHost = child.Value.Trim().ToUpper() == 20458.GetString();
                }
                else if (name == 23666.GetString())
                {
                    message.IsAutoReply = child.Value.Trim().ToUpper() == 17898.GetString();
                }
                else if (name == 23688.GetString())
                {
                    message.AutoReplyMessageName = child.Value.Trim();
                }
                else if (name == 23732.GetString())
                {
                    // Only the first child element inside the root wrapper is converted. An empty
                    // wrapper, or an item that XElementToSECSItem does not recognise, leaves
                    // message.Root as the constructor set it.
                    if (child.HasElements)
                    {
                        SECSItem root = XElementToSECSItem(child.Elements().First());
                        if (root != null)
                        {
                            message.Root = root;
                        }
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// Writes the message as an element named 17910 with one child per property in a fixed
        /// order; the layout flag changes only how the name is carried. Stream and Function are
        /// written with the invariant culture, and each of the three flags is written as one of two
        /// looked-up strings that XElementToSECSMessage reads back. A null Root gives an empty
        /// wrapper element, because SECSItemToXElement returns null and null content adds no child.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XElement SECSMessageToXElement(SECSMessage msg)
        {
            XElement element = new XElement(17910.GetString());
            if (!UseAlternateAttributes)
            {
                element.SetAttributeValue(17756.GetString(), msg.Name);
                element.Add(new XElement(23606.GetString(), msg.Name));
            }
            else
            {
                element.Add(new XElement(17756.GetString(), msg.Name));
            }
            element.Add(new XElement(17768.GetString(), msg.Description));
            element.Add(new XElement(19390.GetString(), msg.Stream.ToString(CultureInfo.InvariantCulture)));
            element.Add(new XElement(19406.GetString(), msg.Function.ToString(CultureInfo.InvariantCulture)));
            element.Add(new XElement(23644.GetString(), msg.IsHost ? 20458.GetString() : 20470.GetString()));
            element.Add(new XElement(23632.GetString(), msg.WBit ? 20914.GetString() : 20926.GetString()));
            element.Add(new XElement(23666.GetString(), msg.IsAutoReply ? 20914.GetString() : 20926.GetString()));
            element.Add(new XElement(23688.GetString(), msg.AutoReplyMessageName));
            element.Add(new XElement(23732.GetString(), SECSItemToXElement(msg.Root)));
            return element;
        }
        /// <summary>
        /// Builds a transaction from recognised child elements, comparing names case-sensitively as
        /// for messages, and leaves properties unchanged when a child is missing. DeviceID goes
        /// through Int16.Parse, so a value outside -32768 to 32767 throws OverflowException, and
        /// SystemBytes goes through Int64.Parse. Primary and Secondary are read from the 17910
        /// element nested inside their wrappers, which is the element SECSMessageToXElement
        /// creates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SECSTransaction XElementToSECSTransaction(XElement element)
        {
            SECSTransaction transaction = new SECSTransaction("", "");
            foreach (XElement child in element.Elements())
            {
                String name = child.Name.ToString().Trim();
                if (name == 17756.GetString())
                {
                    transaction.Name = child.Value.Trim();
                }
                else if (name == 17768.GetString())
                {
                    transaction.Description = child.Value.Trim();
                }
                else if (name == 23752.GetString())
                {
                    transaction.DeviceID = Int16.Parse(child.Value.Trim());
                }
                else if (name == 23772.GetString())
                {
                    transaction.ExpectReply = child.Value.Trim().ToUpper() == 17898.GetString();
                }
                else if (name == 23798.GetString())
                {
                    transaction.SystemBytes = Int64.Parse(child.Value.Trim());
                }
                else if (name == 23824.GetString())
                {
                    transaction.Tag = child.Value.Trim();
                }
                else if (name == 17858.GetString())
                {
                    transaction.Primary = XElementToSECSMessage(child.Element(17910.GetString()));
                }
                else if (name == 17876.GetString())
                {
                    transaction.Secondary = XElementToSECSMessage(child.Element(17910.GetString()));
                }
            }
            return transaction;
        }
        /// <summary>
        /// Writes the transaction as an element named 17794 that carries the name both as an
        /// attribute and as a child, with the primary and secondary messages nested in their own
        /// wrapper elements. DeviceID and SystemBytes are passed as typed content, which LINQ to
        /// XML formats independently of culture. When reading, XElementToSECSTransaction takes the
        /// name from the child element, not the attribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XElement SECSTransactionToElement(SECSTransaction trans)
        {
            XElement element = new XElement(17794.GetString());
            element.SetAttributeValue(17756.GetString(), trans.Name);
            element.Add(new XElement(17756.GetString(), trans.Name));
            element.Add(new XElement(17768.GetString(), trans.Description));
            element.Add(new XElement(23752.GetString(), trans.DeviceID));
            element.Add(new XElement(23772.GetString(), trans.ExpectReply ? 20914.GetString() : 20926.GetString()));
            element.Add(new XElement(23798.GetString(), trans.SystemBytes));
            // A null Tag is written as an empty element.
            element.Add(new XElement(23824.GetString(), trans.Tag?.ToString()));
            element.Add(new XElement(17858.GetString(), SECSMessageToXElement(trans.Primary)));
            element.Add(new XElement(17876.GetString(), SECSMessageToXElement(trans.Secondary)));
            return element;
        }
    }

}
