using System;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Conversions of values that cross the process boundary in a fixed-size form.
    /// </summary>
    public static class OutOfProcParameter
    {
        /// <summary>
        /// Window handles cross the pipe as 32-bit values (handles fit in 32 bits on both 32- and
        /// 64-bit Windows). The value is sign-extended, as Windows does when a handle passes
        /// from a 32-bit to a 64-bit process.
        /// </summary>
        public static IntPtr WidenSigned(int value)
        {
            return new IntPtr((long)value);
        }
    }
}
