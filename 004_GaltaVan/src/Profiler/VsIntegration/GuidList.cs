using System;

namespace GaltaVan.Profiler.VsIntegration
{
	internal class GuidList
	{
		/// <summary>
		/// The string form is kept as a const so it can be used in attributes, which cannot take a
		/// Guid value.
		/// </summary>
		public const string PackageGuidString = "5A8DE6A5-8D4B-4538-8F87-854535F4228F";
		public static readonly Guid guidMemProfilerVSPackagePkg = new Guid(PackageGuidString);
		public static readonly Guid guidMemProfilerVSPackageCmdSet = new Guid("{7E0B03F9-66C3-40CD-B8AB-17C37849B355}");

        /// <summary>
        /// Same pairing as the package ID: a const string for attributes and a parsed Guid for
        /// code.
        /// </summary>
        public const string SessionEditorGuidString = "94B86F31-C231-4BC4-9C65-85A831BDFEB2";
        public static readonly Guid SessionEditorGuid = new Guid(SessionEditorGuidString);

        /// <summary>
        /// The session editor's field-set combo: ID1 fills its list, ID2 selects a field set.
        /// Constants, as they are used as case labels.
        /// </summary>
        public const uint Type1MenuCommandID1 = 0x2300;
        public const uint Type1MenuCommandID2 = 0x2301;
    }
}
