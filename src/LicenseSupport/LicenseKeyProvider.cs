using System;
using System.ComponentModel;

namespace LicenseSupport
{
    /// <summary>
    /// Grants a licence only for a key that the current LicenseContext holds for the type, the
    /// way a licensed application carries its key; every other request is refused, and
    /// LicenseManager.Validate then throws a LicenseException.
    /// </summary>
    internal class LicenseKeyProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            string key = context == null ? null : context.GetSavedLicenseKey(type, null);
            if (!string.IsNullOrEmpty(key))
                return new KeyLicense(key);
            if (allowExceptions)
                throw new LicenseException(type);
            return null;
        }

        private sealed class KeyLicense : License
        {
            private readonly string key;

            internal KeyLicense(string key)
            {
                this.key = key;
            }

            public override string LicenseKey => key;

            public override void Dispose()
            {
            }
        }
    }
}
