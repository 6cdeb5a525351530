/*
 * Serves manifests stored in a fixed local directory and always reports itself ready.
 * IconDataForDomain reads manifest files on demand and keeps every domain-to-icon pair it finds,
 * so repeated lookups avoid rereading files. FindMostRecentModificationDate scans every manifest
 * on a worker thread for the latest modification key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NORSANEX.Manifests.Extensions;

namespace NORSANEX.Manifests {
    public class BundledManifestRepository : ManifestRepository {
        DateTime? mostRecentModificationDate;

        Uri standardizedManifestDirectory;
        public override Uri StandardizedManifestsDirectory => standardizedManifestDirectory;

        public override bool IsReady => true;

        /// <summary>
        /// Icons found so far, keyed by domain; filled incrementally as IconDataForDomain scans and
        /// never emptied.
        /// </summary>
        Lazy<Dictionary<string, byte[]>> IconsPartial = new Lazy<Dictionary<string, byte[]>>();
        /// <summary>
        /// Manifests already read for icons, so each file is parsed at most once per instance, even
        /// when it yielded no icon.
        /// </summary>
        Lazy<List<Uri>> ManifestsLoadedForIcon = new Lazy<List<Uri>>();

        private BundledManifestRepository() { }
        public BundledManifestRepository(Uri manifestsStorage) {
            standardizedManifestDirectory = manifestsStorage;
        }

        /// <summary>
        /// Checks the cache first, then resumes scanning only unread manifests, storing each icon
        /// it finds and stopping at the first one whose domain matches. Example: if manifests A, B
        /// and C hold domains x, y and z and y is requested, A and B are read and cached, and a
        /// later request for x needs no file read. Returns null once every manifest has been read
        /// without a match.
        /// </summary>
        public byte[] IconDataForDomain(string domain) {
            if (IconsPartial.Value.TryGetValue(domain, out byte[] foundData)) {
                return foundData;
            }

            foreach (Uri uri in EnumerateStandardizedManifests()) {
                if (!ManifestsLoadedForIcon.Value.Contains(uri)) {
                    ManifestsLoadedForIcon.Value.Add(uri);

                    if (PlistCS.Plist.readPlist(uri.LocalPath) is Dictionary<string, object> manifest) {
                        // Both the icon data and the domain must be present with these types;
                        // otherwise the manifest stays marked as read but adds nothing to the
                        // cache.
                        if (manifest.TryGetValue("pfm_imazing_icon", out object iconObject) && iconObject is byte[] pfm_icon &&
                            manifest.TryGetValue("pfm_domain", out object pfm_domainObject) && pfm_domainObject is string manifestDomain) {
                            IconsPartial.Value[manifestDomain] = pfm_icon;
                            if (manifestDomain == domain) {
                                return pfm_icon;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns mostRecentModificationDate when it holds a value; otherwise it reads every
        /// manifest on a thread-pool task and keeps the largest pfm_imazing_last_modification
        /// value.
        /// </summary>
        public async Task<DateTime> FindMostRecentModificationDate() {
            if (mostRecentModificationDate is DateTime foundDate) {
                return foundDate;
            }

            return await Task.Run(() => {
                DateTime returnDate = DateTime.MinValue;
                foreach (Uri manifestUri in EnumerateStandardizedManifests()) {
                    object manifestObject;
                    try {
                        manifestObject = PlistCS.Plist.readPlist(manifestUri.LocalPath);
                    } catch {
                        return DateTime.MinValue;
                    }
                    // A file whose root is not a dictionary likewise ends the scan with
                    // DateTime.MinValue.
                    if (!(manifestObject is Dictionary<string, object> manifest)) {
                        return DateTime.MinValue;
                    }

                    DateTime foundDate = manifest.TryGetProperty<DateTime>("pfm_imazing_last_modification");
                    // The strict comparison leaves the running maximum unchanged on equal dates;
                    // with no manifests the result stays DateTime.MinValue.
                    if (returnDate < foundDate) {
                        returnDate = foundDate;
                    }
                }

                return returnDate;
            });
        }
    }
}
