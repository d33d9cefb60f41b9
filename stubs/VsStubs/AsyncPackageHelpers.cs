// Stand-in for Microsoft.VisualStudio.AsyncPackageHelpers, the helper source of the VS SDK's
// backwards-compatible async package sample, which no package registry serves. It has only the two
// extension methods the package calls, over the served Shell's own COM IAsyncServiceProvider and
// SAsyncServiceProvider.
using System;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;

namespace Microsoft.VisualStudio.AsyncPackageHelpers
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the service of the given type through the async service provider, or null when
        /// the service is not of type T.
        /// </summary>
        public static async Task<T> GetServiceAsync<T>(this IAsyncServiceProvider asyncServiceProvider, Type serviceType)
            where T : class
        {
            Guid serviceGuid = serviceType.GUID;
            object service = await asyncServiceProvider.QueryServiceAsync(ref serviceGuid);
            return service as T;
        }

        /// <summary>
        /// Whether the shell loads packages asynchronously, which it does when it offers the async
        /// service provider.
        /// </summary>
        public static bool IsAsyncPackageSupported(this IServiceProvider serviceProvider)
        {
            return serviceProvider.GetService(typeof(SAsyncServiceProvider)) is IAsyncServiceProvider;
        }
    }
}
