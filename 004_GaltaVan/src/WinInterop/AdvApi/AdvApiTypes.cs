/*
 * Mirrors Win32 access-token structures and the elevation-type enum for interop; fields stay in
 * native order because C# structs default to sequential layout.
 */
using System;

namespace GaltaVan.WinInterop.AdvApi
{
    internal struct SID_AND_ATTRIBUTES
    {
        internal IntPtr Sid;
        internal uint Attributes;
    }

    internal struct TOKEN_ELEVATION
    {
        internal uint TokenIsElevated;
    }

    internal enum TOKEN_ELEVATION_TYPE
    {
        /// <summary>
        /// Numbering starts at 1 to match the native enum.
        /// </summary>
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull = 2,
        TokenElevationTypeLimited = 3
    }

    internal struct TOKEN_USER
    {
        internal SID_AND_ATTRIBUTES User;
    }
}
