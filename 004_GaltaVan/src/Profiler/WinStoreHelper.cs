/*
 * Finds Windows Store packages installed for the current user and reads identity, names, icons and
 * apps from each package's AppxManifest.xml. The list comes from a per-user registry key; kernel32
 * package functions turn a full name into install folder and family name, or a manifest identity
 * into a full name. Every lookup ends in the private GetPackageFromId, which returns null for
 * anything not installed or without a manifest, so such entries are skipped rather than failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using GaltaVan.WinInterop.Kernel;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Reads the Windows Store packages of this machine.
    /// </summary>
    public static class WinStoreHelper
    {
        /// <summary>
        /// Built once during static initialization; on an OS reporting a version below 6.2, such as
        /// 6.1, Default stays null for the life of the process.
        /// </summary>
        private static readonly IWinStorePackageRetriever defaultRetriever = IsWinStoreAvailable() ? new PackageRetriever() : null;

        /// <summary>
        /// The package retriever of this machine; null where there is no Windows Store (before
        /// Windows 8, or not on Windows).
        /// </summary>
        public static IWinStorePackageRetriever Default
        {
            get { return defaultRetriever; }
        }

        private static bool IsWinStoreAvailable()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version( 6, 2 );
        }

        private sealed class PackageRetriever : IWinStorePackageRetriever
        {
            /// <summary>
            /// The key under which Windows lists the current user's packages, one subkey per
            /// package full name.
            /// </summary>
            private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

            public bool IsWinStoreAvailable
            {
                // Re-runs the OS check on each read; since a retriever is only created when that
                // check passed, it reads true.
                get { return WinStoreHelper.IsWinStoreAvailable(); }
            }

            /// <summary>
            /// Returns the package whose manifest is in the folder, if that package is installed
            /// from this folder; otherwise null.
            /// </summary>
            public WinStorePackage GetPackageFromFolder( string path )
            {
                // The folder's own manifest is turned into a full name, which is then looked up
                // among installed packages; the same package installed from another folder yields
                // null.
                string manifestPath = Path.Combine( path, "AppxManifest.xml" );
                if( !File.Exists( manifestPath ) )
                    return null;

                XElement identity = Child( XDocument.Load( manifestPath ).Root, "Identity" );
                if( identity == null )
                    return null;

                // A missing or malformed Version attribute makes the Version constructor throw
                // instead of returning null.
                Version version = new Version( (string)identity.Attribute( "Version" ) );
                PACKAGE_ID packageId = new PACKAGE_ID
                {
                    processorArchitecture = ToArchitecture( (string)identity.Attribute( "ProcessorArchitecture" ) ),
                    version = ( (ulong)(ushort)version.Major << 48 ) | ( (ulong)(ushort)version.Minor << 32 ) | ( (ulong)(ushort)version.Build << 16 ) | (ushort)version.Revision,
                    name = (string)identity.Attribute( "Name" ),
                    publisher = (string)identity.Attribute( "Publisher" ),
                    resourceId = (string)identity.Attribute( "ResourceId" )
                };
                // The lambda passes packageId by ref to the native call; a failing call gives null
                // through ReadString.
                string fullName = ReadString( ( ref uint length, StringBuilder buffer ) => UnsafeNativeMethods.PackageFullNameFromId( ref packageId, ref length, buffer ) );
                if( fullName == null )
                    return null;

                // Locations are compared as full paths with trailing backslashes removed and case
                // ignored, so C:\App\ and c:\app match.
                WinStorePackage package = this.GetPackageFromId( fullName, false );
                if( package != null && string.Equals( Path.GetFullPath( package.InstallLocation ).TrimEnd( '\\' ), Path.GetFullPath( path ).TrimEnd( '\\' ), StringComparison.OrdinalIgnoreCase ) )
                    return package;
                return null;
            }

            public WinStorePackage GetPackageFromId( string packageId )
            {
                return this.GetPackageFromId( packageId, false );
            }

            /// <summary>
            /// A missing registry key gives an empty list; subkeys whose package no longer resolves
            /// to a manifest are skipped.
            /// </summary>
            public ICollection<WinStorePackage> GetWinStorePackages( bool extractIconData )
            {
                List<WinStorePackage> packages = new List<WinStorePackage>();
                using( RegistryKey key = Registry.CurrentUser.OpenSubKey( PackagesKey ) )
                {
                    if( key != null )
                    {
                        foreach( string fullName in key.GetSubKeyNames() )
                        {
                            WinStorePackage package = this.GetPackageFromId( fullName, extractIconData );
                            if( package != null )
                                packages.Add( package );
                        }
                    }
                }
                return packages;
            }

            /// <summary>
            /// Reads an installed package, by its full name, from its manifest; null if it is not
            /// installed.
            /// </summary>
            private WinStorePackage GetPackageFromId( string fullName, bool extractIconData )
            {
                // A package that is not installed makes ReadString return null here, which ends
                // the lookup before any manifest is read.
                string installLocation = ReadString( ( ref uint length, StringBuilder buffer ) => UnsafeNativeMethods.GetPackagePathByFullName( fullName, ref length, buffer ) );
                string manifestPath = installLocation != null ? Path.Combine( installLocation, "AppxManifest.xml" ) : null;
                if( manifestPath == null || !File.Exists( manifestPath ) )
                    return null;

                // The family name forms each app's user model id below.
                string family = ReadString( ( ref uint length, StringBuilder buffer ) => UnsafeNativeMethods.PackageFamilyNameFromFullName( fullName, ref length, buffer ) );
                XElement root = XDocument.Load( manifestPath ).Root;
                XElement properties = Child( root, "Properties" );
                // Child tolerates a missing Properties element, so such a manifest gives null
                // display name, description and logo rather than an exception.
                string logo = (string)Child( properties, "Logo" );

                WinStorePackage package = new WinStorePackage(
                    fullName, family, installLocation, (string)Child( root, "Identity" )?.Attribute( "Version" ),
                    (string)Child( properties, "DisplayName" ), (string)Child( properties, "Description" ),
                    IconPath( installLocation, logo ), IconData( installLocation, logo, extractIconData ), extractIconData );

                // A manifest without an Applications element yields no apps, yet the package is
                // still returned.
                foreach( XElement app in Children( Child( root, "Applications" ), "Application" ) )
                {
                    XElement visual = Children( app, "VisualElements" ).FirstOrDefault();
                    string appId = (string)app.Attribute( "Id" );
                    // Prefers Square44x44Logo and falls back to SmallLogo; both, like the
                    // executable, are paths relative to the install folder.
                    string appLogo = (string)visual?.Attribute( "Square44x44Logo" ) ?? (string)visual?.Attribute( "SmallLogo" );
                    // The user model id joins family and app id with an exclamation mark: app App
                    // in family Pkg_1a2b gives Pkg_1a2b!App.
                    string executable = (string)app.Attribute( "Executable" );
                    package.AddApp(
                        appId, (string)visual?.Attribute( "DisplayName" ), (string)visual?.Attribute( "Description" ),
                        executable != null ? Path.Combine( installLocation, executable ) : null,
                        family + "!" + appId, IconPath( installLocation, appLogo ), IconData( installLocation, appLogo, extractIconData ),
                        extractIconData, (string)visual?.Attribute( "BackgroundColor" ) );
                }

                return package;
            }

            /// <summary>
            /// Matches the three native package functions: in-out length, then the buffer,
            /// returning a Win32 error code.
            /// </summary>
            private delegate int StringReader( ref uint length, StringBuilder buffer );

            /// <summary>
            /// Calls a package function twice: first for the length, then for the string. Null if
            /// the function fails.
            /// </summary>
            private static string ReadString( StringReader read )
            {
                // The first call passes zero length and no buffer and must fail with
                // ERROR_INSUFFICIENT_BUFFER, which sets the length needed including the
                // terminating null; any other result, even success, gives null. Example: a
                // 3-character name sets length 4, and the second call fills a buffer of capacity
                // 4.
                uint length = 0;
                if( read( ref length, null ) != UnsafeNativeMethods.ERROR_INSUFFICIENT_BUFFER )
                    return null;
                StringBuilder buffer = new StringBuilder( (int)length );
                if( read( ref length, buffer ) != UnsafeNativeMethods.ERROR_SUCCESS )
                    return null;
                return buffer.ToString();
            }

            private static uint ToArchitecture( string architecture )
            {
                // The APPX_PACKAGE_ARCHITECTURE values.
                switch( architecture )
                {
                    case "x86": return 0;
                    case "arm": return 5;
                    case "x64": return 9;
                    case "arm64": return 12;
                    // Anything else, including a missing attribute read as null, maps to 11.
                    default: return 11;
                }
            }

            private static string IconPath( string installLocation, string logo )
            {
                return logo != null ? Path.Combine( installLocation, logo ) : null;
            }

            /// <summary>
            /// Reads the bytes only when asked and the file exists at exactly that path; otherwise
            /// null, so a missing icon never fails the package.
            /// </summary>
            private static byte[] IconData( string installLocation, string logo, bool extract )
            {
                string iconPath = IconPath( installLocation, logo );
                return extract && iconPath != null && File.Exists( iconPath ) ? File.ReadAllBytes( iconPath ) : null;
            }

            /// <summary>
            /// Manifest elements are matched by local name, since the manifest namespaces differ
            /// between Windows versions.
            /// </summary>
            private static XElement Child( XElement parent, string localName )
            {
                return Children( parent, localName ).FirstOrDefault();
            }

            private static IEnumerable<XElement> Children( XElement parent, string localName )
            {
                // A null parent gives an empty sequence, so lookups chain through missing elements
                // without null checks.
                return parent != null ? parent.Elements().Where( e => e.Name.LocalName == localName ) : Enumerable.Empty<XElement>();
            }
        }
    }
}
