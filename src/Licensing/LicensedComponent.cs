/*
 * Declares a component whose type initializer asks LicenseManager to validate it through the
 * provider named in its attribute, so first use fails when no license is granted.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Licensing
{
	[LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
	internal class LicensedComponent
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LicensedComponent()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static LicensedComponent()
		{
			LicenseManager.Validate(typeof(LicensedComponent));
		}
	}
}
