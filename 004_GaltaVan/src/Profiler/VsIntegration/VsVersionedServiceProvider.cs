/*
 * Loads a version-specific services assembly that sits beside this one, chosen from the
 * development environment version given at construction, and creates service objects from it by
 * type name through reflection. The assembly is resolved lazily on the first ServicesAssembly
 * access and then cached. A failed load leaves the field null, so each later access tries again.
 * CreateService returns null instead of throwing when the assembly, type or constructor is missing
 * or construction fails.
 */
using GaltaVan.Diagnostics;
using System;
using System.IO;
using System.Reflection;

namespace GaltaVan.Profiler.VsIntegration
{
    internal class VsVersionedServiceProvider
    {
        private readonly Version devEnvVersion;
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.VsVersionedServiceProvider");
        private Assembly servicesAssembly;

        internal VsVersionedServiceProvider(Version devEnvVersion)
        {
            this.devEnvVersion = devEnvVersion;
        }

        internal Assembly ServicesAssembly
        {
            get
            {
                InitServicesAssembly();

                return this.servicesAssembly;
            }
        }

        internal TService CreateService<TService>(string serviceClassName)
            where TService : class
        {
            Assembly serviceAssembly = this.ServicesAssembly;
            if (serviceAssembly != null)
            {
                // Passing false makes GetType return null for an unknown name instead of throwing.
                Type serviceType = serviceAssembly.GetType(serviceClassName, false);
                if (serviceType != null)
                {
                    // An empty type array selects the public parameterless constructor.
                    ConstructorInfo constructor = serviceType.GetConstructor(new Type[0]);
                    if (constructor != null)
                    {
                        try
                        {
                            // The cast sits inside the try, so an object that is not a TService is
                            // also logged and yields null.
                            return (TService)constructor.Invoke(null);
                        }
                        catch (Exception x)
                        {
                            DbgLogger.Error("Error when creating service " + serviceClassName + ".", x);
                        }
                    }
                    else
                        DbgLogger.Error("Constructor for service " + serviceClassName + " not found.");
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes the versioned services assembly.
        /// </summary>
        private void InitServicesAssembly()
        {
            if (this.servicesAssembly != null)
                return;

            string serviceLibraryName = null;
            // The checks run from newest down. 16.0 or later, including 17.x, maps to the 16
            // library, and 15.9 has Major 15 and maps to the 15 library. Anything below 14 gets no
            // name and is logged below.
            if (this.devEnvVersion >= new Version(16, 0))
                serviceLibraryName = "NmpVersionedServiceProvider16";
            else if (this.devEnvVersion.Major >= 15)
                serviceLibraryName = "NmpVersionedServiceProvider15";
            else if (this.devEnvVersion.Major >= 14)
                serviceLibraryName = "NmpVersionedServiceProvider14";

            if (serviceLibraryName != null)
            {
                try
                {
                    // The path is built from the directory of the assembly that holds this class.
                    Assembly guiAssembly = Assembly.LoadFrom(
                        Path.Combine(
                            Path.GetDirectoryName(GetType().Assembly.Location),
                            serviceLibraryName + ".dll"));

                    if (guiAssembly != null)
                    {
                        servicesAssembly = guiAssembly;
                    }
                    else
                    {
                        DbgLogger.Error("Failed to load services assembly '" + serviceLibraryName + ".");
                    }
                }
                catch (Exception x)
                {
                    DbgLogger.Error("Failed to load services assembly '" + serviceLibraryName + ".", x);
                }
            }
            else
            {
                DbgLogger.Error(string.Format("Failed to find services assembly name for version '{0}.", this.devEnvVersion));
            }
        }
    }
}
