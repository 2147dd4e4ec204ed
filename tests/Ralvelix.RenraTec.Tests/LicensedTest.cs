using System;
using System.ComponentModel;
using System.Reflection;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// Base of every test class: installs a test-only LicenseContext that holds a key, before any
    /// licensed type is touched. The library ships no key; only the tests supply one.
    /// </summary>
    public abstract class LicensedTest
    {
        static LicensedTest()
        {
            LicenseManager.CurrentContext = new TestLicenseContext();
        }

        private sealed class TestLicenseContext : LicenseContext
        {
            public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly) => "test-only key";
        }
    }
}
