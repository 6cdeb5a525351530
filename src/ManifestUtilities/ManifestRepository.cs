/*
 * Base for manifest repositories: subclasses supply the standardized manifests folder and
 * readiness, while this class lists the standardized plist files and loads plist files into
 * dictionaries keyed by their URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NORSANEX.Manifests
{
    public abstract class ManifestRepository
    {
        public virtual List<Uri> EnumerateStandardizedManifests()
        {
            List<Uri> uris = new List<Uri>();
            // The search is recursive; a missing or unreadable folder gives an empty list instead
            // of an exception.
            try
            {
                IEnumerable<string> paths = Directory.EnumerateFiles(StandardizedManifestsDirectory.LocalPath, "*." + GlobalConstants.PlistFileExtention, SearchOption.AllDirectories);
                uris.AddRange(paths.Select(path => new Uri(path)));
            }
            catch
            {
            }
            return uris;
        }

        // Manifests that cannot be resolved or are otherwise invalid are 'dropped' in the returned Dictionary of successfully resolved manifests.

        public virtual Dictionary<Uri, Dictionary<string, object>> LoadManifests(List<Uri> manifestUris)
        {
            Dictionary<Uri, Dictionary<string, object>> result = new Dictionary<Uri, Dictionary<string, object>>();

            // A URI listed twice is read twice and keeps a single entry, since the later read
            // overwrites the key.
            foreach (Uri manifestURL in manifestUris)
            {
                if (File.Exists(manifestURL.LocalPath) is false)
                {
                    continue;
                }

                object readPlist = null;
                try
                {
                    readPlist = PlistCS.Plist.readPlist(manifestURL.LocalPath);
                }
                catch
                {
                    continue;
                }

                if (readPlist is Dictionary<string, object> readPlistDictionary is false)
                {
                    continue;
                }

                result[manifestURL] = readPlistDictionary;
            }

            return result;
        }

        public abstract Uri StandardizedManifestsDirectory { get; }

        public abstract bool IsReady { get; }
    }
}
