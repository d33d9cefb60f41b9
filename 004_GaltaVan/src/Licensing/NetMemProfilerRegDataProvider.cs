#region Using Directives

using System;
using System.IO;
using GaltaVan.Licensing;
using Microsoft.Win32;

#endregion

namespace GaltaVan.NetMemProfiler.Licensing
{
	/// <summary>
	/// Reads the registration status stored in the registry, brings it up to date and stores it
	/// back when it changed. The status is kept as the plain bytes of RegistrationStatus.GetRawData.
	/// </summary>
	internal static class NetMemProfilerRegDataProvider
	{
		/// <summary>
		/// Name of the registry value that holds the status bytes.
		/// </summary>
		internal const string RegistrationStatusValueName = "RegistrationStatus";

		/// <summary>
		/// Returns the status from the first key location that holds one, the current user's key
		/// before the machine's. When nothing is stored, a new evaluation is started and saved if
		/// startEvaluation is true; otherwise null is returned.
		/// </summary>
		internal static RegistrationStatus GetRegistrationStatus(ProductLicenseInfo licenseInfo, string[] keyLocations, bool startEvaluation)
		{
			foreach (string keyLocation in keyLocations)
			{
				foreach (RegistryKey rootKey in new[] { Registry.CurrentUser, Registry.LocalMachine })
				{
					RegistrationStatus status = ReadStatus(rootKey, keyLocation);
					if (status != null)
					{
						// Update reports whether the status changed, e.g. a usage day was counted.
						if (status.Update(licenseInfo))
							WriteStatus(rootKey, keyLocation, status);
						return status;
					}
				}
			}

			if (!startEvaluation)
				return null;

			var newStatus = new RegistrationStatus(licenseInfo);
			WriteStatus(Registry.CurrentUser, NetMemProfilerLicenseData.SaveLicenseKeyLocations[0], newStatus);
			return newStatus;
		}

		/// <summary>
		/// Reads the status stored under the key. A missing key or value, a value that is not
		/// binary, or bytes that do not form a status give null.
		/// </summary>
		private static RegistrationStatus ReadStatus(RegistryKey rootKey, string keyLocation)
		{
			using (RegistryKey key = rootKey.OpenSubKey(keyLocation))
			{
				var data = key?.GetValue(RegistrationStatusValueName) as byte[];
				if (data == null)
					return null;
				try
				{
					return new RegistrationStatus(data);
				}
				catch (Exception e) when (e is IOException || e is ArgumentException || e is FormatException)
				{
					return null;
				}
			}
		}

		private static void WriteStatus(RegistryKey rootKey, string keyLocation, RegistrationStatus status)
		{
			using (RegistryKey key = rootKey.CreateSubKey(keyLocation))
			{
				key.SetValue(RegistrationStatusValueName, status.GetRawData(), RegistryValueKind.Binary);
			}
		}
	}
}
