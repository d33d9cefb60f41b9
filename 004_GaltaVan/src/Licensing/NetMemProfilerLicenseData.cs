#region

using System.Reflection;

#endregion

namespace GaltaVan.Licensing
{
	/// <summary>
	///   The license information related to a license key. This class is internal as most
	///   applications would not need to interact directly with this class.
	/// </summary>
	[Obfuscation(Feature = "renaming;encryptconstants;encryptstrings", Exclude = false)]
	internal static class NetMemProfilerLicenseData
	{
		/// <summary>
		///   Default locations for the license key in the registry (order of priority)
		/// </summary>
		internal static readonly string[] LicenseKeyLocations =
		{
			"Software\\GaltaVan\\MemProfiler5",
			"Software\\GaltaVan\\MemProfiler4",
			SecondaryLicenseBaseKeyV4
		};

		/// <summary>
		///   Suggested locations for the license key when license key is saved
		/// </summary>
		internal static readonly string[] SaveLicenseKeyLocations = {"Software\\GaltaVan\\MemProfiler5", SecondaryLicenseBaseKeyV5};

		/// <summary>
		/// Per-machine CLSID location used by 32-bit processes for the version 4 license data; a
		/// 64-bit process uses the Wow6432Node variant below.
		/// </summary>
		private const string LicenseBaseKey32V4 = "Software\\Classes\\CLSID\\{D63D7C97-B975-4454-9E4F-8F6CE8F01A38}";

		/// <summary>
		/// The same version 4 location as seen from a 64-bit process. The CLSID must stay identical
		/// to the 32-bit constant so both process types reach the same data.
		/// </summary>
		private const string LicenseBaseKey64V4 = "Software\\Classes\\Wow6432Node\\CLSID\\{D63D7C97-B975-4454-9E4F-8F6CE8F01A38}";

		/// <summary>
		/// Per-machine CLSID location used by 32-bit processes for the version 5 license data.
		/// </summary>
		private const string LicenseBaseKey32V5 = "Software\\Classes\\CLSID\\{7C4A7E4B-4925-4D47-8E73-AF769FB7481A}";

		/// <summary>
		/// The same version 5 location as seen from a 64-bit process. Keep its CLSID in step with
		/// the 32-bit constant above.
		/// </summary>
		private const string LicenseBaseKey64V5 = "Software\\Classes\\Wow6432Node\\CLSID\\{7C4A7E4B-4925-4D47-8E73-AF769FB7481A}";

		/// <summary>
		/// Installer location read by 32-bit processes. The path matches the primary version 5 key.
		/// </summary>
		private const string InstallerRegNameBaseKey32 = "Software\\GaltaVan\\MemProfiler5";

		/// <summary>
		/// Installer location read by 64-bit processes. It is chosen when IntPtr.Size is 8.
		/// </summary>
		private const string InstallerRegNameBaseKey64 = "Software\\Wow6432Node\\GaltaVan\\MemProfiler5";

		/// <summary>
		///   Primary license key location (MemProfiler 4).
		/// </summary>
		internal const string PrimaryLicenseBaseKeyV4 = "Software\\GaltaVan\\MemProfiler4";

		/// <summary>
		///   Primary license key location (MemProfiler 5).
		/// </summary>
		internal const string PrimaryLicenseBaseKeyV5 = "Software\\GaltaVan\\MemProfiler5";

		/// <summary>
		///   License data location after installation for the installed product version (MemProfiler 5).
		/// </summary>
		internal static string InstallerRegNameBaseKey { get{ return System.IntPtr.Size == 8 ? InstallerRegNameBaseKey64 : InstallerRegNameBaseKey32;}}
		/// <summary>
		///   License data location after installation for the previously installed product version (MemProfiler 4).
		/// </summary>
		internal static string SecondaryLicenseBaseKeyV4 { get{return System.IntPtr.Size == 8 ? LicenseBaseKey64V4 : LicenseBaseKey32V4;}}
		/// <summary>
		///   License data location after installation for the installed product version (MemProfiler 5).
		/// </summary>
		internal static string SecondaryLicenseBaseKeyV5 { get{return System.IntPtr.Size == 8 ? LicenseBaseKey64V5 : LicenseBaseKey32V5;}}

		/// <summary>
		///   Information about the license, such as evaluation period and initial license state.
		/// </summary>
		internal static readonly ProductLicenseInfo LicenseInfo =
			new ProductLicenseInfo(7,
				new System.Version(5, 7),
				new System.DateTime(2020, 10, 23),
				RegistrationState.EvaluatingEnterprise);
	}
}
