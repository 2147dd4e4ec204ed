/*
 * Renders a SECS message as one line of bracketed text. FormatMessage writes the header and hands
 * the root item to FormatItem. FormatItem recurses through lists, and for each scalar format it
 * wraps a lone value in a one-element array so an array-to-text helper can join the values with
 * spaces. Item names are shown only for ASCII items, through AppendItemName. No state is kept
 * between calls, and as in ArrayStringParser, instances and the type pass through startup and
 * license steps.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Ralvelix.RenraTec;
using App.Startup;
using HexEncoding;
using LicenseSupport;



namespace Conversion
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    class SecsMessageFormatter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
		internal static string BinaryToHex(byte[] values)
        {
			// Binary items are rendered by HexEncoder.ToLowerHex, while U1 items, which also hold
			// byte[], go through ByteArrayToText's decimal text.
			return HexEncoder.ToLowerHex(values);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ByteArrayToText(byte[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				// Each value is followed by one space, and the final Trim drops the last one, so
				// {1, 2, 3} gives "1 2 3" and an empty array gives an empty string.
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string UShortArrayToText(ushort[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string UIntArrayToText(uint[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ULongArrayToText(ulong[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string SByteArrayToText(sbyte[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
	
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ShortArrayToText(short[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string IntArrayToText(int[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int  i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string LongArrayToText(long[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string BoolArrayToText(bool[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				if (values[i])
				{
					// Each flag is padded on both sides, so {true, false} becomes " ON  OFF " and,
					// after Trim, "ON  OFF" with two spaces between; ParseBoolArray reads this
					// back because it drops empty entries.
					builder.Append(" ON ");
				}
				else
				{
					builder.Append(" OFF ");
				}
			}
			text = builder.ToString().Trim();
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string FloatArrayToText(float[] values)
        {
			String text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i<values.Length;
			 i++)
			{
				// Append(float) formats with the current culture, so the decimal separator in the
				// output follows the thread's culture.
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string DoubleArrayToText(double[] values)
        {
			string text;
			var builder = new StringBuilder();
			for (int i = 0;
			 i < values.Length;
			 i++)
			{
				// Doubles are formatted with the current culture as well.
				builder.Append(values[i]);
				builder.Append(" ");
			}
			text = builder.ToString().Trim();
			return text;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AppendItemName(SECSItem item, StringBuilder builder)
        {
			
			// A null item or an unnamed one adds nothing; a name "PPID" adds " ( 'PPID' ) " with
			// its own surrounding spaces.
			if (item != null && !String.IsNullOrEmpty(item.Name))
			{
				builder.Append(String.Format(" ( '{0}' ) ", item.Name));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string FormatItem(int depth, SECSItem item)
        {
            StringBuilder text = new StringBuilder();
			// Indentation is one space per nesting level and comes before any branch runs, so a
			// format no branch handles, or an empty item of most scalar formats, renders as these
			// spaces alone.
			for (int t = 0; t < depth; t++)
			{
				text.Append(" ");
			}
			eSECS_FORMAT format = item.Format;
			if (format == eSECS_FORMAT.LIST)
			{
				text.Append(" <L [");
				text.Append(item.ItemCount);
				text.Append("]{");
				int count = item.ItemCount;
				
				if (count > 0)
				{
					for (int i = 0; i < count; i++)
					{
						// Children are fetched by 1-based index, each one level deeper. A list
						// holding one U4 of 5 at depth 0 renders as " <L [1]{  <U4 [1]5 . >} . >".
						text.Append(FormatItem(depth + 1, item.Item(i + 1)));
					}
				}
				// The closing brace gets the same indentation as the line that opened this list.
				for (int j = 0; j < depth; j++)
				{
					text.Append(" ");
				}
				text.Append("} . >");
			}
			else if (format == eSECS_FORMAT.ASCII)
			{
				// An empty ASCII item still renders, with length 0 and a pair of empty quotes.
				string asciiText = "";
				if (!item.IsEmpty)
				{
					asciiText = (string)item.Value;
				}
				text.Append(" <A [");
				// The bracketed number here is the string's character count.
				text.Append(asciiText.Length);
				text.Append("]");
				// ASCII is the only branch that shows the item name; named items of other formats
				// render without it.
				AppendItemName(item, text);
				text.Append(" '");
				text.Append(asciiText);
				text.Append("' . >");
			}
			else if (format == eSECS_FORMAT.U4)
			{
				if (!item.IsEmpty)
				{
					uint[] u4Values;
					if (item.IsArray)
					{
						// The array cast needs Value to hold exactly a uint[]; any other array
						// type throws InvalidCastException.
						u4Values = (uint[])item.Value;
					}
					else
					{
						u4Values = new uint[1];
						// Unboxing requires the boxed value to be exactly a uint, so a boxed int
						// throws InvalidCastException here even when its value fits; the same
						// holds in each scalar branch below.
						u4Values[0] = (uint)item.Value;
					}
					string u4Text = UIntArrayToText(u4Values);
					text.Append(" <U4 [");
					text.Append(u4Values.Length);
					text.Append("]");
					// No separator is written between ']' and the values, so values 1 and 2 give "
					// <U4 [2]1 2 . >".
					text.Append(u4Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.U2)
			{
				if (!item.IsEmpty)
				{
					ushort[] u2Values;
					if (item.IsArray)
					{
						u2Values = (ushort[])item.Value;
					}
					else
					{
						u2Values = new ushort[1];
						u2Values[0] = (ushort)item.Value;
					}
					string u2Text = UShortArrayToText(u2Values);
					text.Append(" <U2 [");
					text.Append(u2Values.Length);
					text.Append("]");
					text.Append(u2Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.BINARY)
			{
				if (!item.IsEmpty)
				{
					byte[] binaryValues;
					if (item.IsArray)
					{
						binaryValues = (byte[])item.Value;
					}
					else
					{
						binaryValues = new byte[1];
						binaryValues[0] = (byte)item.Value;
					}
					string binaryText = BinaryToHex(binaryValues);
					text.Append(" <B [");
					text.Append(binaryValues.Length);
					// Unlike the numeric branches, the B line leaves a space after ']' before the
					// hex text.
					text.Append("] ");
					text.Append(binaryText);
					text.Append(" . >");
				}
				else
				{
					// Only BINARY writes a marker for an empty item; the other scalar formats
					// write nothing beyond the indentation.
					text.Append(" <B [0]. >");
				}
			}
			else if (format == eSECS_FORMAT.BOOLEAN)
			{
				if (!item.IsEmpty)
				{
					bool[] boolValues;
					if (item.IsArray)
					{
						boolValues = (bool[])item.Value;
					}
					else
					{
						boolValues = new bool[1];
						boolValues[0] = (bool)item.Value;
					}
					string boolText = BoolArrayToText(boolValues);
					text.Append(" <BOOL [");
					text.Append(boolValues.Length);
					text.Append("]");
					text.Append(boolText);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.F4)
			{
				if (!item.IsEmpty)
				{
					float[] f4Values;
					if (item.IsArray)
					{
						f4Values = (float[])item.Value;
					}
					else
					{
						f4Values = new float[1];
						f4Values[0] = (float)item.Value;
					}
					string f4Text = FloatArrayToText(f4Values);
					text.Append(" <F4 [");
					text.Append(f4Values.Length);
					text.Append("]");
					text.Append(f4Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.F8)
			{
				if (!item.IsEmpty)
				{
					double[] f8Values;
					if (item.IsArray)
					{
						f8Values = (double[])item.Value;

                    }
                    else
					{
						f8Values = new double[1];
						f8Values[0] = (double)item.Value;
					}
					string f8Text = DoubleArrayToText(f8Values);
					text.Append(" <F8 [");
					text.Append(f8Values.Length);
					text.Append("]");
					text.Append(f8Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.I1)
			{
				if (!item.IsEmpty)
				{
					sbyte[] i1Values;
					if (item.IsArray)
					{
						i1Values = (sbyte[])item.Value;
					}
					else
					{
						i1Values = new sbyte[1];
						i1Values[0] = (sbyte)item.Value;
					}
					string i1Text = SByteArrayToText(i1Values);
					text.Append(" <I1 [");
					text.Append(i1Values.Length);
					text.Append("]");
					text.Append(i1Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.I2)
			{
				if (!item.IsEmpty)
				{
					short[] i2Values;
					if (item.IsArray)
					{
						i2Values = (short[])item.Value;
					}
					else
					{
						i2Values = new short[1];
						i2Values[0] = (short)item.Value;
					}
					string i2Text = ShortArrayToText(i2Values);
					text.Append(" <I2 [");
					text.Append(i2Values.Length);
					text.Append("]");
					text.Append(i2Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.I4)
			{
				if (!item.IsEmpty)
				{
					int[] i4Values;
					if (item.IsArray)
					{
						i4Values = (int[])item.Value;
					}
					else
					{
						i4Values = new int[1];
						i4Values[0] = (int)item.Value;
					}
					string i4Text = IntArrayToText(i4Values);
					text.Append(" <I4 [");
					text.Append(i4Values.Length);
					text.Append("]");
					text.Append(i4Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.I8)
			{
				if (!item.IsEmpty)
				{
					long[] i8Values;
					if (item.IsArray)
					{
						i8Values = (long[])item.Value;
					}
					else
					{
						i8Values = new long[1];
						i8Values[0] = (long)item.Value;
					}
					string i8Text = LongArrayToText(i8Values);
					text.Append(" <I8 [");
					text.Append(i8Values.Length);
					text.Append("]");
					text.Append(i8Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.U1)
			{
				if (!item.IsEmpty)
				{
					byte[] u1Values;
					if (item.IsArray)
					{
						u1Values = (byte[])item.Value;
					}
					else
					{
						u1Values = new byte[1];
						u1Values[0] = (byte)item.Value;
					}
					// U1 shares byte[] with BINARY but goes through decimal text, so a byte 255
					// shows as "255" here.
					string u1Text = ByteArrayToText(u1Values);
					text.Append(" <U1 [");
					text.Append(u1Values.Length);
					text.Append("]");
					text.Append(u1Text);
					text.Append(" . >");
				}
			}
			else if (format == eSECS_FORMAT.U8)
			{
				if (!item.IsEmpty)
				{
					ulong[] u8Values;
					if (item.IsArray)
					{
						u8Values = (ulong[])item.Value;
					}
					else
					{
						u8Values = new ulong[1];
						u8Values[0] = (ulong)item.Value;
					}
					string u8Text = ULongArrayToText(u8Values);
					text.Append(" <U8 [");
					text.Append(u8Values.Length);
					text.Append("]");
					text.Append(u8Text);
					text.Append(" . >");
				}
			}
			return text.ToString();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string FormatMessage(SECSMessage message)
        {
            StringBuilder text = new StringBuilder();
			// A message with stream 1, function 13, the wait bit set and system bytes 5 starts
			// "S1F13 W SBytes[5]=".
			text.AppendFormat("S{0}F{1}", message.Stream, message.Function);
			if (message.WBit)
			{
				text.Append(" W");
			}
			text.Append(" SBytes[");
			text.Append(message.SystemBytes);
			text.Append("]=");
			SECSItem root = message.Root;
			// Without a root item the text ends right after '=', with no trailing " .".
			if (root != null)
			{
				// The root starts at depth 0, so its text begins with only the single space each
				// branch writes.
				text.Append(FormatItem(0, root));
				text.Append(" .");
			}
			return text.ToString();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SecsMessageFormatter()
        {
			// Instance construction runs StartupHelper.Initialize after the static license check
			// has already passed.
			StartupHelper.Initialize();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static SecsMessageFormatter()
        {
			// Runs once, before the first use of the type. A LicenseException here surfaces as
			// TypeInitializationException on this and every later use, so none of the static
			// formatters can then be called.
			LicenseManager.Validate(typeof(SecsMessageFormatter));
        }
    }
}
