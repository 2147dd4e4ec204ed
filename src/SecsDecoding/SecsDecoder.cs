/*
 * Turns raw SECS bytes into SECSMessage headers and SECSItem trees. ParseHeader reads fixed header
 * offsets and touches no fields, while Decode stores the item bytes and a read position that every
 * reader advances, so one Decode call consumes one top-level item with its contents and ignores
 * any bytes after it. Each item begins with a format byte whose upper six bits select the format
 * and whose lower two bits say how many length bytes follow. ReadLength turns those bytes into a
 * count that the typed readers pass to ReadRaw as a byte count. Nested lists are tracked with
 * explicit stacks.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using ElementNames;
using DataConversion;
using Ralvelix.RenraTec;
using Licensing;
using LicenseSupport;

namespace SecsDecoding
{
	/// <summary>
	/// The attribute names the provider that LicenseManager.Validate consults in the static
	/// constructor, before any decoding can run.
	/// </summary>
	[LicenseProvider(typeof(LicenseKeyProvider))]
	internal class SecsDecoder
	{
		/// <summary>
		/// Needs at least ten bytes, or indexing throws IndexOutOfRangeException. Bytes 4 and 5 are
		/// not read here.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SECSMessage ParseHeader(byte[] header)
		{
			SECSMessage message = new SECSMessage("", "");
			// Bytes 0–1 carry the device id, which goes through ToIntegerValue and a cast to short
			// before DecodeSignFlippedInt16.
			byte[] deviceIdBytes = new byte[2];
			deviceIdBytes[0] = header[0];
			deviceIdBytes[1] = header[1];
			// Bytes 6–9 are taken as one 32-bit system-bytes value.
			byte[] systemBytes = new byte[4];
			systemBytes[0] = header[6];
			systemBytes[1] = header[7];
			systemBytes[2] = header[8];
			systemBytes[3] = header[9];
			message.SystemBytes = ByteArrayDecoder.ToUInt32Value(systemBytes);
			message.SetDeviceId(ByteArrayDecoder.DecodeSignFlippedInt16((short)ByteArrayDecoder.ToIntegerValue(deviceIdBytes)));
			// Masking with byte.MaxValue keeps the same value as an int, from 0 to 255.
			message.Stream = header[2] & byte.MaxValue;
			int stream = message.Stream;
			// The top bit of byte 2 is the W bit. For example, 0x81 (129) gives stream 1 with WBit
			// true, while 0x01 gives stream 1 and leaves WBit as the constructor set it.
			if (stream >= 128)
			{
				message.Stream = stream - 128;
				message.WBit = true;
			}
			// Byte 3 is the function number, taken whole with no bit split.
			message.Function = header[3] & byte.MaxValue;
			return message;
		}

		/// <summary>
		/// Resets the shared position so each call starts at index 0 of the new data. An empty
		/// array returns null, and a null array throws when Length is read.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SECSItem Decode(byte[] data)
		{
			this.position = 0;
			this.buffer = data;
			SECSItem result;
			if (this.buffer.Length != 0)
			{
				byte b = this.buffer[this.position];
				this.position++;
				// Example: a format byte 0x41 (65) gives format code 65 >> 2 = 16 and 65 & 3 = 1
				// length byte.
				int formatCode = b >> 2;
				int lengthBytes = b & 3;
				result = this.DecodeItem((eSECS_FORMAT)formatCode, lengthBytes);
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Like the other numeric readers below, it takes a byte count rather than an element
		/// count. It reads that many bytes through ReadRaw and converts them with ByteArrayDecoder,
		/// returning null instead of throwing when either step fails.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private sbyte[] ReadSBytes(int length)
		{
			sbyte[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToSByteArray(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private short[] ReadInt16s(int length)
		{
			short[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToInt16Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private int[] ReadInt32s(int length)
		{
			int[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToInt32Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private long[] ReadInt64s(int length)
		{
			long[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToInt64Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Returns a fresh copy from DuplicateBytes, so the item never shares memory with the input
		/// buffer.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] ReadBytes(int length)
		{
			byte[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.DuplicateBytes(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ushort[] ReadUInt16s(int length)
		{
			ushort[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToUInt16Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint[] ReadUInt32s(int length)
		{
			uint[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToUInt32Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ulong[] ReadUInt64s(int length)
		{
			ulong[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToUInt64Array(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private float[] ReadSingles(int length)
		{
			float[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToSingleArray(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private double[] ReadDoubles(int length)
		{
			double[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToDoubleArray(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool[] ReadBooleans(int length)
		{
			bool[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.ToBoolArray(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// The bytes are handed to DecodeCString, and a failure yields null like the numeric
		/// readers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadAscii(int length)
		{
			string result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.DecodeCString(bytes);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Unlike the numeric readers, any failure, including ReadRaw's range check, propagates to
		/// the caller instead of becoming null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] ReadBinary(int length)
		{
			byte[] result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				result = ByteArrayDecoder.CloneBytes(bytes);
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		/// <summary>
		/// Decodes with code page 950 and has no handler, so a short buffer or an unavailable
		/// encoding throws straight to the caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadChar2(int length)
		{
			byte[] bytes = this.ReadRaw(length);
			string result = Encoding.GetEncoding(950).GetString(bytes);
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadUnicode(int length)
		{
			string result;
			try
			{
				byte[] bytes = this.ReadRaw(length);
				// JIS-8 text is one byte per character; code page 932 reads it, as SECSItem writes it.
				result = Encoding.GetEncoding(932).GetString(bytes);
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private SECSItem CreateItem(eSECS_FORMAT format, int lengthBytes)
		{
			int length = this.ReadLength(lengthBytes);
			SECSItem secsitem = new SECSItem(format);
			switch (format)
			{
			case eSECS_FORMAT.LIST:
				secsitem.Name = SecsDecoder.ListItemName;
				secsitem.SetedItemCount = length;
				break;
			case eSECS_FORMAT.I1:
			{
				sbyte[] values = this.ReadSBytes(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I2:
			{
				short[] values = this.ReadInt16s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I4:
			{
				int[] values = this.ReadInt32s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I8:
			{
				long[] values = this.ReadInt64s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U1:
			{
				byte[] values = this.ReadBytes(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U2:
			{
				ushort[] values = this.ReadUInt16s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U4:
			{
				uint[] values = this.ReadUInt32s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U8:
			{
				ulong[] values = this.ReadUInt64s(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.F4:
			{
				float[] values = this.ReadSingles(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.F8:
			{
				double[] values = this.ReadDoubles(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.BOOLEAN:
			{
				bool[] values = this.ReadBooleans(length);
				if (values.Length > 1)
				{
					secsitem.Value = values;
				}
				else
				{
					if (values.Length == 1)
					{
						secsitem.Value = values[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.ASCII:
			{
				string value = this.ReadAscii(length);
				secsitem.Length = length;
				secsitem.Value = value;
				break;
			}
			case eSECS_FORMAT.BINARY:
			{
				byte[] value = this.ReadBinary(length);
				secsitem.Value = value;
				break;
			}
			case eSECS_FORMAT.CHAR2:
			{
				string value = this.ReadChar2(length);
				secsitem.Value = value;
				break;
			}
			case eSECS_FORMAT.JIS8:
				secsitem.Value = this.ReadUnicode(length);
				break;
			default:
				throw new Exception("계산되지 않은 포맷이 옴 - 프로토콜 버전을 확인하시오...");
			}
			return secsitem;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private SECSItem DecodeIterative(eSECS_FORMAT format, int lengthBytes)
		{
			SECSItem root = null;
			int end = this.buffer.Length;
			eSECS_FORMAT itemFormat = format;
			int itemLengthBytes = lengthBytes;
			Stack stack = new Stack();
			int itemCount = 0;
			while (this.position < end)
			{
				SECSItem parent = null;
				if (stack.Count > 0)
				{
					parent = stack.Peek() as SECSItem;
					byte b = this.buffer[this.position];
					this.position++;
					int formatCode = b >> 2;
					itemFormat = (eSECS_FORMAT)formatCode;
					itemLengthBytes = b & 3;
				}
				SECSItem item = this.CreateItem(itemFormat, itemLengthBytes);
				itemCount++;
				if (root == null)
				{
					root = item;
				}
				if (itemFormat == eSECS_FORMAT.LIST)
				{
					stack.Push(item);
				}
				if (parent != null)
				{
					item.Parent = parent;
					if (parent.ItemCount == parent.SetedItemCount)
					{
						stack.Pop();
					}
				}
			}
			return root;
		}

		/// <summary>
		/// Reads one item at the current position. A list's length field is an item count; the
		/// lists inside it are followed with two parallel stacks instead of recursion. Each
		/// non-list child makes one recursive call that lands in the scalar branch, so the call
		/// depth stays at two however deeply lists nest.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private SECSItem DecodeItem(eSECS_FORMAT format, int lengthBytes)
		{
			int length = this.ReadLength(lengthBytes);
			SECSItem secsitem = new SECSItem(format);
			if (format == eSECS_FORMAT.LIST)
			{
				secsitem.Name = SecsDecoder.ListItemName;
				// parents holds the enclosing lists and counts holds how many items each still
				// owed when it was suspended; the two are always pushed and popped together.
				Stack parents = new Stack();
				Stack counts = new Stack();
				SECSItem list = secsitem;
				// Number of items still to read for the list in progress; it starts as the root
				// list's count.
				int remaining = length;
				for (;;)
				{
					// Unwinds every list that is complete. Trace for L[2]{A, L[1]{B}}: after A,
					// remaining is 1; reading L[1] drops it to 0, pushes root with 0 and switches
					// to the child with remaining 1; B brings that to 0; this loop then pops root,
					// links the child to it and restores 0, and the next check exits.
					while (remaining == 0 && parents.Count > 0)
					{
						SECSItem parent = (SECSItem)parents.Pop();
						list.Parent = parent;
						list = parent;
						remaining = (int)counts.Pop();
					}
					// Reached only with an empty stack, so the root list is finished. An empty
					// root list (count 0) breaks out at once with no children.
					if (remaining == 0)
					{
						break;
					}
					// Decrementing before the read means a nested list counts as one item of its
					// parent, and the value saved on the stack excludes it.
					remaining--;
					// If a list's count promises more items than the data holds, indexing past the
					// end throws IndexOutOfRangeException here.
					byte b = this.buffer[this.position];
					this.position++;
					int childFormat = b >> 2;
					int childLengthBytes = b & 3;
					if ((eSECS_FORMAT)childFormat == eSECS_FORMAT.LIST)
					{
						// A nested list has no value bytes; only its item count is read, and it
						// becomes the current list.
						int count = this.ReadLength(childLengthBytes);
						SECSItem child = new SECSItem(eSECS_FORMAT.LIST);
						child.Name = SecsDecoder.ListItemName;
						// The parent and its outstanding count are saved so the loop above can
						// resume the parent once this list's count reaches zero.
						parents.Push(list);
						counts.Push(remaining);
						list = child;
						remaining = count;
					}
					else
					{
						// The child is attached to the innermost open list. A nested list is
						// linked to its parent only after its own items are read, but still before
						// the parent's next item.
						SECSItem item = this.DecodeItem((eSECS_FORMAT)childFormat, childLengthBytes);
						item.Parent = list;
					}
				}
			}
			else
			{
				// For every array format, more than one decoded element is stored as an array and
				// exactly one is stored as the bare element: an I4 whose bytes yield one int
				// stores that int, not a one-element array. Zero elements leave Value unset.
				switch (format)
				{
				case eSECS_FORMAT.I1:
				{
					sbyte[] values = this.ReadSBytes(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I2:
				{
					short[] values = this.ReadInt16s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I4:
				{
					int[] values = this.ReadInt32s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I8:
				{
					long[] values = this.ReadInt64s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U1:
				{
					byte[] values = this.ReadBytes(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U2:
				{
					ushort[] values = this.ReadUInt16s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U4:
				{
					uint[] values = this.ReadUInt32s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U8:
				{
					ulong[] values = this.ReadUInt64s(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.F4:
				{
					float[] values = this.ReadSingles(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.F8:
				{
					double[] values = this.ReadDoubles(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.BOOLEAN:
				{
					bool[] values = this.ReadBooleans(length);
					if (values.Length > 1)
					{
						secsitem.Value = values;
					}
					else
					{
						if (values.Length == 1)
						{
							secsitem.Value = values[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.ASCII:
				{
					// ASCII is the only format that also records the byte count in Length.
					string value = this.ReadAscii(length);
					secsitem.Length = length;
					secsitem.Value = value;
					break;
				}
				// Binary data is stored as the whole array, even when it holds one byte or none,
				// unlike U1.
				case eSECS_FORMAT.BINARY:
				{
					byte[] value = this.ReadBinary(length);
					secsitem.Value = value;
					break;
				}
				case eSECS_FORMAT.CHAR2:
				{
					string value = this.ReadChar2(length);
					secsitem.Value = value;
					break;
				}
				case eSECS_FORMAT.JIS8:
					secsitem.Value = this.ReadUnicode(length);
					break;
				// Any format code not listed throws a plain Exception, which aborts the whole
				// decode, including every enclosing list.
				default:
					throw new Exception("계산되지 않은 포맷이 옴 - 프로토콜 버전을 확인하시오...");
				}
			}
			return secsitem;
		}

		/// <summary>
		/// The position moves only after the range check passes, so a failed read leaves it
		/// unchanged. Example: with a 10-byte buffer at position 7, a request for 4 bytes fails
		/// because only 3 remain.
		/// </summary>
		private byte[] ReadRaw(int length)
		{
			if (length < 0 || length > this.buffer.Length - this.position)
			{
				throw new ArgumentOutOfRangeException("length");
			}
			byte[] bytes = new byte[length];
			Array.Copy(this.buffer, this.position, bytes, 0, bytes.Length);
			this.position += length;
			return bytes;
		}

		/// <summary>
		/// Reads lengthBytes bytes at the current position and advances past them. Array.Copy
		/// throws ArgumentException if the buffer runs short.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int ReadLength(int lengthBytes)
		{
			byte[] bytes = new byte[lengthBytes];
			Array.Copy(this.buffer, this.position, bytes, 0, bytes.Length);
			this.position += lengthBytes;
			int result;
			// One or three bytes go straight to ToIntegerValue.
			if (lengthBytes == 1 || lengthBytes == 3)
			{
				result = (int)ByteArrayDecoder.ToIntegerValue(bytes);
			}
			else
			{
				// Any other count is treated as two bytes and laid out as {0, 0, b0, b1} for a
				// four-byte conversion. A count of 0 has no bytes[0] and throws here.
				byte[] padded = new byte[]
				{
					0,
					0,
					bytes[0],
					bytes[1]
				};
				int num = (int)ByteArrayDecoder.ToIntegerValue(padded);
				result = num;
			}
			return result;
		}

		/// <summary>
		/// Starts with no buffer; the private readers work only after Decode has set one, while
		/// ParseHeader needs none.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SecsDecoder()
		{
			this.buffer = null;
			this.position = 0;
		}

		/// <summary>
		/// Validation runs before ListItemName is set, so a failed license check leaves the name
		/// unset and the type unusable.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static SecsDecoder()
		{
			LicenseManager.Validate(typeof(SecsDecoder));
			// This is the same text FormatCodes maps to code 0; every list item, root or nested,
			// receives it as its Name.
			SecsDecoder.ListItemName = "S3.2NormalMode.";
		}

		/// <summary>
		/// The input of the current Decode call, replaced on each call.
		/// </summary>
		private byte[] buffer;

		/// <summary>
		/// Index of the next unread byte, advanced by ReadRaw and ReadLength and reset by Decode.
		/// Because this state lives on the instance, calls on one decoder must not overlap.
		/// </summary>
		private int position;

		private static string ListItemName;
	}
}
