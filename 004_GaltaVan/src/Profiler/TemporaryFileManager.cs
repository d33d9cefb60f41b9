using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Holds temporary files and deletes them when the process ends.
    /// </summary>
    public static class TemporaryFileManager
    {
        private static readonly List<string> temporaryFiles = new List<string>();
        private static bool exitHandlerAdded;

        public static void AddTemporaryFile( string path )
        {
            lock( temporaryFiles )
            {
                temporaryFiles.Add( path );
                if( !exitHandlerAdded )
                {
                    AppDomain.CurrentDomain.ProcessExit += ( sender, e ) => DeleteTemporaryFiles();
                    exitHandlerAdded = true;
                }
            }
        }

        /// <summary>
        /// Deletes the files held. A file that cannot be deleted is skipped, so the others are
        /// still deleted.
        /// </summary>
        internal static void DeleteTemporaryFiles()
        {
            string[] paths;
            lock( temporaryFiles )
            {
                paths = temporaryFiles.ToArray();
                temporaryFiles.Clear();
            }

            foreach( string path in paths )
            {
                try
                {
                    File.Delete( path );
                }
                catch( IOException )
                {
                }
                catch( UnauthorizedAccessException )
                {
                }
            }
        }
    }
}
