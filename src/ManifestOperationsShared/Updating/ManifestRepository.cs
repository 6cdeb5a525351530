using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NORSANEX.Manifests
{
    /// <summary>
    /// Manages the contents of a given repository, separate from the file IO (local/remote) issues.
    /// </summary>
    /// <remarks>
    /// A repository may come from the internet, or locally within the user's file system.
    /// </remarks>
    public abstract class ManifestRepository
    {
        /// <remarks>
        /// Returns a URI pointing to the directory where standardized manifests exist, if <c>IsReady</c> is <c>True</c>. Otherwise returns <c>Null</c>.
        /// </remarks>
        public abstract Uri StandardizedManifestsDirectory { get; }
        /// <remarks>
        /// Can be checked to ensure the manifest repository is ready to perform operations on.
        /// </remarks>
        public abstract bool IsReady { get; }

        /// <summary>
        /// Searches all subdirectories. Any failure yields an empty list, including a null
        /// StandardizedManifestsDirectory or a missing directory.
        /// </summary>
        public virtual List<Uri> EnumerateStandardizedManifests()
        {
            var uriList = new List<Uri>();
            try
            {
                var localPaths = Directory.EnumerateFiles(StandardizedManifestsDirectory.LocalPath, "*." + GlobalConstants.PlistFileExtention, System.IO.SearchOption.AllDirectories);
                uriList.AddRange(localPaths.Select(path => new Uri(path)));
            }
            catch { }
            return uriList;
        }
        /// <summary>
        /// Missing files, unreadable plists and roots that are not dictionaries are skipped
        /// silently, so the result can have fewer entries than the input. A repeated URI keeps the
        /// last load.
        /// </summary>
        public Dictionary<Uri, Dictionary<string, object>> LoadManifests(List<Uri> manifestUris)
        {
            var result = new Dictionary<Uri, Dictionary<string, object>>();

            foreach (var manifestUri in manifestUris)
            {
                if (File.Exists(manifestUri.LocalPath))
                {
                    object manifestObject = null;
                    try
                    {
                        manifestObject = PlistCS.Plist.readPlist(manifestUri.LocalPath);
                    }
                    catch {
                        continue;
                    }
                    
                    if (manifestObject is Dictionary<string, object> manifestDictionary)
                    {
                        result[manifestUri] = manifestDictionary;               
                    }
                }               
            }

            return result;
        }
    }
}
