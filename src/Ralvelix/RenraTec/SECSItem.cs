/*
 * Models one node of a SECS message tree: either a LIST node holding ordered children, or a leaf
 * holding a typed value in one of the data formats. It also turns the tree into its wire bytes.
 * Setting Value dispatches on the node's format to a converter that stores both the typed value
 * and its encoded payload, so the two stay in step and GetEncodedBytes can write the payload
 * without encoding it again. Add, Remove and Delete all route through the Parent setter, which
 * keeps parent links and child lists consistent. Clone builds a deep, detached copy, and ToString
 * renders leaf values as text through SecsMessageFormatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Conversion;
using DataEncoding;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// SECSItem
    /// </summary>
    [Serializable()]
    public class SECSItem : ICloneable
    {
        /// <summary>
        /// Typed value as the setters store it: a scalar of the format's CLR type, an array of that
        /// type, or a string for the text formats. It is null when the node is empty and always
        /// null for a LIST.
        /// </summary>
        private object mValue;
        /// <summary>
        /// Encoded payload bytes matching mValue, produced by the same setter call; GetEncodedBytes
        /// writes these after the header.
        /// </summary>
        private byte[] mByte;
        private string mName = "";
        private eSECS_FORMAT mSECSFormat = eSECS_FORMAT.LIST;
        private bool mFixed;
        /// <summary>
        /// Expected length: setAscii pads to it when auto-fill is on, and Clone copies it.
        /// </summary>
        private int mLegth;
        private string mDescription = "";
        /// <summary>
        /// True when the last setter stored an array; ToString and ItemCount use it to decide
        /// whether to cast Value to an array or a scalar.
        /// </summary>
        private bool mIsArray;
        private SECSItem mParent;
        /// <summary>
        /// Ordered children of a LIST node. Only the Parent setter adds to or removes from it, so
        /// every entry's mParent points back to this node.
        /// </summary>
        private readonly List<SECSItem> mChilds = new List<SECSItem>();
        private LCEncodingCode mEncodingCode;
        /// <summary>
        /// Copied by Clone2 but not by Clone.
        /// </summary>
        public int SetedItemCount;

        /// <summary>
        /// A new node starts unfixed with no value and no children; afterwards its format changes
        /// only through SetValue.
        /// </summary>
        public SECSItem(eSECS_FORMAT type, string name, string desc)
        {
            this.mName = name;
            this.mSECSFormat = type;
            this.mDescription = desc;
            this.mFixed = false;
        }

        public SECSItem(eSECS_FORMAT type, string name)
            : this(type, name, "")
        {
        }

        public SECSItem(eSECS_FORMAT type)
            : this(type, "", "")
        {
        }

        /// <summary>
        /// The default node is an empty LIST with an empty name and description.
        /// </summary>
        public SECSItem()
            : this(eSECS_FORMAT.LIST, "", "")
        {
        }

        /// <summary>
        /// Format
        /// </summary>
        public eSECS_FORMAT Format
        {
            // Read-only here; SetValue is the way to change the format, and it keeps the format
            // and value consistent.
            get { return this.mSECSFormat; }
        }

        /// <summary>
        /// Child
        /// </summary>
        public bool ContainsChild(SECSItem child)
        {
            // Non-LIST nodes never have children, so they answer false without looking. The
            // comparison is by reference, so a clone that looks equal is not found.
            if (this.Format == eSECS_FORMAT.LIST)
            {
                foreach (SECSItem item in this.mChilds)
                {
                    if (item == child)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Add
        /// </summary>
        public void Add(SECSItem child)
        {
            // A null child is ignored silently, while a non-LIST target throws before anything
            // changes.
            if (child == null)
                return;
            if (this.Format != eSECS_FORMAT.LIST)
                throw new Exception("SECSItem is not LIST FORMAT.");

            // Adding the same item twice is a no-op, so the list holds no duplicates.
            if (this.ContainsChild(child))
                return;

            // The Parent setter does the actual linking: it detaches child from any previous
            // parent and appends it at the end of this list.
            child.Parent = this;
        }

        /// <summary>
        /// Delete from parent.
        /// </summary>
        public void Delete()
        {
            // A root node has no parent to leave, so Delete on it does nothing.
            if (this.Parent == null)
                return;
                
            this.Parent.Remove(this);
        }

        /// <summary>
        /// Detaches item from this LIST; the item keeps its own children and value and can be added
        /// elsewhere.
        /// </summary>
        public void Remove(SECSItem item)
        {
            if (this.Format != eSECS_FORMAT.LIST)
                throw new Exception("SECSItem is not LIST FORMAT.");

            // Membership is checked by reference among direct children only, so passing a
            // grandchild throws here.
            if (this.mChilds.Any(t => t == item))
            {
                // Clearing Parent both removes item from mChilds and nulls its back link in one
                // place.
                item.Parent = null;
            }
            else
                throw new Exception("The item is not child of this SECSItem");
        }

        /// <summary>
        /// Get nth.
        /// </summary>
        public SECSItem Item(int nth)
        {
            if (this.Format != eSECS_FORMAT.LIST)
                throw new Exception("SECSItem is not LIST FORMAT.");

            // Positions are 1-based. For three children, nth 1 returns mChilds[0] and nth 3
            // returns mChilds[2]; 0 or 4 throws.
            if (nth < 1 || nth > mChilds.Count)
            {
                throw new ArgumentOutOfRangeException("nth", "Invalid argument");
            }

            SECSItem item = this.mChilds[nth - 1];
            return item;
        }
        /// <summary>
        /// Exposes Item(int) as this[nth] with the same 1-based indexing and LIST check;
        /// IndexerName sets the name other .NET languages see.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("SecsItem")]
        public SECSItem this[int nth]
        {
            get
            {
                return this.Item(nth);
            }
        }
        /// <summary>
        /// Find by Name
        /// </summary>
        public SECSItem Item(string itemName)
        {
            if (this.Format != eSECS_FORMAT.LIST)
                throw new Exception("SECSItem is not LIST FORMAT.");

            // Direct children are checked first, so a match at this level wins over a deeper node
            // with the same name.
            foreach (var item in this.mChilds)
            {
                if (item.Name == itemName)
                {
                    return item;
                }
            }

            // Next, each LIST child is searched recursively in order, and the first non-null hit
            // is returned; null means no node in the subtree has that name. Filtering to LIST
            // children keeps the recursive call from throwing. Example: in L[ A, L[ B ] ], B is
            // found on the second pass, through the inner list.
            return (from item in this.mChilds
                    where item.Format == eSECS_FORMAT.LIST
                    select item.Item(itemName)).FirstOrDefault(found => found != null);
        }

        public string Description
        {
            get
            {
                return this.mDescription;
            }
            set
            {
                this.mDescription = value;
            }
        }
        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }
        public SECSItem Parent
        {
            get
            {
                return this.mParent;
            }
            set 
            {
                // When detaching, the node is removed from the old parent's list before the back
                // link is cleared, so neither side still points to the other.
                if (value == null)
                {
                    if (this.mParent != null)
                    {
                        this.mParent.mChilds.Remove(this);
                    }
                    this.mParent = null;
                }
                else
                {
                    // Refuses to make one of this node's direct children its parent, which would
                    // form a two-node cycle. Only direct children are checked here.
                    if (this.ContainsChild(value))
                    {
                        throw new Exception("Can't set item because item is child of destination.");
                    }
                    // A node that is already attached is first taken out of its old parent's list,
                    // so it sits in at most one list at a time.
                    if (this.mParent != null)
                    {
                        this.mParent.mChilds.Remove(this);
                        this.mParent = null;
                    }
                    // This path does not check value's format; Add does that check before it sets
                    // Parent.
                    value.mChilds.Add(this);
                    this.mParent = value;
                }
            }
        }

        /// <summary>
        /// Value
        /// </summary>
        public object Value
        {
            get { return this.mValue; }
            set
            {
                // Clearing leaves mIsArray as it was. ItemCount and IsEmpty look at Value first,
                // so the old flag has no effect while Value is null.
                if (value == null)
                {
                    this.mValue = null;
                    this.mByte = null;
                }
                else
                {
                    // Snapshot of the three fields a setter can change, so a conversion that fails
                    // part way through leaves the node as it was.
                    var back_is_array = this.mIsArray;
                    var back_value = this.mValue;
                    var back_byte = this.mByte;
                    try
                    {
                        // A format value with no case here falls through, leaving the value and
                        // payload unchanged without error.
                        switch (this.Format)
                        {
                            case eSECS_FORMAT.ASCII:
                                setAscii(value);
                                break;
                            case eSECS_FORMAT.U2:
                                setU2(value);
                                break;
                            case eSECS_FORMAT.U4:
                                setU4(value);
                                break;
                            case eSECS_FORMAT.I2:
                                setI2(value);
                                break;
                            case eSECS_FORMAT.I4:
                                setI4(value);
                                break;
                            case eSECS_FORMAT.F4:
                                setF4(value);
                                break;
                            case eSECS_FORMAT.U1:
                                setU1(value);
                                break;
                            case eSECS_FORMAT.I1:
                                setI1(value);
                                break;
                            case eSECS_FORMAT.BINARY:
                                setBinary(value);
                                break;
                            case eSECS_FORMAT.BOOLEAN:
                                setBoolean(value);
                                break;
                            case eSECS_FORMAT.LIST:
                                setList(value);
                                break;
                            case eSECS_FORMAT.U8:
                                setU8(value);
                                break;
                            case eSECS_FORMAT.I8:
                                setI8(value);
                                break;
                            case eSECS_FORMAT.F8:
                                setF8(value);
                                break;
                            case eSECS_FORMAT.JIS8:
                                setJIS8(value);
                                break;
                            case eSECS_FORMAT.CHAR2:
                                setCHAR2(value);
                                break;

                        }
                    }
                    catch (Exception ex)
                    {
                        // Restores the snapshot and rethrows the original exception, for example
                        // the OverflowException from converting 300 to U1. The caller sees the
                        // cause and the node is untouched.
                        this.mIsArray= back_is_array ;
                        this.mValue = back_value ;
                        this.mByte = back_byte;
                        throw;
                    }
                }//if (value == null) else
            }
        }//Value
        /// <summary>
        /// Sets the format and the value together, putting the old format back if the value is
        /// rejected.
        /// </summary>
        public void SetValue(eSECS_FORMAT fmt, object obj)
        {
            // The format must change before Value is assigned, because the Value setter dispatches
            // on Format. On failure the old format is restored here, and the Value setter has
            // already restored the value fields. With a null obj, the format changes and the value
            // is cleared.
            eSECS_FORMAT backups = this.mSECSFormat;
            this.mSECSFormat = fmt;
            try
            {
                this.Value = obj;
            }
            catch (Exception ex)
            {
                this.mSECSFormat= backups;
                throw;
            }
        }

        /// <summary>
        /// Same as Clone, plus the SetedItemCount counter; the explicit mParent reset keeps the
        /// copy detached.
        /// </summary>
        public object Clone2()
        {
            SECSItem item = (SECSItem)this.Clone();
            item.SetedItemCount = this.SetedItemCount;
            item.mParent = null;
            return item;
        }
        /// <summary>
        /// 複製
        /// </summary>
        public object Clone()
        {
            // Length is set in the initializer before Value is assigned below, because ASCII
            // padding reads Length during that assignment. Parent = null keeps the copy a root
            // until a caller adds it somewhere.
            SECSItem item = new SECSItem(this.Format)
            {
                Name = this.Name,
                Description = this.Description,
                EncodingCode = this.EncodingCode,
                Parent = null,
                Fixed = this.Fixed,
                Length= this.Length,
            };
            if (this.Format == eSECS_FORMAT.LIST)
            {
                // Children are cloned recursively and appended in the same order, so the copy is a
                // deep tree that shares no nodes with the source.
                for (int nth = 1; nth <= this.ItemCount; nth++)
                {
                    SECSItem src_childItem = this.Item(nth);
                    item.Add(src_childItem.Clone() as SECSItem);
                }
            }
            else
            {
                // Reassigning Value reruns the setter, which builds new arrays from the source's
                // elements, so the copy does not share array instances with the original. IsArray
                // follows from whether Value is an array.
                item.Value = this.Value;
            }

            return item;
        }

        /// <summary>
        /// Inserts a deep copy as the last child of this node's parent and returns it. It throws
        /// for a root node or for a node whose parent is not a LIST.
        /// </summary>
        public SECSItem Duplicate()
        {
            if(this.mParent == null || this.mParent.Format != eSECS_FORMAT.LIST)
            {
                throw new Exception("Source item does not have parent or parent format is not LIST.");
            }

            SECSItem item = (SECSItem)this.Clone() ;
            this.mParent.Add(item);
            return item;
        }

        #region Value setter functions
        /// <summary>
        /// The numeric setters below share one shape. An array input is converted element by
        /// element with Convert into an array of the format's type, and a scalar is converted into
        /// one value. Any array type is accepted, including object[] or string[], because each
        /// element goes through Convert. An out-of-range element, such as 200 for I1, throws
        /// OverflowException.
        /// </summary>
        private void setI1(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new sbyte[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToSByte(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromSByteArray(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToSByte(obj);

                // A scalar is wrapped in a one-element array so the same encoder produces its
                // payload.
                var buf = new sbyte[1] { (sbyte)this.mValue };
                this.mByte = ByteArrayEncoder.FromSByteArray(buf);
            }
        }
        private void setI2(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new short[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToInt16(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromInt16Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToInt16(obj);

                var buf = new short[1] { (short)this.mValue };
                this.mByte = ByteArrayEncoder.FromInt16Array(buf);
            }
        }
        private void setI4(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new int[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToInt32(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromInt32Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToInt32(obj);

                var buf = new int[1] { (int)this.mValue };
                this.mByte = ByteArrayEncoder.FromInt32Array(buf);
            }
        }

        private void setI8(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new long[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToInt64(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromInt64Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToInt64(obj);

                var buf = new long[1] { (long)this.mValue };
                this.mByte = ByteArrayEncoder.FromInt64Array(buf);
            }
        }

        private void setU1(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new byte[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToByte(arr.GetValue(i));
                }

                this.mValue = buf;

                // For U1, the value and the payload are the same array instance, since no byte
                // conversion is needed.
                this.mByte = buf;
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToByte(obj);

                var buf = new byte[1] { (byte)this.mValue };
                this.mByte = buf;
            }
        }

        private void setU2(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new ushort[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToUInt16(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromUInt16Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToUInt16(obj);

                var buf = new ushort[1] { (ushort)this.mValue };
                this.mByte = ByteArrayEncoder.FromUInt16Array(buf);
            }
        }
        private void setU4(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new uint[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToUInt32(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromUInt32Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToUInt32(obj);

                var buf = new uint[1] { (uint)this.mValue };
                this.mByte = ByteArrayEncoder.FromUInt32Array(buf);
            }
        }

        private void setU8(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new ulong[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToUInt64(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromUInt64Array(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToUInt64(obj);

                var buf = new ulong[1] { (ulong)this.mValue };
                this.mByte = ByteArrayEncoder.FromUInt64Array(buf);
            }
        }

        private void setF4(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new float[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToSingle(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromSingleArray(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToSingle(obj);

                var buf = new float[1] { (float)this.mValue };
                this.mByte = ByteArrayEncoder.FromSingleArray(buf);
            }
        }

        private void setF8(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new double[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToDouble(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromDoubleArray(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToDouble(obj);

                var buf = new double[1] { (double)this.mValue };
                this.mByte = ByteArrayEncoder.FromDoubleArray(buf);
            }
        }

        /// <summary>
        /// Convert.ToBoolean treats any nonzero number as true and accepts "True" or "False" in any
        /// case; other strings throw FormatException.
        /// </summary>
        private void setBoolean(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new bool[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToBoolean(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = ByteArrayEncoder.FromBoolArray(buf);
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToBoolean(obj);

                var buf = new bool[1] { (bool)this.mValue };
                this.mByte = ByteArrayEncoder.FromBoolArray(buf);
            }
        }

        /// <summary>
        /// ASCII values are never arrays; any input is turned into text with Convert.ToString, so
        /// 12 becomes "12".
        /// </summary>
        private void setAscii(object obj)
        {
            this.mIsArray = false;

            var buf = Convert.ToString(obj);
            if (SECSPort.SetAsciiValueAutoFillSpace)
            {
                // Pads to Length without truncating. With Length 6, "AB" gets six spaces appended
                // and is cut back to "AB    ". With Length 2, "ABCD" stays "ABCD", because the pad
                // width becomes the string's own length.
                int space_pad = this.Length > buf.Length ? this.Length : buf.Length;
                buf += new string(' ', space_pad);
                buf = buf.Substring(0, space_pad);
            }
            this.mValue = buf;
            // ASCIIEncoding replaces characters outside 0 to 127 with '?', so the payload can
            // differ from the stored string.
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            this.mByte = ascii.GetBytes(buf);
        }

        /// <summary>
        /// Binary follows the U1 path: bytes are stored as given, and an array's value and payload
        /// share one instance.
        /// </summary>
        private void setBinary(object obj)
        {
            if (obj.GetType().IsArray)
            {
                this.mIsArray = true;

                Array arr = (Array)obj;
                int len = arr.Length;
                var buf = new byte[len];
                for (int i = 0; i < len; i++)
                {
                    buf[i] = Convert.ToByte(arr.GetValue(i));
                }

                this.mValue = buf;

                this.mByte = buf;
            }
            else
            {
                this.mIsArray = false;
                this.mValue = Convert.ToByte(obj);

                this.mByte = new byte[1] { (byte)this.mValue };
            }
        }
        /// <summary>
        /// JIS8
        /// </summary>
        private void setJIS8(object obj)
        {
            // Only strings are accepted; other types throw InvalidOperationException, and the
            // Value setter restores the previous state.
            if (!(obj is string))
            {
                throw new InvalidOperationException("Value type must be a string.");
            }

            this.mIsArray = false;
            string ws = (string)obj;
            this.mValue = ws;
            // The payload is JIS-8, one byte per character, written with code page 932 whose
            // single-byte half is JIS-8; SecsDecoder reads it back the same way.
            this.mByte = Encoding.GetEncoding(932).GetBytes(ws);
        }
        //CHAR2
        private void setCHAR2(object obj)
        {
            if (!(obj is string))
            {
                // CHAR2 accepts only strings and throws ArgumentException for anything else.
                throw new ArgumentException("CHAR2 just allow string value.");
            }
            this.mIsArray = false;
            this.mValue = obj;
            List<byte> buf= new List<byte>();

            // The payload comes from code page 950, where a character may take more than one byte.
            // ItemCount counts characters, so it can differ from the payload length.
            byte[] dbbytes = System.Text.Encoding.GetEncoding(950).GetBytes((string)obj);

            buf.AddRange(dbbytes);

            this.mByte = buf.ToArray();
        }

        /// <summary>
        /// Any non-null value assigned to a LIST is discarded, because a LIST's content is its
        /// children.
        /// </summary>
        private void setList(object obj)
        {
            this.mIsArray = false;
            this.mValue = null;
            this.mByte = null;
        }
        #endregion
    
        /// <summary>
        /// Encode Code
        /// </summary>
        public LCEncodingCode EncodingCode
        {
            get
            {
                return mEncodingCode;
            }
            set 
            {
                this.mEncodingCode = value ;
            }
        }
        /// <summary>
        /// Fixed
        /// </summary>
        public bool Fixed
        {
            get { return this.mFixed; }
            set { this.mFixed = value; }
        }
        /// <summary>
        /// 取得項目數量
        /// </summary>
        public int ItemCount
        {
            get
            {
                // For a LIST, the count is its number of direct children, not the total number of
                // nodes beneath it.
                if (this.Format == eSECS_FORMAT.LIST)
                {
                    return this.mChilds.Count;
                }
                else if (this.Value == null)
                {
                    return 0;
                }
                else if (this.Format == eSECS_FORMAT.ASCII || this.Format == eSECS_FORMAT.JIS8 || this.Format == eSECS_FORMAT.CHAR2)
                {
                    // Text formats count the characters of the stored string, including any ASCII
                    // padding spaces, not payload bytes.
                    return ((string)this.Value).Length;
                }
                else
                {
                    // Numeric arrays report their element count; a scalar counts as one.
                    if (this.IsArray)
                    {
                        Array arr = (Array)this.Value;
                        return arr.Length;
                    }
                    else
                    {
                        return 1;
                    }
                }

            }//get
        }
        /// <summary>
        /// 長度
        /// </summary>
        public int Length
        {
            get { return this.mLegth; }
            set { this.mLegth = value; }
        }

        /// <summary>
        /// Builds a header followed by a body, recursing into LIST children so the whole subtree
        /// comes out depth-first in child order.
        /// </summary>
        internal byte[] GetEncodedBytes()
        {
            byte first;
            int data_length;
            var buf = new Queue<byte>();
            // A LIST header carries the child count, not a byte count. Its first byte holds only
            // the number of length bytes, which is 1 to 3.
            if (this.Format == eSECS_FORMAT.LIST)
            {
                data_length = this.mChilds.Count;

                // The length uses the fewest bytes that fit, written most significant first: 5
                // children give 01 05, and 300 children give 02 01 2C.
                if (data_length < 256)
                {
                    first = 1;
                    buf.Enqueue(first);
                    byte dl1 = (byte)(data_length & 0xFF);
                    buf.Enqueue(dl1);
                }
                else if (data_length < 65536)
                {
                    first = 2;
                    buf.Enqueue(first);
                    var dl = (ushort)(data_length & 0xFFFF);
                    buf.Enqueue((byte)((dl >> 8) & 0xFF));
                    buf.Enqueue((byte)((dl) & 0xFF));
                }
                else
                {
                    first = 3;
                    buf.Enqueue(first);
                    buf.Enqueue((byte)((data_length >> 16) & 0xFF));
                    buf.Enqueue((byte)(((data_length & 0xFFFF) >> 8) & 0xFF));
                    buf.Enqueue((byte)((data_length) & 0xFF));
                }


                for (int i = 0; i < data_length; i++)
                {
                    var item = this.mChilds[i];

                    var b2 = item.GetEncodedBytes();
                    foreach (var tp in b2)
                    {
                        buf.Enqueue(tp);
                    }
                }
            }
            else
            {
                if (this.Value != null)
                {
                    data_length = this.mByte.Length;

                    // For a leaf, the header byte is the format value shifted left two bits, with
                    // the low two bits holding the number of length bytes; the length counts
                    // payload bytes. Example: a 300-byte payload gives low bits 2 and length bytes
                    // 01 2C.
                    if (data_length < 256)
                    {
                        first = (byte)(((byte)this.Format << 2) | 0x01);
                        buf.Enqueue(first);
                        var dl = (byte)(data_length & 0xFF);
                        buf.Enqueue(dl);
                    }
                    else if (data_length < 65536)
                    {
                        first = (byte)(((byte)this.Format << 2) | 0x02);
                        buf.Enqueue(first);
                        var dl = (ushort)(data_length & 0xFFFF);
                        buf.Enqueue((byte)((dl >> 8) & 0xFF));
                        buf.Enqueue((byte)((dl) & 0xFF));
                    }
                    else
                    {
                        first = (byte)(((byte)this.Format << 2) | 0x03);
                        buf.Enqueue(first);
                        buf.Enqueue((byte)((data_length >> 16) & 0xFF));
                        buf.Enqueue((byte)(((data_length & 0xFFFF) >> 8) & 0xFF));
                        buf.Enqueue((byte)((data_length) & 0xFF));
                    }

                    // The body is the stored payload copied byte for byte; nothing is encoded
                    // again here.
                    for (int i = 0; i < data_length; i++)
                    {
                        buf.Enqueue(this.mByte[i] );
                    }
                }
                else
                {
                    // A leaf with no value is still written, as a header with one length byte of
                    // zero.
                    first = (byte)(((byte)this.Format << 2) | 0x01);
                    buf.Enqueue(first);
                    buf.Enqueue((byte)0);
                }
            }

            return buf.ToArray();
        }

        /// <summary>
        /// Is Array?
        /// </summary>
        public bool IsArray
        {
            get { return this.mIsArray; }
        }

        /// <summary>
        /// IsEmpty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A LIST is empty when it has no children. A leaf is empty only when Value is
                // null, so an empty string or a zero-length array counts as not empty.
                if (this.Format == eSECS_FORMAT.LIST)
                {
                    return this.mChilds.Count == 0;
                }
                else 
                    return this.Value == null;
            }
        }
        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // A LIST node renders as empty text; its children are not included.
            if (this.Format == eSECS_FORMAT.LIST)
            {
                return "";
            }

            // Each case casts Value to the exact type its setter stores, wraps a scalar into a
            // one-element array, and passes it to the matching SecsMessageFormatter method. A
            // format with no case yields "".
            switch (this.Format)
            {
                case eSECS_FORMAT.ASCII:
                case eSECS_FORMAT.JIS8:
                case eSECS_FORMAT.CHAR2:
                    string v = "";
                    if (!this.IsEmpty)
                    {
                        v = (string)this.Value;
                    }
                    sb.Append(v);
                    break;
                case eSECS_FORMAT.U4:
                    if (!this.IsEmpty)
                    {
                        uint[] value;
                        if (IsArray)
                        {
                            value = (uint[])this.Value;
                        }
                        else
                        {
                            value = new uint[1];
                            value[0] = (uint)this.Value;
                        }
                        string result = SecsMessageFormatter.UIntArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.U2:
                    if (!this.IsEmpty)
                    {
                        ushort[] value;
                        if (IsArray)
                        {
                            value = (ushort[])this.Value;
                        }
                        else
                        {
                            value = new ushort[1];
                            value[0] = (ushort)this.Value;
                        }
                        string result = SecsMessageFormatter.UShortArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.BINARY:
                    if (!this.IsEmpty)
                    {
                        byte[] value;
                        if (IsArray)
                        {
                            value = (byte[])this.Value;
                        }
                        else
                        {
                            value = new byte[1];
                            value[0] = (byte)this.Value;
                        }
                        // Binary is rendered as hex, while U1, which also stores bytes, goes
                        // through ByteArrayToText.
                        string result = SecsMessageFormatter.BinaryToHex(value);
                        sb.Append(result);
                    }
                    else
                    {
                        sb.Append("");
                    }
                    break;
                case eSECS_FORMAT.BOOLEAN:
                    if (!this.IsEmpty)
                    {
                        bool[] value;
                        if (IsArray)
                        {
                            value = (bool[])this.Value;
                        }
                        else
                        {
                            value = new bool[1];
                            value[0] = (bool)this.Value;
                        }
                        string result = SecsMessageFormatter.BoolArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.F4:
                    if (!this.IsEmpty)
                    {
                        float[] value;
                        if (IsArray)
                        {
                            value = (float[])this.Value;
                        }
                        else
                        {
                            value = new float[1];
                            value[0] = (float)this.Value;
                        }
                        string result = SecsMessageFormatter.FloatArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.F8:
                    if (!this.IsEmpty)
                    {
                        double[] value;
                        if (IsArray)
                        {
                            value = (double[])this.Value;
                        }
                        else
                        {
                            value = new double[1];
                            value[0] = (double)this.Value;
                        }
                        string result = SecsMessageFormatter.DoubleArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.I1:
                    if (!this.IsEmpty)
                    {
                        sbyte[] value;
                        if (IsArray)
                        {
                            value = (sbyte[])this.Value;
                        }
                        else
                        {
                            value = new sbyte[1];
                            value[0] = (sbyte)this.Value;
                        }
                        string result = SecsMessageFormatter.SByteArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.I2:
                    if (!this.IsEmpty)
                    {
                        short[] value;
                        if (IsArray)
                        {
                            value = (short[])this.Value;
                        }
                        else
                        {
                            value = new short[1];
                            value[0] = (short)this.Value;
                        }
                        string result = SecsMessageFormatter.ShortArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.I4:
                    if (!this.IsEmpty)
                    {
                        int[] value;
                        if (IsArray)
                        {
                            value = (int[])this.Value;
                        }
                        else
                        {
                            value = new int[1];
                            value[0] = (int)this.Value;
                        }
                        string result = SecsMessageFormatter.IntArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.I8:
                    if (!this.IsEmpty)
                    {
                        long[] value;
                        if (IsArray)
                        {
                            value = (long[])this.Value;
                        }
                        else
                        {
                            value = new long[1];
                            value[0] = (long)this.Value;
                        }
                        string result = SecsMessageFormatter.LongArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.U1:
                    if (!this.IsEmpty)
                    {
                        byte[] value;
                        if (IsArray)
                        {
                            value = (byte[])this.Value;
                        }
                        else
                        {
                            value = new byte[1];
                            value[0] = (byte)this.Value;
                        }
                        string result = SecsMessageFormatter.ByteArrayToText(value);
                        sb.Append(result);
                    }
                    break;
                case eSECS_FORMAT.U8:
                    if (!this.IsEmpty)
                    {
                        ulong[] value;
                        if (IsArray)
                        {
                            value = (ulong[])this.Value;
                        }
                        else
                        {
                            value = new ulong[1];
                            value[0] = (ulong)this.Value;
                        }
                        string result = SecsMessageFormatter.ULongArrayToText(value);
                        sb.Append(result);
                    }
                    break;
            }

            return sb.ToString();

        }//ToString

    }//class
}
