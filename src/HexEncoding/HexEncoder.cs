namespace HexEncoding
{
    internal static class HexEncoder
    {
        /// <summary>Lower-case hex, two digits a byte, one space between bytes: "0a ff".</summary>
        internal static string ToLowerHex(byte[] bytes)
        {
            if (bytes == null)
                return "";
            return string.Join(" ", System.Array.ConvertAll(bytes, b => b.ToString("x2")));
        }
    }
}
