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
	[LicenseProvider(typeof(LicenseKeyProvider))]
	internal class SecsDecoder
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SECSMessage ParseHeader(byte[] e)
		{
			SECSMessage sECSMessage = new SECSMessage("", "");
			byte[] bytes = new byte[2];
			bytes[0] = e[0];
			bytes[1] = e[1];
			byte[] bytes2 = new byte[4];
			bytes2[0] = e[6];
			bytes2[1] = e[7];
			bytes2[2] = e[8];
			bytes2[3] = e[9];
			sECSMessage.SystemBytes = ByteArrayDecoder.ToUInt32Value(bytes2);
			sECSMessage.SetDeviceId(ByteArrayDecoder.DecodeSignFlippedInt16((short)ByteArrayDecoder.ToIntegerValue(bytes)));
			sECSMessage.Stream = (int)(e[2] & byte.MaxValue);
			int stream = sECSMessage.Stream;
			if (stream >= 128)
			{
				sECSMessage.Stream = stream - 128;
				sECSMessage.WBit = true;
			}
			sECSMessage.Function = (int)(e[3] & byte.MaxValue);
			return sECSMessage;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SECSItem Decode(byte[] e)
		{
			this.position = 0;
			this.buffer = e;
			SECSItem result;
			if (this.buffer.Length != 0)
			{
				byte b = this.buffer[this.position];
				this.position++;
				int num = (int)(b >> 2);
				int length = (int)(b & 3);
				result = this.DecodeItem((eSECS_FORMAT)num, length);
			}
			else
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private sbyte[] ReadSBytes(int e)
		{
			sbyte[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToSByteArray(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private short[] ReadInt16s(int e)
		{
			short[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToInt16Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private int[] ReadInt32s(int e)
		{
			int[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToInt32Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private long[] ReadInt64s(int e)
		{
			long[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToInt64Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] ReadBytes(int e)
		{
			byte[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.DuplicateBytes(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ushort[] ReadUInt16s(int e)
		{
			ushort[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToUInt16Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint[] ReadUInt32s(int e)
		{
			uint[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToUInt32Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ulong[] ReadUInt64s(int e)
		{
			ulong[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToUInt64Array(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private float[] ReadSingles(int e)
		{
			float[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToSingleArray(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private double[] ReadDoubles(int e)
		{
			double[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToDoubleArray(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool[] ReadBooleans(int e)
		{
			bool[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.ToBoolArray(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadAscii(int e)
		{
			string result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.DecodeCString(array);
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] ReadBinary(int e)
		{
			byte[] result;
			try
			{
				byte[] array = this.ReadRaw(e);
				result = ByteArrayDecoder.CloneBytes(array);
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadChar2(int e)
		{
			byte[] array = this.ReadRaw(e);
			string result = Encoding.GetEncoding(950).GetString(array);
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ReadUnicode(int e)
		{
			string result;
			try
			{
				byte[] array = this.ReadRaw(e);
				// JIS-8 text is one byte per character; code page 932 reads it, as SECSItem writes it.
				result = Encoding.GetEncoding(932).GetString(array);
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private SECSItem CreateItem(eSECS_FORMAT e, int o)
		{
			int length = this.ReadLength(o);
			SECSItem secsitem = new SECSItem(e);
			switch (e)
			{
			case eSECS_FORMAT.LIST:
				secsitem.Name = SecsDecoder.ListItemName;
				secsitem.SetedItemCount = length;
				break;
			case eSECS_FORMAT.I1:
			{
				sbyte[] array = this.ReadSBytes(length);
				bool flag = array.Length > 1;
				if (flag)
				{
					secsitem.Value = array;
				}
				else
				{
					bool flag2 = array.Length == 1;
					if (flag2)
					{
						secsitem.Value = array[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I2:
			{
				short[] array2 = this.ReadInt16s(length);
				bool flag3 = array2.Length > 1;
				if (flag3)
				{
					secsitem.Value = array2;
				}
				else
				{
					bool flag4 = array2.Length == 1;
					if (flag4)
					{
						secsitem.Value = array2[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I4:
			{
				int[] array3 = this.ReadInt32s(length);
				bool flag5 = array3.Length > 1;
				if (flag5)
				{
					secsitem.Value = array3;
				}
				else
				{
					bool flag6 = array3.Length == 1;
					if (flag6)
					{
						secsitem.Value = array3[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.I8:
			{
				long[] array4 = this.ReadInt64s(length);
				bool flag7 = array4.Length > 1;
				if (flag7)
				{
					secsitem.Value = array4;
				}
				else
				{
					bool flag8 = array4.Length == 1;
					if (flag8)
					{
						secsitem.Value = array4[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U1:
			{
				byte[] array5 = this.ReadBytes(length);
				bool flag9 = array5.Length > 1;
				if (flag9)
				{
					secsitem.Value = array5;
				}
				else
				{
					bool flag10 = array5.Length == 1;
					if (flag10)
					{
						secsitem.Value = array5[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U2:
			{
				ushort[] array6 = this.ReadUInt16s(length);
				bool flag11 = array6.Length > 1;
				if (flag11)
				{
					secsitem.Value = array6;
				}
				else
				{
					bool flag12 = array6.Length == 1;
					if (flag12)
					{
						secsitem.Value = array6[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U4:
			{
				uint[] array7 = this.ReadUInt32s(length);
				bool flag13 = array7.Length > 1;
				if (flag13)
				{
					secsitem.Value = array7;
				}
				else
				{
					bool flag14 = array7.Length == 1;
					if (flag14)
					{
						secsitem.Value = array7[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.U8:
			{
				ulong[] array8 = this.ReadUInt64s(length);
				bool flag15 = array8.Length > 1;
				if (flag15)
				{
					secsitem.Value = array8;
				}
				else
				{
					bool flag16 = array8.Length == 1;
					if (flag16)
					{
						secsitem.Value = array8[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.F4:
			{
				float[] array9 = this.ReadSingles(length);
				bool flag17 = array9.Length > 1;
				if (flag17)
				{
					secsitem.Value = array9;
				}
				else
				{
					bool flag18 = array9.Length == 1;
					if (flag18)
					{
						secsitem.Value = array9[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.F8:
			{
				double[] array10 = this.ReadDoubles(length);
				bool flag19 = array10.Length > 1;
				if (flag19)
				{
					secsitem.Value = array10;
				}
				else
				{
					bool flag20 = array10.Length == 1;
					if (flag20)
					{
						secsitem.Value = array10[0];
					}
				}
				break;
			}
			case eSECS_FORMAT.BOOLEAN:
			{
				bool[] array11 = this.ReadBooleans(length);
				bool flag21 = array11.Length > 1;
				if (flag21)
				{
					secsitem.Value = array11;
				}
				else
				{
					bool flag22 = array11.Length == 1;
					if (flag22)
					{
						secsitem.Value = array11[0];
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
				byte[] value2 = this.ReadBinary(length);
				secsitem.Value = value2;
				break;
			}
			case eSECS_FORMAT.CHAR2:
			{
				string value3 = this.ReadChar2(length);
				secsitem.Value = value3;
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
		private SECSItem DecodeIterative(eSECS_FORMAT e, int o)
		{
			SECSItem secsitem = null;
			int num = this.buffer.Length;
			eSECS_FORMAT _eSECS_FORMAT = e;
			int num2 = o;
			Stack stack = new Stack();
			int num3 = 0;
			while (this.position < num)
			{
				SECSItem secsitem2 = null;
				bool flag = stack.Count > 0;
				if (flag)
				{
					secsitem2 = (stack.Peek() as SECSItem);
					byte b = this.buffer[this.position];
					this.position++;
					int num4 = (int)(b >> 2);
					_eSECS_FORMAT = (eSECS_FORMAT)num4;
					num2 = (int)(b & 3);
				}
				SECSItem secsitem3 = this.CreateItem(_eSECS_FORMAT, num2);
				num3++;
				bool flag2 = secsitem == null;
				if (flag2)
				{
					secsitem = secsitem3;
				}
				bool flag3 = _eSECS_FORMAT == eSECS_FORMAT.LIST;
				if (flag3)
				{
					stack.Push(secsitem3);
				}
				bool flag4 = secsitem2 != null;
				if (flag4)
				{
					secsitem3.Parent = secsitem2;
					bool flag5 = secsitem2.ItemCount == secsitem2.SetedItemCount;
					if (flag5)
					{
						stack.Pop();
					}
				}
			}
			return secsitem;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private SECSItem DecodeItem(eSECS_FORMAT e, int o)
		{
			int length = this.ReadLength(o);
			SECSItem secsitem = new SECSItem(e);
			bool flag = e == eSECS_FORMAT.LIST;
			if (flag)
			{
				secsitem.Name = SecsDecoder.ListItemName;
				Stack parents = new Stack();
				Stack counts = new Stack();
				SECSItem list = secsitem;
				int remaining = length;
				for (;;)
				{
					while (remaining == 0 && parents.Count > 0)
					{
						SECSItem parent = (SECSItem)parents.Pop();
						list.Parent = parent;
						list = parent;
						remaining = (int)counts.Pop();
					}
					if (remaining == 0)
					{
						break;
					}
					remaining--;
					byte b = this.buffer[this.position];
					this.position++;
					int num = (int)(b >> 2);
					int length2 = (int)(b & 3);
					if ((eSECS_FORMAT)num == eSECS_FORMAT.LIST)
					{
						int count = this.ReadLength(length2);
						SECSItem child = new SECSItem(eSECS_FORMAT.LIST);
						child.Name = SecsDecoder.ListItemName;
						parents.Push(list);
						counts.Push(remaining);
						list = child;
						remaining = count;
					}
					else
					{
						SECSItem secsitem2 = this.DecodeItem((eSECS_FORMAT)num, length2);
						secsitem2.Parent = list;
					}
				}
			}
			else
			{
				switch (e)
				{
				case eSECS_FORMAT.I1:
				{
					sbyte[] array = this.ReadSBytes(length);
					bool flag9 = array.Length > 1;
					if (flag9)
					{
						secsitem.Value = array;
					}
					else
					{
						bool flag10 = array.Length == 1;
						if (flag10)
						{
							secsitem.Value = array[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I2:
				{
					short[] array2 = this.ReadInt16s(length);
					bool flag11 = array2.Length > 1;
					if (flag11)
					{
						secsitem.Value = array2;
					}
					else
					{
						bool flag12 = array2.Length == 1;
						if (flag12)
						{
							secsitem.Value = array2[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I4:
				{
					int[] array3 = this.ReadInt32s(length);
					bool flag13 = array3.Length > 1;
					if (flag13)
					{
						secsitem.Value = array3;
					}
					else
					{
						bool flag14 = array3.Length == 1;
						if (flag14)
						{
							secsitem.Value = array3[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.I8:
				{
					long[] array4 = this.ReadInt64s(length);
					bool flag15 = array4.Length > 1;
					if (flag15)
					{
						secsitem.Value = array4;
					}
					else
					{
						bool flag16 = array4.Length == 1;
						if (flag16)
						{
							secsitem.Value = array4[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U1:
				{
					byte[] array5 = this.ReadBytes(length);
					bool flag17 = array5.Length > 1;
					if (flag17)
					{
						secsitem.Value = array5;
					}
					else
					{
						bool flag18 = array5.Length == 1;
						if (flag18)
						{
							secsitem.Value = array5[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U2:
				{
					ushort[] array6 = this.ReadUInt16s(length);
					bool flag19 = array6.Length > 1;
					if (flag19)
					{
						secsitem.Value = array6;
					}
					else
					{
						bool flag20 = array6.Length == 1;
						if (flag20)
						{
							secsitem.Value = array6[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U4:
				{
					uint[] array7 = this.ReadUInt32s(length);
					bool flag21 = array7.Length > 1;
					if (flag21)
					{
						secsitem.Value = array7;
					}
					else
					{
						bool flag22 = array7.Length == 1;
						if (flag22)
						{
							secsitem.Value = array7[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.U8:
				{
					ulong[] array8 = this.ReadUInt64s(length);
					bool flag23 = array8.Length > 1;
					if (flag23)
					{
						secsitem.Value = array8;
					}
					else
					{
						bool flag24 = array8.Length == 1;
						if (flag24)
						{
							secsitem.Value = array8[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.F4:
				{
					float[] array9 = this.ReadSingles(length);
					bool flag25 = array9.Length > 1;
					if (flag25)
					{
						secsitem.Value = array9;
					}
					else
					{
						bool flag26 = array9.Length == 1;
						if (flag26)
						{
							secsitem.Value = array9[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.F8:
				{
					double[] array10 = this.ReadDoubles(length);
					bool flag27 = array10.Length > 1;
					if (flag27)
					{
						secsitem.Value = array10;
					}
					else
					{
						bool flag28 = array10.Length == 1;
						if (flag28)
						{
							secsitem.Value = array10[0];
						}
					}
					break;
				}
				case eSECS_FORMAT.BOOLEAN:
				{
					bool[] array11 = this.ReadBooleans(length);
					bool flag29 = array11.Length > 1;
					if (flag29)
					{
						secsitem.Value = array11;
					}
					else
					{
						bool flag30 = array11.Length == 1;
						if (flag30)
						{
							secsitem.Value = array11[0];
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
					byte[] value2 = this.ReadBinary(length);
					secsitem.Value = value2;
					break;
				}
				case eSECS_FORMAT.CHAR2:
				{
					string value3 = this.ReadChar2(length);
					secsitem.Value = value3;
					break;
				}
				case eSECS_FORMAT.JIS8:
					secsitem.Value = this.ReadUnicode(length);
					break;
				default:
					throw new Exception("계산되지 않은 포맷이 옴 - 프로토콜 버전을 확인하시오...");
				}
			}
			return secsitem;
		}

		private byte[] ReadRaw(int e)
		{
			if (e < 0 || e > this.buffer.Length - this.position)
			{
				throw new ArgumentOutOfRangeException("e");
			}
			byte[] array = new byte[e];
			Array.Copy(this.buffer, this.position, array, 0, array.Length);
			this.position += e;
			return array;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private int ReadLength(int e)
		{
			byte[] array = new byte[e];
			Array.Copy(this.buffer, this.position, array, 0, array.Length);
			this.position += e;
			int result;
			bool flag = e == 1 || e == 3;
			if (flag)
			{
				result = (int)ByteArrayDecoder.ToIntegerValue(array);
			}
			else
			{
				byte[] bytes = new byte[]
				{
					0,
					0,
					array[0],
					array[1]
				};
				int num = (int)ByteArrayDecoder.ToIntegerValue(bytes);
				result = num;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SecsDecoder()
		{
			this.buffer = null;
			this.position = 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static SecsDecoder()
		{
			LicenseManager.Validate(typeof(SecsDecoder));
			SecsDecoder.ListItemName = "S3.2NormalMode.";
		}

		private byte[] buffer;

		private int position;

		private static string ListItemName;
	}
}
