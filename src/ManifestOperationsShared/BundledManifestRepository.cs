/*
 * Serves manifests from a directory fixed at construction and finds icon data for a domain by
 * reading the manifests themselves. IconDataForDomain first checks a domain-to-icon cache, then
 * walks the standardized manifests it has not yet read. It caches every icon it meets along the
 * way and stops at the first one whose pfm_domain matches. Each manifest is read at most once per
 * instance, so repeated misses cost no further file reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using PlistCS;

namespace NORSANEX.Manifests {
    public class BundledManifestRepository : ManifestRepository {

        private Uri standardizedManifestDirectory;

        public override Uri StandardizedManifestsDirectory {
            get {
                return standardizedManifestDirectory;
            }
        }

        /// <summary>
        /// The directory is known from the constructor, so there is nothing to wait for.
        /// </summary>
        public override bool IsReady => true;

        // By domain name to icon data
        private Lazy<Dictionary<string, byte[]>> IconsPartial = new Lazy<Dictionary<string, byte[]>>();
        // Manifest URLs that we have read, but yielded no icon
        private Lazy<List<Uri>> ManifestsLoadedForIcon = new Lazy<List<Uri>>();

        private BundledManifestRepository() {
        }

        public BundledManifestRepository(Uri manifestsStorage) {
            standardizedManifestDirectory = manifestsStorage;
        }

        public byte[] IconDataForDomain(string domain) {
            // First check remembered icons
            byte[] iconData;
            if (IconsPartial.Value.TryGetValue(domain, out iconData)) {
                return iconData;
            }

            foreach (var possibleURL in EnumerateStandardizedManifests()) {

                // remember to either look it up in the dictionary or add it again
                if (ManifestsLoadedForIcon.Value.Contains(possibleURL)) {
                    continue;
                }
                // The manifest is marked as read before it is parsed, so one without an icon, a
                // domain or the expected types is skipped on later calls.
                ManifestsLoadedForIcon.Value.Add(possibleURL);

                if (!(Plist.readPlist(possibleURL.LocalPath) is Dictionary<string, object> pfMDict)) {
                    continue;
                }
                if (!pfMDict.TryGetValue("pfm_imazing_icon", out var imageObject)) {
                    continue;
                }
                if (!(imageObject is byte[] imageValue)) {
                    continue;
                }
                if (!pfMDict.TryGetValue("pfm_domain", out var imageDomainObject)) {
                    continue;
                }
                if (!(imageDomainObject is string imageDomain)) {
                    continue;
                }
                // The icon is cached even when its domain is not the one asked for, so a later
                // lookup for that domain hits the cache; a later manifest with the same domain
                // overwrites the entry.
                IconsPartial.Value[imageDomain] = imageValue;

                if (imageDomain == domain) {
                    return imageValue ;
                }
            }
            
            // Reached when no unread manifest has a matching icon; misses are not cached by
            // domain, but the manifests already scanned are not read again.
            return null;
        }
    }
}
