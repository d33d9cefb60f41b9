/*
 * Mirrors GDI structures for interop, their fields in native order under default sequential
 * layout.
 */
namespace GaltaVan.WinInterop.Gdi
{
    internal struct BLENDFUNCTION
    {
        internal byte BlendOp;
        internal byte BlendFlags;
        /// <summary>
        /// 255 applies the source with its own alpha unscaled; 0 makes it fully transparent.
        /// </summary>
        internal byte SourceConstantAlpha;
        internal byte AlphaFormat;
    }

    internal struct LOGBRUSH
    {
        internal int lbStyle;
        internal int lbColor;
        internal int lbHatch;
    }

    internal struct SIZE
    {
        internal int cx;
        internal int cy;
    }
}
