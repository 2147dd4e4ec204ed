/*
 * Keeps an in-memory list of SECS messages that can be loaded from and saved to an XML file, and
 * answers lookups by name or by stream and function number. IsValidFile parses a file, reads the
 * root's name and description attributes, and refills the list by passing each matching child
 * element through XmlToMessage. ClearTransaction writes the list back out the same way through
 * MessageToXml. The name and stream/function lookups return results made by DeepCopyMessage, while
 * Messages exposes the stored list itself. MatchItems checks a message item against a template
 * item recursively and copies the template's name and description onto list items that fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Ralvelix.RenraTec;
using Ralvelix.RenraTec.SECSMSG;
using SecsFormats;

namespace SecsStorage
{
    class XmlSecsStore : SecsFormatBase
    {
        /// <summary>
        /// Backing store for every lookup; lookups take the first match in list order, so
        /// InsertMessage can change which message a query returns.
        /// </summary>
        private readonly List<SECSMessage> SECSMsgColl;

        /// <summary>
        /// Replaced on each load and save; a failed XDocument.Load leaves it null.
        /// </summary>
        private XDocument doc;

        public XmlSecsStore(string name, string description) : base(name, description)
        {
            this.SECSMsgColl = new List<SECSMessage>();
            this.doc = new XDocument();
        }

        public override void WriteTransaction(SECSTransaction objTrans)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7259));
        }

        /// <summary>
        /// The first character is skipped, the text up to the first separator occurrence is the
        /// stream, and everything one character past that position is the function; a missing
        /// separator makes IndexOf return -1 so Substring throws, and non-digit text makes
        /// int.Parse throw.
        /// </summary>
        public override SECSTransaction ReadTransaction(string name)
        {
            string streamText = name.Substring(1, name.IndexOf(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7260)) - 1);
            string functionText = name.Substring(name.IndexOf(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7260)) + 1);
            int stream = int.Parse(streamText);
            int function = int.Parse(functionText);
            SECSTransaction objTrans = new SECSTransaction();
            foreach (var msg in this.SECSMsgColl)
            {
                if ((msg.Stream == stream) && (msg.Function == function))
                {
                    objTrans.Primary = msg.Clone() as SECSMessage;
                    break;
                }
            }
            // The reply is looked up as function + 1 in the same stream; either side stays null
            // when no message matches.
            foreach (var msg in this.SECSMsgColl)
            {
                if ((msg.Stream == stream) && (msg.Function == function + 1))
                {
                    objTrans.Secondary = msg.Clone() as SECSMessage;
                    break;
                }
            }
            return objTrans;
        }

        public override void RemoveTransaction(string name)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7261));
        }
        public override SECSTransaction ParseTransaction(XElement cmToRemove)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7262));
        }
        public override SECSTransaction LoadTransaction(string stream)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7263));
        }
        public override XElement TransactionToXml(SECSTransaction objTrans)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7259));
        }
        public override string FormatTransaction(SECSTransaction objTrans)
        {
            throw new NotSupportedException(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7259));
        }

        #region 核心功能
        public void AddMessage(SECSMessage msg)
        {
            this.SECSMsgColl.Add(msg);
        }

        public void InsertMessage(int index, SECSMessage msg)
        {
            // Throws ArgumentOutOfRangeException when index is negative or greater than the
            // current count.
            this.SECSMsgColl.Insert(index, msg);
        }

        public void RemoveMessage(SECSMessage msg)
        {
            this.SECSMsgColl.Remove(msg);
        }

        /// <summary>
        /// FirstOrDefault stops the lazy query at the first exact name match, so only that one
        /// message is copied; returns null when no name matches.
        /// </summary>
        public override SECSMessage ReadMessageByName(string name)
        {
            return (from t in this.SECSMsgColl where t.Name == name select DeepCopyMessage(t)).FirstOrDefault();
        }

        /// <summary>
        /// Of the stream/function matches, in list order, returns a copy of the first whose IsHost
        /// flag agrees with subordinate; a subordinate equal to neither compared string, or no
        /// match at all, yields null.
        /// </summary>
        public SECSMessage QueryMsgByStreamFunction(int strmVal, int funcVal, string subordinate)
        {
            var queryResult = from t in this.SECSMsgColl
                              where t.Stream == strmVal && t.Function == funcVal
                              select t;

            SECSMessage message = null;
            foreach (var t in queryResult)
            {
                if (t.IsHost && subordinate == Ralvelix.RenraTec.Program.ReSetString(StringType.String_7264))
                {
                    message = DeepCopyMessage(t);//复制当前SECSMessage实例
                    break;
                }
                if (t.IsHost==false && subordinate == Ralvelix.RenraTec.Program.ReSetString(StringType.String_7265))
                {
                    message = DeepCopyMessage(t);//复制当前SECSMessage实例
                    break;
                }
            }

            return message;
        }

        /// <summary>
        /// ToList runs the query now, so every match is copied immediately and the returned list
        /// does not follow later edits to the store.
        /// </summary>
        internal override List<SECSMessage> ReadMessagesByStreamFunction(int strmVal, int funcVal)
        {
            var queryResult = from t in this.SECSMsgColl
                              where t.Stream == strmVal && t.Function == funcVal
                              select DeepCopyMessage(t);//复制当前SECSMessage实例

            return queryResult.ToList();
        }

        /// <summary>
        /// Any stops at the first match, so the scan ends early on a hit.
        /// </summary>
        internal override bool HasStream(int strmVal)
        {
            var queryResult = from t in this.SECSMsgColl
                              where t.Stream == strmVal
                              select t;
            return queryResult.Any();
        }

        internal override bool HasStreamFunction(int strmVal, int funcVal)
        {
            var queryResult = from t in this.SECSMsgColl
                              where t.Stream == strmVal && t.Function == funcVal 
                              select t;
            return queryResult.Any();
        }
        #endregion

        /// <summary>
        /// 导入
        /// </summary>
        /// <returns></returns>
        public override bool IsValidFile(string filePath)
        {
            // Returning false here, before Clear, keeps the previous messages when the root
            // element is absent; a failure after Clear leaves the list partly filled and returns
            // false.
            this.doc = null;
            try
            {
                this.doc = XDocument.Load(filePath);
                XElement eChat = doc.Element(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7266));
                if (eChat == null) return false;
                this.SECSMsgColl.Clear();

                // Missing attributes leave Name and Description as they were; present values are
                // trimmed.
                if (eChat.Attribute(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7268)) != null)
                    Name = eChat.Attribute(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7268)).Value.Trim();

                if (eChat.Attribute(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7270)) != null)
                    Description = eChat.Attribute(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7270)).Value.Trim();


                var elems = from t in eChat.Elements(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7271)) select t;
                // Each child with the message element name becomes one message, appended in
                // document order.
                foreach (var t in elems)//开始读取SECSII消息部分
                {
                    var msg = this.XmlToMessage(t);
                    AddMessage(msg);
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file, malformed XML or a conversion error, is
                // reported only as false.
                return false;
            }
            return true;
        }
        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="filePath"></param>
        public override void ClearTransaction(string filePath)
        {
            // Builds a fresh document each time and overwrites filePath; a null Name or
            // Description makes SetAttributeValue omit that attribute, so a later IsValidFile
            // keeps its current value.
            this.doc = null;
            this.doc = new XDocument();

            XElement eChat = new XElement(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7266));//创建根元素节点
            eChat.SetAttributeValue(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7268), Name);
            eChat.SetAttributeValue(Ralvelix.RenraTec.Program.ReSetString(StringType.String_7270), Description);
            doc.AddFirst(eChat);

            foreach (var msg in this.SECSMsgColl)
            {
                // Null entries in the list are skipped rather than written.
                if (msg != null)
                {
                    eChat.Add(this.MessageToXml(msg));
                }
            }
            doc.Save(filePath);
        }


        /// <summary>
        /// The four conversions delegate to SECSSerializeXml, so loading and saving use matching
        /// element layouts.
        /// </summary>
        public override XElement ItemToXml(SECSItem item)
        {
            return SECSSerializeXml.SECSItemToXElement(item);
        }

        public override XElement MessageToXml(SECSMessage msg)
        {
            return SECSSerializeXml.SECSMessageToXElement(msg);
        }

        public override SECSItem XmlToItem(XElement element)
        {
            return SECSSerializeXml.XElementToSECSItem(element);
        }

        public override SECSMessage XmlToMessage(XElement element)
        {
            return SECSSerializeXml.XElementToSECSMessage(element);
        }

       
        /// <summary>
        /// 消息集合
        /// </summary>
        public IList<SECSMessage> Messages
        {
            get { return this.SECSMsgColl; }
        }

        /// <summary>
        /// 实体克隆方法：
        /// 当前实例需支持[Serializable]
        /// </summary>
        /// <returns></returns>
        public static SECSMessage DeepCopyMessage(SECSMessage t)
        {
            // Copies by a binary serialization round trip, so SECSMessage and everything it
            // references must be serializable or Serialize throws.
            using (var ms = new MemoryStream())//创建内存流
            {
                BinaryFormatter formatter = new BinaryFormatter();//创建序列化器
                formatter.Serialize(ms, t);//将t进行序列化存储到内存流ms中
                // Serialize leaves the position at the end; without rewinding, Deserialize would
                // have no bytes to read.
                ms.Seek(0, SeekOrigin.Begin);//将内存流ms的起始部分设置为当前流的起始部位
                object ret = formatter.Deserialize(ms);
                ms.Close();
                return (SECSMessage)ret;//返回序列化后的实例
            }
        }


        /// <summary>
        /// 判断消息项是否符合模板项，符合时复制模板项的名称和描述。
        /// </summary>
        /// <param name="item_m"></param>
        /// <param name="item_t"></param>
        /// <returns></returns>
        internal override bool MatchItems(ref SECSItem item_m, ref SECSItem item_t)
        {
            try
            {
                // A format mismatch fails at once; any exception below is turned into false.
                if (item_m.Format != item_t.Format) return false;

                if (item_t.Format == eSECS_FORMAT.LIST)
                {
                    // Fixed list: the message's child count must equal the template Length, then
                    // children are compared pairwise with 1-based indices; earlier children
                    // already get template names copied even if a later child fails.
                    if (item_t.Fixed)//固定
                    {
                        if (item_m.ItemCount != item_t.Length) return false;
                        for (int i = 1; i <= item_t.ItemCount; i++)
                        {
                            SECSItem t_item = item_t.Item(i);
                            SECSItem item = item_m.Item(i);
                            if (!MatchItems(ref item, ref t_item)) return false;
                        }
                        item_m.Name = item_t.Name;
                        item_m.Description = item_t.Description;
                        return true;
                    }
                    // Variable list: compares up to the smaller of the message count and the
                    // template Length. With template Length 5 holding 2 children and a message of
                    // 4 children, maxIndex is 4; positions 1 and 2 use template children 1 and 2,
                    // while 3 and 4 reuse child 2.
                    int maxIndex = item_m.ItemCount >= item_t.Length ? item_t.Length : item_m.ItemCount;//保证数组不越界
                    for (int i = 1; i <= maxIndex; i++)
                    {
                        // Item(ItemCount) is read on every pass even when i is in range; any
                        // exception it raises ends in false.
                        SECSItem t_item = item_t.Item(item_t.ItemCount);
                        if (i <= item_t.ItemCount) t_item = item_t.Item(i);//结构成员数量不够时取最后一个结构成员
                        SECSItem item = item_m.Item(i);
                        if (!MatchItems(ref item, ref t_item)) return false;
                    }
                    item_m.Name = item_t.Name;
                    item_m.Description = item_t.Description;
                    return true;
                }
                else if (item_t.Format == eSECS_FORMAT.ASCII)
                {
                    // A null or non-string value counts as empty; a fixed template rejects only
                    // longer text, e.g. Length 4 passes "AB" and rejects "ABCDE".
                    string myValue = (item_m.Value as string) ?? "";
                    if (item_t.Fixed)//固定
                    {
                        if (myValue.Length > item_t.Length) return false;
                        return true;
                    }
                    return true;
                }
                // Non-list formats that match are accepted without copying the template's name or
                // description.
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }
    }

}
