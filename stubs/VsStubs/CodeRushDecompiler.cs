// Stand-in for the CodeRush decompiler service (DevExpress.CodeRush.Decompiler.VsService), which
// no package registry serves. It has only the members the package calls. Nothing here provides the
// service, so the package's own check finds none and reports that it cannot decompile. On a
// machine with CodeRush installed the real assembly takes its place.
using System.Threading;

namespace DevExpress.CodeRush.Decompiler.VsService
{
    /// <summary>
    /// Decompiles a member of an assembly to source text.
    /// </summary>
    public interface IDecompilerService
    {
        /// <summary>
        /// Decompiles the member with the metadata token from the assembly, in the language.
        /// </summary>
        string Decompile(string assemblyPath, int token, CancellationToken cancellationToken, string language);
    }

    /// <summary>
    /// The service type under which IDecompilerService is offered.
    /// </summary>
    public interface SDecompilerService
    {
    }
}
