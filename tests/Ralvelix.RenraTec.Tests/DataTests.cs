/*
 * Tests the SECS-II data layer. Items of every format are built, encoded to bytes and decoded
 * back, and a value is refused when its format cannot hold it. Messages and transactions are
 * turned into text and XML and read back. The message-library stores are filled, written to a temp
 * file and reloaded, to check what survives and how received items are matched against stored
 * templates. One test adds the same log entry twice and counts the loggers in the RenraTec log4net
 * repository. The List and Ascii helpers come from HsmsTests through the static using.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ralvelix.RenraTec.SECSMSG;
using SecsDecoding;
using SecsFormats;
using SecsStorage;
using SecsTransactionStore;
using Xunit;
using static Ralvelix.RenraTec.Tests.HsmsTests;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>SECS-II items, message text, XML, the message-library stores and log set-up.</summary>
    public class DataTests : LicensedTest
    {
        /// <summary>
        /// Value is set after construction, so the format's value setter does the conversion and
        /// range checks, just as it would for real data.
        /// </summary>
        private static SECSItem Item(eSECS_FORMAT format, object value) => new SECSItem(format) { Value = value };

        [Fact]
        public void ItemsOfEveryFormatEncodeAndDecodeToEqualValues()
        {
            // Each case pairs a format with a value in the CLR type the decoder is expected to
            // return: a bare value for a single element and an array for several. The integer
            // cases use the extremes of each type, so sign and width mistakes show up.
            object[][] cases =
            {
                new object[] { eSECS_FORMAT.BINARY, new byte[] { 0, 0x7f, 0xff } },
                new object[] { eSECS_FORMAT.BOOLEAN, true },
                new object[] { eSECS_FORMAT.BOOLEAN, new[] { true, false } },
                new object[] { eSECS_FORMAT.ASCII, "LOT-01" },
                new object[] { eSECS_FORMAT.JIS8, "JIS ｶﾅ" },
                new object[] { eSECS_FORMAT.CHAR2, "機台狀態" },
                new object[] { eSECS_FORMAT.I1, (sbyte)-5 },
                new object[] { eSECS_FORMAT.I1, new sbyte[] { -128, 127 } },
                new object[] { eSECS_FORMAT.I2, (short)-300 },
                new object[] { eSECS_FORMAT.I2, new short[] { short.MinValue, short.MaxValue } },
                new object[] { eSECS_FORMAT.I4, -70000 },
                new object[] { eSECS_FORMAT.I4, new[] { int.MinValue, int.MaxValue } },
                new object[] { eSECS_FORMAT.I8, -5000000000L },
                new object[] { eSECS_FORMAT.I8, new[] { long.MinValue, long.MaxValue } },
                new object[] { eSECS_FORMAT.U1, (byte)200 },
                new object[] { eSECS_FORMAT.U1, new byte[] { 0, 255 } },
                new object[] { eSECS_FORMAT.U2, (ushort)65000 },
                new object[] { eSECS_FORMAT.U2, new ushort[] { 0, ushort.MaxValue } },
                new object[] { eSECS_FORMAT.U4, 4000000000u },
                new object[] { eSECS_FORMAT.U4, new[] { 0u, uint.MaxValue } },
                new object[] { eSECS_FORMAT.U8, 18000000000000000000ul },
                new object[] { eSECS_FORMAT.U8, new[] { 0ul, ulong.MaxValue } },
                new object[] { eSECS_FORMAT.F4, 1.5f },
                new object[] { eSECS_FORMAT.F4, new[] { -0.25f, 3.0e38f } },
                new object[] { eSECS_FORMAT.F8, -2.5e-300 },
                new object[] { eSECS_FORMAT.F8, new[] { 0.1, 1.0e300 } },
            };
            // The 26 cases become the first members of one list, in order. Items are 1-based, so
            // case i is decoded as item i + 1.
            var root = List(cases.Select(c => Item((eSECS_FORMAT)c[0], c[1])).ToArray());
            // The last member holds an empty list and a 300-character ASCII item. Because 300 is
            // over 255, that item's length needs more than one length byte in the encoding.
            root.Add(List(List(), Ascii(new string('a', 300))));

            // Round trip: the whole tree is encoded to bytes and a separate SecsDecoder parses it
            // back.
            SECSItem decoded = new SecsDecoder().Decode(root.GetEncodedBytes());

            // 26 cases plus the nested list at the end gives 27 items.
            Assert.Equal(cases.Length + 1, decoded.ItemCount);
            for (int i = 0; i < cases.Length; i++)
            {
                Assert.Equal((eSECS_FORMAT)cases[i][0], decoded.Item(i + 1).Format);
                // For array cases the values are compared element by element, so the decoder must
                // return the same element values, not just the same count.
                Assert.Equal(cases[i][1], decoded.Item(i + 1).Value);
            }
            SECSItem nested = decoded.Item(cases.Length + 1);
            // The empty list keeps its place as the first member and decodes with zero items.
            Assert.Equal(0, nested.Item(1).ItemCount);
            Assert.Equal(new string('a', 300), nested.Item(2).Value);
        }

        [Fact]
        public void AsciiPadsToItsLengthAndAValueTheFormatCannotTakeIsRefused()
        {
            // Length 6 is the width that the auto-fill setting pads a shorter string to.
            var ascii = new SECSItem(eSECS_FORMAT.ASCII) { Length = 6 };
            // The switch is static on SECSPort. It is turned off again in finally, even if the
            // assignment throws, so that other tests see unpadded strings.
            SECSPort.SetAsciiValueAutoFillSpace = true;
            try
            {
                ascii.Value = "AB";
            }
            finally
            {
                SECSPort.SetAsciiValueAutoFillSpace = false;
            }
            // "AB" is followed by four spaces to fill the length of 6.
            Assert.Equal("AB    ", ascii.Value);

            var i2 = Item(eSECS_FORMAT.I2, (short)7);
            // 100000 does not fit in a short, so the whole array assignment throws, even though 1
            // and 2 would fit.
            Assert.Throws<OverflowException>(() => i2.Value = new[] { 1, 2, 100000 });
            // After the refused assignment the item still holds its earlier single value 7 and has
            // not become an array, so no partly converted array is kept.
            Assert.Equal((short)7, i2.Value);
            Assert.False(i2.IsArray);
            // 0x69 is the I2 format code 0x68 plus a count of one length byte. Then come the
            // length 2 and the value 7 as the big-endian bytes 00 07.
            Assert.Equal(new byte[] { 0x69, 2, 0, 7 }, i2.GetEncodedBytes());
            var jis8 = Item(eSECS_FORMAT.JIS8, "xｱ");
            // 0x45 is the JIS8 code 0x44 with one length byte. Each of the two characters takes
            // one byte, so the length is 2.
            Assert.Equal(new byte[] { 0x45, 2, (byte)'x', 0xb1 }, jis8.GetEncodedBytes());
            // A JIS8 item refuses an int with InvalidOperationException and keeps its text.
            Assert.Throws<InvalidOperationException>(() => jis8.Value = 5);
            Assert.Equal("xｱ", jis8.Value);
        }

        [Fact]
        public void MessageTextShowsHeaderAndItemTree()
        {
            // S1F3 with the wait bit set, and a root list holding an ASCII item and a U4 item.
            var message = new SECSMessage { Stream = 1, Function = 3, WBit = true, Root = List(Ascii("MDLN"), Item(eSECS_FORMAT.U4, 7u)) };
            // System bytes are set after the initializer. The value appears in the header text as
            // SBytes[12].
            message.SystemBytes = 12;
            string text = message.ToString();
            // The text opens with stream and function, W for the wait bit, then the system bytes.
            Assert.StartsWith("S1F3 W SBytes[12]=", text);
            // Each item shows its format letter and its element count in brackets; ASCII values
            // are quoted.
            Assert.Contains("<L [2]", text);
            Assert.Contains("<A [4] 'MDLN'", text);
            Assert.Contains("7", text);
        }

        [Fact]
        public void MessageAndTransactionGoToXmlAndBack()
        {
            // A root of two empty lists checks that empty lists survive the XML form, along with
            // the name and description.
            var message = new SECSMessage("Are You There", "host asks") { Stream = 1, Function = 1, Root = List(List(), List()) };
            SECSMessage back = SECSSerializeXml.XElementToSECSMessage(SECSSerializeXml.SECSMessageToXElement(message));
            Assert.Equal("Are You There", back.Name);
            Assert.Equal("host asks", back.Description);
            Assert.Equal(1, back.Stream);
            Assert.Equal(1, back.Function);
            Assert.Equal(2, back.Root.ItemCount);
            Assert.Equal(eSECS_FORMAT.LIST, back.Root.Item(2).Format);

            // The transaction carries a device id, system bytes and both messages, so all of them
            // go through XML.
            var transaction = new SECSTransaction("S1F1", "are you there") { DeviceID = 3, SystemBytes = 99, Primary = message };
            transaction.Secondary = new SECSMessage("On Line Data", "") { Stream = 1, Function = 2 };
            SECSTransaction loaded = SECSSerializeXml.XElementToSECSTransaction(SECSSerializeXml.SECSTransactionToElement(transaction));
            Assert.Equal("S1F1", loaded.Name);
            Assert.Equal("are you there", loaded.Description);
            Assert.Equal(3, loaded.DeviceID);
            Assert.Equal(99, loaded.SystemBytes);
            // Tag was never set and comes back as an empty string, not null.
            Assert.Equal("", loaded.Tag);
            Assert.Equal("Are You There", loaded.Primary.Name);
            Assert.Equal(1, loaded.Primary.Function);
            Assert.Equal(2, loaded.Secondary.Function);
        }

        /// <summary>
        /// The tests read the file back after this call, so ClearTransaction with a path is how a
        /// store gets written to disk here. GetTempFileName creates the file, and the caller
        /// deletes it.
        /// </summary>
        private static string Save(SecsFormatBase store)
        {
            string path = Path.GetTempFileName();
            store.ClearTransaction(path);
            return path;
        }

        [Fact]
        public void XmlTransactionStoreSavesAndLoadsTransactionsWithTheirItems()
        {
            var store = new XmlTransactionStore("lib", "equipment library");
            // ExpectReply on the transaction comes back as WBit on the loaded primary.
            var s1f3 = new SECSTransaction("S1F3", "status") { ExpectReply = true };
            s1f3.Primary = new SECSMessage { Stream = 1, Function = 3, Root = List(Item(eSECS_FORMAT.U4, new uint[] { 1, 2 })) };
            // The template name "SVID" is what MatchItems later copies onto a matching received
            // item.
            s1f3.Primary.Root.Item(1).Name = "SVID";
            // The secondary covers a binary array, a single binary byte, ASCII, F8 and both
            // boolean values. Each must come back in its own CLR type.
            s1f3.Secondary = new SECSMessage { Stream = 1, Function = 4, Root = List(Item(eSECS_FORMAT.BINARY, new byte[] { 0x0a, 0xff }), Ascii("ok"), Item(eSECS_FORMAT.F8, 0.5), Item(eSECS_FORMAT.BOOLEAN, true), Item(eSECS_FORMAT.BINARY, (byte)0x10), Item(eSECS_FORMAT.BOOLEAN, false)) };
            store.WriteTransaction(s1f3);
            string path = Save(store);
            try
            {
                // The new store starts with empty name and description, so everything checked
                // below comes from the file.
                var loaded = new XmlTransactionStore("", "");
                // IsValidFile also loads the file: afterwards the store holds its description and
                // transactions.
                Assert.True(loaded.IsValidFile(path));
                Assert.Equal("equipment library", loaded.Description);
                SECSTransaction t = loaded.ReadTransaction("S1F3");
                Assert.Equal("status", t.Description);
                Assert.True(t.Primary.WBit);
                Assert.Equal(new uint[] { 1, 2 }, t.Primary.Root.Item(1).Value);
                Assert.Equal(4, t.Secondary.Function);
                Assert.Equal(new byte[] { 0x0a, 0xff }, t.Secondary.Root.Item(1).Value);
                Assert.Equal("ok", t.Secondary.Root.Item(2).Value);
                Assert.Equal(0.5, t.Secondary.Root.Item(3).Value);
                Assert.Equal(true, t.Secondary.Root.Item(4).Value);
                Assert.Equal((byte)0x10, t.Secondary.Root.Item(5).Value);
                Assert.Equal(false, t.Secondary.Root.Item(6).Value);
                // An unknown transaction name gives null, not an exception.
                Assert.Null(loaded.ReadTransaction("S1F5"));

                Assert.True(loaded.HasStream(1));
                Assert.False(loaded.HasStream(2));
                Assert.True(loaded.HasStreamFunction(1, 4));
                Assert.False(loaded.HasStreamFunction(1, 5));
                // Lookup by stream and function also finds the secondary S1F4, not only primaries.
                Assert.Equal(4, loaded.ReadMessagesByStreamFunction(1, 4).Single().Function);

                SECSItem template = t.Primary.Root;
                SECSItem received = List(Item(eSECS_FORMAT.U4, 9u));
                // A one-value U4 matches a template U4 that held two values. Through the ref, the
                // template's name "SVID" is copied onto the received item.
                Assert.True(loaded.MatchItems(ref received, ref template));
                Assert.Equal("SVID", received.Item(1).Name);
                SECSItem wrong = List(Item(eSECS_FORMAT.U2, (ushort)9));
                // A U2 item does not match the U4 template, although the value 9 is the same.
                Assert.False(loaded.MatchItems(ref wrong, ref template));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TransactionStoreFileIsPickedByLoadFormatAndUnknownFilesAreNot()
        {
            var store = new TransactionStore("lib", "host library");
            store.WriteTransaction(new SECSTransaction("S1F13", "establish") { ExpectReply = true, Primary = new SECSMessage { Stream = 1, Function = 13 } });
            string path = Save(store);
            string other = Path.GetTempFileName();
            // This is well-formed XML whose root element no store recognises.
            File.WriteAllText(other, "<Other/>");
            try
            {
                // LoadFormat picks the store class from the file contents. IsType checks that it
                // is a TransactionStore and casts it.
                var loaded = Assert.IsType<TransactionStore>(SecsFormatBase.LoadFormat(path));
                Assert.Equal("lib", loaded.Name);
                Assert.Equal("host library", loaded.Description);
                SECSTransaction t = loaded.ReadTransaction("S1F13");
                Assert.Equal("establish", t.Description);
                Assert.True(t.ExpectReply);
                Assert.Equal(13, t.Primary.Function);
                // An unrecognised file gives null rather than an exception.
                Assert.Null(SecsFormatBase.LoadFormat(other));
            }
            finally
            {
                File.Delete(path);
                File.Delete(other);
            }
        }

        [Fact]
        public void XmlSecsStoreAnswersFromItsMessagesAndSavesItsHeader()
        {
            // This store holds messages directly instead of transactions, and answers lookups from
            // them.
            var store = new XmlSecsStore("lib", "messages");
            store.AddMessage(new SECSMessage("Are You There", "") { Stream = 1, Function = 1, WBit = true });
            store.AddMessage(new SECSMessage("On Line Data", "") { Stream = 1, Function = 2 });
            // Messages can be found by their name.
            Assert.Equal(2, store.ReadMessageByName("On Line Data").Function);
            Assert.True(store.HasStreamFunction(1, 1));
            Assert.False(store.HasStream(6));
            Assert.Equal("Are You There", store.ReadMessagesByStreamFunction(1, 1).Single().Name);
            // Its message elements are read under another hidden name than they are written, so
            // only the header of a saved file comes back.
            string path = Save(store);
            try
            {
                var loaded = new XmlSecsStore("", "");
                // Name and description are read from the saved header.
                Assert.True(loaded.IsValidFile(path));
                Assert.Equal("lib", loaded.Name);
                Assert.Equal("messages", loaded.Description);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LogEntryConfiguresTheRenraTecRepositoryOncePerName()
        {
            var settings = new App.Logging.LogSettings { Name = "LOGTEST" };
            // The second call with the same name must not add loggers again.
            SecsLogging.SecsLogConfigurator.GetInstance().AddLogEntry(settings);
            SecsLogging.SecsLogConfigurator.GetInstance().AddLogEntry(settings);
            // Each entry creates four loggers in the "RenraTec" repository: the entry name
            // followed by each suffix.
            foreach (string suffix in new[] { "StringToMatch", "DenyOnMatch", "ConvertTo", "AcceptOnMatch" })
                Assert.NotNull(log4net.LogManager.Exists("RenraTec", "LOGTEST" + suffix));
            // Exactly four loggers means the duplicate call added none.
            Assert.Equal(4, log4net.LogManager.GetCurrentLoggers("RenraTec").Count(l => l.Logger.Name.StartsWith("LOGTEST")));
        }

        [Fact]
        public void ItemTreeRules()
        {
            var inner = List(Item(eSECS_FORMAT.U1, (byte)1));
            inner.Item(1).Name = "ID";
            var root = List(inner, Ascii("a"));
            // Two items are named ID at different depths: inner's child and root's second member.
            root.Item(2).Name = "ID";
            // Lookup by name returns root's own child, although the nested one inside the first
            // member comes earlier in a depth-first walk.
            Assert.Same(root.Item(2), root.Item("ID"));
            // Indexes are 1-based, so 3 is past the end of a two-item list and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => root.Item(3));
            var deep = List(List(), List(Ascii("z")));
            deep.Item(2).Item(1).Name = "Z";
            // When no direct child has the name, the lookup searches nested lists.
            Assert.Same(deep.Item(2).Item(1), deep.Item("Z"));
            // An ASCII item cannot take children.
            Assert.ThrowsAny<Exception>(() => root.Item(2).Add(Ascii("b")));

            // Clone is deep: changing the nested U1 in the copy leaves the original's value at 1.
            var copy = (SECSItem)root.Clone();
            copy.Item(1).Item(1).Value = (byte)9;
            Assert.Equal((byte)1, root.Item(1).Item(1).Value);

            // Setting Parent moves the item: it leaves root and is appended to inner.
            root.Item(2).Parent = inner;
            Assert.Equal(1, root.ItemCount);
            Assert.Equal(2, inner.ItemCount);
            // inner is root's child, so making root a child of inner would create a cycle, and
            // this is refused.
            Assert.ThrowsAny<Exception>(() => root.Parent = inner);
        }

        [Fact]
        public void LibraryTemplatesAcceptOnlyTheFormsTheyDefine()
        {
            // This fixed template allows exactly two members, and each ASCII member allows at most
            // three characters.
            var transactionStore = new TransactionStore("", "");
            var fixedList = List(Ascii(""), Ascii(""));
            fixedList.Fixed = true;
            fixedList.Length = 2;
            fixedList.Item(1).Length = 3;
            fixedList.Item(2).Length = 3;
            SECSItem two = List(Ascii("a"), Ascii("abc"));
            SECSItem three = List(Ascii("a"), Ascii("b"), Ascii("c"));
            SECSItem tooLong = List(Ascii("a"), Ascii("abcd"));
            // Two members, with "abc" at the three-character limit, match.
            Assert.True(transactionStore.MatchItems(ref two, ref fixedList));
            // A third member breaks the fixed count of 2.
            Assert.False(transactionStore.MatchItems(ref three, ref fixedList));
            // "abcd" is four characters, one over the length of 3.
            Assert.False(transactionStore.MatchItems(ref tooLong, ref fixedList));
            // Marking the ASCII member fixed makes its length exact: "ab" no longer matches, while
            // "abc" still does.
            fixedList.Item(2).Fixed = true;
            SECSItem tooShort = List(Ascii("a"), Ascii("ab"));
            Assert.False(transactionStore.MatchItems(ref tooShort, ref fixedList));
            Assert.True(transactionStore.MatchItems(ref two, ref fixedList));

            // A non-fixed template checks items past its own members against its last member.
            var xmlSecsStore = new XmlSecsStore("", "");
            // This open template has a U4 and an ASCII member, Length 4, and is not fixed.
            var open = List(Item(eSECS_FORMAT.U4, 0u), Ascii(""));
            open.Length = 4;
            open.Name = "REPORT";
            SECSItem fits = List(Item(eSECS_FORMAT.U4, 1u), Ascii("x"), Ascii("y"));
            SECSItem misfit = List(Item(eSECS_FORMAT.U4, 1u), Ascii("x"), Item(eSECS_FORMAT.U4, 2u));
            // The third item is ASCII, like the template's last member, and three items stay
            // within the length of 4.
            Assert.True(xmlSecsStore.MatchItems(ref fits, ref open));
            // On a match the template's name is copied onto the received list.
            Assert.Equal("REPORT", fits.Name);
            // The third item is a U4, which does not match the last member, an ASCII item.
            Assert.False(xmlSecsStore.MatchItems(ref misfit, ref open));
        }
    }
}
