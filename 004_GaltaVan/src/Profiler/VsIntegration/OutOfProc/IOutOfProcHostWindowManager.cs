/*
 * Declares a hook for refreshing a document window's UI by identifier and a manager that adds,
 * removes and looks up OutOfProcWindowHost objects by OutOfProcWindowId.
 */
namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    internal interface IOutOfProcHostDocWindow
    {
        void UpdateUI( string uiIdentifier );
    }

    internal interface IOutOfProcHostWindowManager
    {
        void AddHostWindow( OutOfProcWindowHost win );

        void RemoveHostWindow( OutOfProcWindowHost win );

        OutOfProcWindowHost GetHostWindow( OutOfProcWindowId winId );
    }
}
