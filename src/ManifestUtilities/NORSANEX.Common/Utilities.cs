using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace NORSANEX.Manifests
{
    public static class Utilities
    {

        /// <summary>
        /// Adds a trailing slash to a non null string. If the string is null, ignore it and return null.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static String FastenDirectoryPath(string path)
        {
            if (path == null) return null;
            // For example, "/a/b" becomes "/a/b/" when the separator is '/', while "/a/b/" is
            // returned as the same string.
            return (path.EndsWith(Path.DirectorySeparatorChar.ToString())) ? path : path + Path.DirectorySeparatorChar;
        }

        
        /// <summary>
        /// Adds a trailing slash to a non null Uri. If the Uri is null, ignore it and return null.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static Uri FastenDirectoryUri(Uri uri)
        {
            if (uri == null) return null;
            // When a separator is added, the Uri is rebuilt from LocalPath only, so any query or
            // fragment is dropped. An already terminated Uri is returned as the same instance.
            return (uri.LocalPath.EndsWith(Path.DirectorySeparatorChar.ToString())) ? uri : new Uri(uri.LocalPath + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Receives a list of file URIs and returns a list of dictionaries representing Plist files.
        /// </summary>
        /// <param name="uris"></param>
        /// <returns></returns>
        internal static List<Dictionary<string,object>> LoadManifests(List<Uri> uris)
        {

            // Unlike ManifestRepository.LoadManifests, any read failure aborts the whole load with
            // ErrorOpenningPlist. Non-dictionary roots are skipped silently, and input order is
            // kept.
            var manifests = new List<Dictionary<string, object>>();

            foreach(var uri in uris)
            {
                try
                {
                    if(PlistCS.Plist.readPlist(uri.LocalPath) is Dictionary<string, object> manifest)
                    {
                        manifests.Add(manifest);
                    }
                }
                catch
                {
                    throw new ErrorOpenningPlist();
                }
                
            }

            return manifests;

        }

        /// <summary>
        /// Two nulls are equal; null and an empty sequence are not. Element order matters.
        /// </summary>
        public static bool SequencesEqualOrBothNull<TSource>(IEnumerable<TSource> first,
            IEnumerable<TSource> second)
                {
                    if (first == null) return second == null;
                    if (second == null) return false;
        
                    return first.SequenceEqual(second);
                }
    }
}
