// STAND-IN, not the product's code. The library hides its own strings (messages, XML element
// names, log texts) behind a string table and a start-up routine whose data is not in this
// repository. They are not decoded here: every call returns a neutral placeholder made from the
// id alone ("_" + id), a valid XML name that upper-casing leaves unchanged, so the code that uses
// them as element names and compares upper-cased names still runs. Texts and file formats that
// need the real strings work only as far as that allows (see README).
namespace ResourceStrings
{
    internal static class StringTable
    {
        internal static string GetString(int id) => "_" + id;
    }

    internal static class StringTableExtensions
    {
        internal static string GetString(this int id) => StringTable.GetString(id);
    }
}

namespace Ralvelix.RenraTec
{
    internal enum StringType { String_7259 = 7259, String_7260, String_7261, String_7262, String_7263, String_7264, String_7265, String_7266, String_7267, String_7268, String_7269, String_7270, String_7271 }

    internal static class Program
    {
        internal static string ReSetString(StringType id) => "_" + (int)id;
    }
}

namespace App.Startup
{
    /// <summary>Hidden start-up routine; nothing in the library reads what it would set up.</summary>
    internal static class StartupHelper
    {
        internal static void Initialize() { }
    }
}
