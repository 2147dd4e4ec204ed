/*
 * Turns a space-separated string of numbers or switch words into a typed array, with one static
 * method per element type. Every method splits on the space character only and drops empty
 * entries. Runs of spaces are therefore tolerated, but tabs or newlines stay inside a token and
 * make its parse throw, and an empty or all-space string yields an empty array. Each token goes
 * through its element type's own Parse, so one bad token throws and no partial array is returned.
 * Instances and the type itself pass through startup and license steps before use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.ComponentModel;
using App.Startup;
using LicenseSupport;



namespace ArrayParsing
{
    [LicenseProvider(typeof(LicenseKeyProvider))]
    class ArrayStringParser
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
		internal static byte[] ParseHexBytes(string text)
        {
		    // Splitting only on ' ' with RemoveEmptyEntries means "0A  ff" yields exactly two
		    // tokens, "0A" and "ff"; a null text throws before any parsing starts.
		    string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			byte[] r = new byte[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				// HexNumber accepts hex digits in either case without a "0x" prefix, so "ff" and
				// "FF" both give 255.
				uint t = uint.Parse(o[s], NumberStyles.HexNumber);
				// Under the default unchecked context the cast keeps only the low 8 bits: "1FF"
				// parses to 511 and is stored as 255.
				r[s] = (byte)t;
			}
			return r;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static byte[] ParseByteArray(string text)
        {
		    string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			byte[] r = new byte[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				// Tokens are read as decimal with the current culture; "300" parses fine and the
				// cast below keeps its low byte, 44.
				uint t = uint.Parse(o[s]);
				r[s] = (byte)t;
			}
			return r;
		
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort[] ParseUShortArray(string text)
        {
		    string[] o = text.Split(new char[] { ' ' },StringSplitOptions.RemoveEmptyEntries);
			ushort[] r = new ushort[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				uint t = uint.Parse(o[s]);
				// The cast truncates as in the byte case: 70000 is stored as 4464.
				r[s] = (ushort)t;
			}
			return r;
		
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint[] ParseUIntArray(string text)
        {
		    string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			uint[] r = new uint[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				uint t = uint.Parse(o[s]);
				r[s] = t;
			}
			return r;
		
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ulong[] ParseULongArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ulong[] r = new ulong[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				ulong t = ulong.Parse(o[s]);
				r[s] = t;
			}
			return r;

		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static sbyte[] ParseSByteArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            sbyte[] r = new sbyte[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				// Parsing as int lets a sign through, and the cast then wraps anything outside
				// -128..127, so "200" becomes -56.
				int t = int.Parse(o[s]);
				r[s] = (sbyte)t;
			}
			return r;

		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static short[] ParseShortArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			short[] r = new short[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				int t = int.Parse(o[s]);
				// The same wrap applies for 16 bits: "40000" is stored as -25536.
				r[s] = (short)t;
			}
			return r;
		
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int[] ParseIntArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int[] r = new int[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				int t = int.Parse(o[s]);
				r[s] = t;
			}
			return r;

		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long[] ParseLongArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			long[] r = new long[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				long t = long.Parse(o[s]);
				r[s] = t;
			}
			return r;

		}
		
		/// <summary>
		/// The accepted tokens are exactly "ON", "on", "OFF", "off", "False" and "false". Any other
		/// token throws, and matching is case-sensitive beyond those spellings.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool[] ParseBoolArray(string text)
        {
			string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			bool[] r = new bool[o.Length];
			for (int s = 0;
			 s < o.Length;
			 s++)
			{
				if ((o[s] == "ON" || o[s] == "on"))
				{
					r[s] = true;
				}
				else if ((o[s] == "OFF" || o[s] == "off" || o[s] == "False" || o[s] == "false"))
				{
					r[s] = false;
				}
				else
				{
					throw new Exception(("Don't like " + (o[s] + "! should be ON or OFF")));
				}
			}
			return r;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static float[] ParseFloatArray(string text)
        {
            string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float[] r = new float[o.Length];
            for (int s = 0; s < o.Length; s++)
		    {
				// float.Parse with no format provider uses the current culture, so whether "1.5"
				// or "1,5" is accepted depends on the thread's decimal separator.
				float t = float.Parse(o[s]);
				r[s] = t;
			}
			return r;
		
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double[] ParseDoubleArray(string text)
        {
			string[] o = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			double[] r = new double[o.Length];
			for (int s = 0;
			 s < o.Length;
			 s++)
			{
				// Like the float case, this parse follows the current culture's number format.
				double t = double.Parse(o[s]);
				r[s] = t;
			}
			return r;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ArrayStringParser()
        {
			// Each instance runs StartupHelper.Initialize, and the static constructor has always
			// completed before this body runs.
			StartupHelper.Initialize();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static ArrayStringParser()
        {
			// Runs once, before the first use of the type. If LicenseManager.Validate throws a
			// LicenseException, this and every later use of the type fails with
			// TypeInitializationException, including the static parse methods.
			LicenseManager.Validate(typeof(ArrayStringParser));
        }
    }
}
