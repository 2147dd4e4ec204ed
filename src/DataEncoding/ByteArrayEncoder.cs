/*
 * Converts booleans, signed and unsigned integers of 8 to 64 bits, floats and doubles into byte
 * arrays with the most significant byte first, mirroring the decoders in ByteArrayDecoder. Values
 * up to 32 bits wide are split with masks and shifts. 64-bit integers and floating types take
 * BitConverter's bytes and reverse them with ByteArrayDecoder.ReverseBytes, which gives big-endian
 * output on little-endian hosts. Each method allocates a fresh result and keeps no state.
 */
using DataConversion;
using DataEncoding;
namespace DataEncoding
{
    class ByteArrayEncoder
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] ClonePlainBytes(byte[] bytes) { return (byte[])bytes.Clone(); }
        /// <summary>
        /// True becomes 1 and false becomes 0, so ToBoolArray in the decoder restores the same
        /// values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromBoolArray(bool[] values) { byte[] result = new byte[values.Length]; for (int i = 0; i < values.Length; i++) { if (values[i]) result[i] = (byte)1; else result[i] = (byte)0; } return result; }
        /// <summary>
        /// The cast reinterprets the two's-complement bits, e.g. -56 becomes 200, which undoes
        /// ToSByteArray.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromSByteArray(sbyte[] values) { byte[] result = new byte[values.Length]; for (int i = 0; i < values.Length; i++) { result[i] = (byte)values[i]; } return result; }
        /// <summary>
        /// The short is sign-extended to int before it is masked with 0xFF00, so only its high byte
        /// survives the shift, e.g. -2 (0xFFFE) gives 0xFF then 0xFE.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromInt16Array(short[] values) { byte[] result = new byte[values.Length * 2]; for (int i = 0; i < values.Length; i++) { result[2 * i] = (byte)((values[i] & 65280) >> 8); result[2 * i + 1] = (byte)((short)values[i] & (short)255); } return result; }
        /// <summary>
        /// -16777216 is the mask 0xFF000000. The arithmetic shift right by 24 copies the sign bit
        /// upward, but the byte cast keeps only the low 8 bits, e.g. 0x12345678 gives 12 34 56 78.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromInt32Array(int[] values) { byte[] result = new byte[values.Length * 4]; for (int i = 0; i < values.Length; i++) { result[4 * i] = (byte)((values[i] & -16777216) >> 24); result[4 * i + 1] = (byte)((values[i] & 16711680) >> 16); result[4 * i + 2] = (byte)((values[i] & 65280) >> 8); result[4 * i + 3] = (byte)((int)values[i] & 255); } return result; }
        /// <summary>
        /// A length of 2 writes only the low 16 bits and drops the rest, while any other length
        /// writes all four bytes. DecodeSignFlippedInt16 uses the 2-byte form.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromInt32Value(int value, int length) { if (length == 2) { byte[] shortBytes = new byte[2]; shortBytes[0] = (byte)((value & 65280) >> 8); shortBytes[1] = (byte)((int)value & 255); return shortBytes; } else { byte[] intBytes = new byte[4]; intBytes[0] = (byte)((value & -16777216) >> 24); intBytes[1] = (byte)((value & 16711680) >> 16); intBytes[2] = (byte)((value & 65280) >> 8); intBytes[3] = (byte)((int)value & 255); return intBytes; } }
        /// <summary>
        /// BitConverter.GetBytes returns bytes in host order, so reversing them puts the most
        /// significant byte first on little-endian hosts, the order ToInt64Array reads. Each 8-byte
        /// block lands at offset 8*i.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromInt64Array(long[] values) { byte[] result = new byte[values.Length * 8]; for (int i = 0; i < values.Length; i++) { byte[] buffer = new byte[8]; System.Array.Copy(System.BitConverter.GetBytes(values[i]), buffer, 8); buffer = DataConversion.ByteArrayDecoder.ReverseBytes(buffer); System.Array.Copy(buffer, 0, result, 8 * i, 8); } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromUInt16Array(ushort[] values) { byte[] result = new byte[values.Length * 2]; for (int i = 0; i < values.Length; i++) { result[2 * i] = (byte)((values[i] & 65280) >> 8); result[2 * i + 1] = (byte)((int)values[i] & 255); } return result; }
        /// <summary>
        /// 4278190080u is 0xFF000000 written as unsigned, so the shift right by 24 is logical and
        /// brings in no sign bits.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromUInt32Array(uint[] values) { byte[] result = new byte[values.Length * 4]; for (int i = 0; i < values.Length; i++) { result[4 * i] = (byte)((values[i] & 4278190080u) >> 24); result[4 * i + 1] = (byte)((values[i] & 16711680u) >> 16); result[4 * i + 2] = (byte)((values[i] & 65280u) >> 8); result[4 * i + 3] = (byte)((int)values[i] & 255); } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromUInt64Array(ulong[] values) { byte[] result = new byte[values.Length * 8]; for (int i = 0; i < values.Length; i++) { byte[] buffer = new byte[8]; System.Array.Copy(System.BitConverter.GetBytes(values[i]), buffer, 8); buffer = DataConversion.ByteArrayDecoder.ReverseBytes(buffer); System.Array.Copy(buffer, 0, result, 8 * i, 8); } return result; }
        /// <summary>
        /// Uses the same reverse-and-copy scheme as the 64-bit encoder, with 4-byte blocks that
        /// ToSingleArray reads back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromSingleArray(float[] values) { byte[] result = new byte[values.Length * 4]; for (int i = 0; i < values.Length; i++) { byte[] buffer = new byte[4]; System.Array.Copy(System.BitConverter.GetBytes(values[i]), buffer, 4); buffer = DataConversion.ByteArrayDecoder.ReverseBytes(buffer); System.Array.Copy(buffer, 0, result, 4 * i, 4); } return result; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] FromDoubleArray(double[] values) { byte[] result = new byte[values.Length * 8]; for (int i = 0; i < values.Length; i++) { byte[] buffer = new byte[8]; System.Array.Copy(System.BitConverter.GetBytes(values[i]), buffer, 8); buffer = DataConversion.ByteArrayDecoder.ReverseBytes(buffer); System.Array.Copy(buffer, 0, result, 8 * i, 8); } return result; }
    }
}
