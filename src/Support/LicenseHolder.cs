using System.ComponentModel;

namespace Support
{
    /// <summary>
    /// The license is validated when the type is first used.
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    internal class LicenseHolder 
    {
        static LicenseHolder()
        {
            LicenseManager.Validate(typeof(LicenseHolder));
        }
    }
}
