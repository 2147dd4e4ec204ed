/*
 * Converts byte arrays into booleans, signed and unsigned integers of 8 to 64 bits, floats,
 * doubles and NUL-terminated strings, with one static method per target type. Integer values are
 * read most significant byte first and assembled with shifts. Float and double chunks are reversed
 * and passed to BitConverter. ToIntegerValue picks a width from the input length and delegates to
 * the array decoders. DecodeSignFlippedInt16 encodes through ByteArrayEncoder.FromInt32Value and
 * decodes again, and no method keeps state between calls.
 */
using DataConversion;
using DataEncoding;
namespace DataConversion
{
    class ByteArrayDecoder
    {
        /// <summary>
        /// Returns a new array with the byte order reversed, e.g. {1,2,3} becomes {3,2,1}. The
        /// input is left untouched, so callers can reassign their buffer to the result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] ReverseBytes(byte[] bytes) { byte[] result = new byte[bytes.Length]; for (int i = 0; i < bytes.Length; i++) { result[bytes.Length - 1 - i] = bytes[i]; } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int ToUnsignedInt(byte value) { return ((int)value & 255); }
        /// <summary>
        /// Shallow copy through Array.Clone, the same result as DuplicateBytes below.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] CloneBytes(byte[] bytes) { byte[] result = (byte[])bytes.Clone(); return result; }
        /// <summary>
        /// Any nonzero byte is true; masking a byte with 255 leaves its value unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ToBoolean(byte value) { return (((int)value & 255) != 0); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool[] ToBoolArray(byte[] bytes) { bool[] result = new bool[bytes.Length]; for (int i = 0; i < bytes.Length; i++) { result[i] = ((int)bytes[i] & 255) != 0; } return result; }
        /// <summary>
        /// Decodes with Encoding.Default, whose code page depends on the runtime and machine, then
        /// keeps only the text before the first NUL. With no NUL the whole decoded string is
        /// returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string DecodeCString(byte[] bytes) { char terminator = '\0'; string text = System.Text.Encoding.Default.GetString(bytes); int index = text.IndexOf(terminator); if (index >= 0) { text = text.Substring(0, index); } return text; }
        /// <summary>
        /// Maps 128..255 onto -128..-1 by subtracting 256, e.g. 200 becomes 200 - 255 - 1 = -56.
        /// Values below 128 pass through unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static sbyte[] ToSByteArray(byte[] bytes) { sbyte[] result = new sbyte[bytes.Length]; for (int i = 0; i < bytes.Length; i++) { int value = (int)bytes[i] & 255; if (value >= 128) { value = value - 255 - 1; } result[i] = (sbyte)value; } return result; }
        /// <summary>
        /// Reads each pair high byte first, e.g. {0xFF,0xFE} gives 0xFFFE, which the short cast
        /// turns into -2. The length should be even: the result holds Length/2 items, and an odd
        /// length makes the loop read one index past the end.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static short[] ToInt16Array(byte[] bytes) { short[] result = new short[bytes.Length / 2]; for (int i = 0; i < bytes.Length; i += 2) { short value = (short)((short)bytes[i] << 8 | (short)bytes[i + 1]); result[i / 2] = value; } return result; }
        /// <summary>
        /// Reads groups of four, big-endian, so a first byte of 0x80 or more sets bit 31 and yields
        /// a negative int. The length should be a multiple of 4 for the same reason as the 16-bit
        /// decoder.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int[] ToInt32Array(byte[] bytes) { int[] result = new int[bytes.Length / 4]; for (int i = 0; i < bytes.Length; i += 4) { int value = (int)bytes[i] << 24 | (int)bytes[i + 1] << 16 | (int)bytes[i + 2] << 8 | (int)bytes[i + 3]; result[i / 4] = value; } return result; }
        /// <summary>
        /// Each byte is widened to long before shifting, so shifts of 32 to 56 keep their bits
        /// instead of having the count masked as with int.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long[] ToInt64Array(byte[] bytes) { long[] result = new long[bytes.Length / 8]; for (int i = 0; i < bytes.Length; i += 8) { long value = ((long)bytes[i] << 56 | (long)bytes[i + 1] << 48 | (long)bytes[i + 2] << 40 | (long)bytes[i + 3] << 32 | (long)bytes[i + 4] << 24 | (long)bytes[i + 5] << 16 | (long)bytes[i + 6] << 8 | (long)bytes[i + 7]); result[i / 8] = value; } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] DuplicateBytes(byte[] bytes) { return (byte[])bytes.Clone(); }
        /// <summary>
        /// Builds the value in place: high byte, shift left by 8, then OR in the low byte, e.g.
        /// {0x12,0x34} gives 0x1234.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ushort[] ToUInt16Array(byte[] bytes) { ushort[] result = new ushort[bytes.Length / 2]; for (int i = 0; i < bytes.Length; i += 2) { ushort value = (ushort)bytes[i]; value <<= 8; value |= (ushort)bytes[i + 1]; result[i / 2] = value; } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint[] ToUInt32Array(byte[] bytes) { uint[] result = new uint[bytes.Length / 4]; for (int i = 0; i < bytes.Length; i += 4) { uint value = (uint)bytes[i] << 24 | (uint)bytes[i + 1] << 16 | (uint)bytes[i + 2] << 8 | (uint)bytes[i + 3]; result[i / 4] = value; } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ulong[] ToUInt64Array(byte[] bytes) { ulong[] result = new ulong[bytes.Length / 8]; for (int i = 0; i < bytes.Length; i += 8) { ulong value = (ulong)bytes[i] << 56 | (ulong)bytes[i + 1] << 48 | (ulong)bytes[i + 2] << 40 | (ulong)bytes[i + 3] << 32 | (ulong)bytes[i + 4] << 24 | (ulong)bytes[i + 5] << 16 | (ulong)bytes[i + 6] << 8 | (ulong)bytes[i + 7]; result[i / 8] = value; } return result; }
        /// <summary>
        /// Chooses the width from the input length. A 1-byte input reads unsigned (0..255). Inputs
        /// of 2, 4 and 8 bytes read signed and big-endian. A 3-byte input gets a leading zero byte,
        /// so it is never negative, e.g. {0x80,0,0} gives 8388608. Any other length falls through
        /// and returns 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long ToIntegerValue(byte[] bytes) { long result = 0L; switch (bytes.Length) { case 1: int byteValue = (int)bytes[0] & 255; return byteValue; case 2: short[] shorts = ToInt16Array(bytes); return shorts[0]; case 3: byte[] padded = new byte[4]; padded[1] = bytes[0]; padded[2] = bytes[1]; padded[3] = bytes[2]; int[] paddedInts = ToInt32Array(padded); return paddedInts[0]; case 4: int[] ints = ToInt32Array(bytes); return ints[0]; case 8: long[] longs = ToInt64Array(bytes); return longs[0]; } return result; }
        /// <summary>
        /// Only the first four bytes count. They are read unsigned and widened to long, so
        /// 0xFFFFFFFF stays 4294967295. With fewer than four bytes the decoded array is empty and
        /// indexing it throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long ToUInt32Value(byte[] bytes) { uint[] values = ToUInt32Array(bytes); return values[0]; }
        /// <summary>
        /// Each 8-byte chunk is copied into a scratch buffer and reversed, because BitConverter
        /// reads in host order; on a little-endian host the input is therefore taken as big-endian.
        /// Reassigning buffer to the reversed copy does no harm, since the next Array.Copy
        /// overwrites all 8 bytes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static double[] ToDoubleArray(byte[] bytes) { byte[] buffer = new byte[8]; double[] result = new double[bytes.Length / 8]; for (int offset = 0; offset < bytes.Length; offset += 8) { System.Array.Copy(bytes, offset, buffer, 0, buffer.Length); buffer = ReverseBytes(buffer); double value = System.BitConverter.ToDouble(buffer, 0); result[offset / 8] = value; } return result; }
        /// <summary>
        /// Uses the same scheme as the double decoder, with 4-byte chunks.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static float[] ToSingleArray(byte[] bytes) { byte[] buffer = new byte[4]; float[] result = new float[bytes.Length / 4]; for (int offset = 0; offset < bytes.Length; offset += 4) { System.Array.Copy(bytes, offset, buffer, 0, 4); buffer = ReverseBytes(buffer); float value = System.BitConverter.ToSingle(buffer, 0); result[offset / 4] = value; } return result; }
        /// <summary>
        /// Non-negative values return unchanged. A negative value is encoded as two big-endian
        /// bytes, and 128 is subtracted from the high byte to clear its top bit. The pair is then
        /// decoded as a signed 16-bit value, giving value + 32768, e.g. -1 (FF FF) becomes 7F FF =
        /// 32767 and -32768 becomes 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static short DecodeSignFlippedInt16(short value) { if (value >= 0) { return value; } else { byte[] bytes = DataEncoding.ByteArrayEncoder.FromInt32Value(value, 2); int high = (int)bytes[0] & 255; high -= 128; bytes[0] = (byte)high; return (short)ToIntegerValue(bytes); } }
    }
}
