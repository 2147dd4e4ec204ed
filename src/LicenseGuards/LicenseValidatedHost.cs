/*
 * Checks the license for this static class once, when its static constructor first runs.
 */
using System.ComponentModel;

namespace LicenseGuards {
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    internal static class LicenseValidatedHost {
        static LicenseValidatedHost() {
            LicenseManager.Validate(typeof(LicenseValidatedHost));
        }
    }
}
