using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace NORSANEX.Manifests
{
    /// <summary>
    /// Source: Manifests
    /// </summary>
    public abstract class UpdatingManifestRepository : ManifestRepository
    {
        #region Public Instance Fields
        /// <summary>
        /// Dereferenced during standardization, when saving settings, and when comparing against
        /// the saved settings file, so it must be set before ProcessChangesToOriginalsAsync runs.
        /// </summary>
        public StandardizationSettings StandardizationSettings;
        #endregion // Public Instance Fields

        #region Public Instance Properties

        /// <summary>
        /// Source: Manifests. The root directory must exist on disk; the file system object stored here must be a directory.
        /// </summary>
        /// <remarks>Source: Edits to this value are relevant to Settings Reader.</remarks>
        public Uri LocalStorageRootDirectory
        {
            get { return localStorageRootDirectory; }
            // Every assignment goes through FastenDirectoryUri, so the stored value is always its
            // result, never the raw argument.
            set { localStorageRootDirectory = Utilities.FastenDirectoryUri(value); }
        }

        /// <summary>
        /// Backing instance variable with custom setter.
        /// </summary>
        private Uri localStorageRootDirectory;

        /// <summary>
        /// Source: Manifests. The URI of the of the standardized manifests directory. It is not necessarily guaranteed to
        /// exist.
        /// </summary>
        public override Uri StandardizedManifestsDirectory => Utilities.FastenDirectoryUri(UriUnderRoot("standardized"));

        /// <summary>
        /// Source: Manifests. The directory for original manifests to be downloaded to or copied; it is not necessarily guaranteed
        /// to exist on disk.
        /// </summary>
        public abstract Uri OriginalManifestsDirectory { get; }

        /// <summary>
        /// Whether this repository uses the ProfileManifests directory layout.
        /// </summary>
        public abstract bool IsProfileManifestsRepository { get; }

        /// <summary>
        /// Source: Manifests. The URI of the modification time index file. It is not necessarily guaranteed to exist.
        /// </summary>
        public Uri ModificationIndexUri => UriUnderRoot(Path.ChangeExtension("modification-index", GlobalConstants.PlistFileExtention));

        /// <summary>
        /// Source: Manifests. The URI of the standardization settings file. It is not necessarily guaranteed to exist.
        /// </summary>
        public Uri StandardizationSettingsPlistUri => UriUnderRoot(Path.ChangeExtension("standardization-settings", GlobalConstants.PlistFileExtention));

        /// <summary>
        /// Source: Settings Reader. Is this repository a source? This assumes the repository would have local storage
        /// and will only ever have one preference domain per required manifest.
        /// </summary>
        public override bool IsReady
        {
            // Not ready when an invalidating exception has been recorded, when no standardized
            // manifests exist, or when the index file is absent.
            get
            {
                if (Status.Exceptions.OfType<RepositoryInvalidatingException>().Count() > 0)
                {
                    return false;
                }

                if (EnumerateStandardizedManifests().Count < 1)
                {
                    return false;
                }

                var modificationIndexUri = ModificationIndexUri;
                // Null when the root is null or the index name would resolve outside the root.
                if (modificationIndexUri is null)
                {
                    return false;
                }

                return File.Exists(modificationIndexUri.LocalPath);
            }
        }

        /// <summary>
        /// Sources: Updating Items &amp; Standardization
        /// </summary>
        public UpdatingRepositoryStatus Status { get; set; } = new UpdatingRepositoryStatus();
        #endregion // Public Instance Properties

        #region Private Instance Fields
        private CancellationTokenSource updatesCancellationTokenSource;
        private Task mostRecentUpdatesTask; // this should always have an exception handler; for now we only wait on it in CheckForUpdatesAndUpdate()
        #endregion // Private Instance Fields

        #region Initialization
        /// <summary>
        /// Private, so a subclass has to call the protected constructor, which sets the root and
        /// creates the storage directories.
        /// </summary>
        private UpdatingManifestRepository() { }

        /// <summary>
        /// For use in the child class.
        /// </summary>
        protected UpdatingManifestRepository(Uri localStorageRootDirectory)
        {
            // The root must be assigned first: StandardizedManifestsDirectory is derived from it
            // below.
            LocalStorageRootDirectory = localStorageRootDirectory ?? throw new RepositoryLocalStorageUriNullException();

            if (!Directory.Exists(LocalStorageRootDirectory.LocalPath))
            {
                Directory.CreateDirectory(LocalStorageRootDirectory.LocalPath);
            }

            if (!Directory.Exists(StandardizedManifestsDirectory.LocalPath))
            {
                Directory.CreateDirectory(StandardizedManifestsDirectory.LocalPath);
            }
        }
        #endregion // Initialization

        #region Update Checking
        /// <summary>
        /// Set up and initiate updates check in a task. Cancel previous update if it's active and try to start fresh. If a previous updates check is complete or there isn't one, just start the updates check.
        /// </summary>
        public void InitiateUpdatesCheck()
        {
            // Cancel the running check's token before replacing the source, so that check can
            // stop. The new source belongs only to the check started here.
            updatesCancellationTokenSource?.Cancel();
            updatesCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = updatesCancellationTokenSource.Token;

            if (mostRecentUpdatesTask != null)
            {
                // Chains the new check to run after the previous one finishes, whatever state it
                // ends in, so two checks never overlap. Unwrap makes the stored task complete only
                // when the inner check completes.
                mostRecentUpdatesTask = mostRecentUpdatesTask.ContinueWith((Task _) => CheckForUpdatesAndUpdateAsync(cancellationToken)).Unwrap();
            }
            else
            {
                mostRecentUpdatesTask = CheckForUpdatesAndUpdateAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Synchronous updates check.
        /// </summary>
        public void CheckForUpdatesAndUpdate()
        {

            InitiateUpdatesCheck();

            if (mostRecentUpdatesTask != null)
            {
                try
                {
                    // Wait throws when the check faults or is cancelled. That is swallowed, so
                    // this call always returns, and callers learn the outcome from Status.
                    mostRecentUpdatesTask.Wait();
                }
                catch { }
            }
        }

        /// <summary>
        /// Abstract. Check server for update and download new original if available. A cancellation tokens source is set up and the task handed back from this method should be assigned to the updatesTask variable.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public abstract Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Cancel check for updates.
        /// </summary>
        public void CancelCheckForUpdates()
        {
            // Only signals the token; the running check must observe it to stop.
            updatesCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// The issue here is this method is designed to convert original manifests to standardized ones. In applying exclusions, we may need to remove originals from processing but keep them in the standardized domain uris while leaving files alone that will end up in the originals directory (for sharing). The standardized manifests still need to be removed, of course.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual async Task ProcessChangesToOriginalsAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Get information about original manifests. Get the modified times stored in the index file and the modified times in the actual original manifest files. Convert both of these to structures containing relative URIs instead of full URIs.

            var originalModificationsIndex = GetOriginalManifestModifications();
            // Read before computing change sets, because changed settings force every current
            // original to be restandardized.
            var standardizationSettingsChanged = HaveStandardizationSettingsChanged();

            // Convert the URI-modified-date pairs into structures containing URIs, remove files from the disk and update or rebuild the modification index.

            // originalManifestsToStandardizeUris uses the full original URI used as keys in the standardization logic, so it is not OriginalManifestsDirectory-relative.
            List<Uri> originalManifestsToStandardizeUris;
            List<Uri> standardizedToRemoveUris;
            Dictionary<Uri, DateTime> originalModificationTimesMap;
            (originalManifestsToStandardizeUris, standardizedToRemoveUris, originalModificationTimesMap) = ChangedOriginalsAndRemovedStandardizedRelativeUris(originalModificationsIndex, standardizationSettingsChanged);

            // When nothing changed, returns before writing the index or settings file, and
            // Status.LastResults is left as it was.
            if (originalManifestsToStandardizeUris.Count() == 0 && standardizedToRemoveUris.Count == 0)
            {
                return;
            }

            // Remove old standardized manifests and their thumbnails.
            SafelyRemoveLocalStorageFiles(standardizedToRemoveUris);

            // Standardize original manifests and write them out to the standardized directory.
            var (originalAndStandardizedMap, manifestModificationDatesMap) = StandardizeOriginals(originalManifestsToStandardizeUris);

            // Modification index update.

            // Create updated modification index starting with version that has all modifications that don't involve changing any standardized user manifests (removing removed originals, updating original manifests without updating any standardized ones).
            var newModificationIndex = originalModificationsIndex.Select(item => item.Clone()).ToList();
            // standardizedToRemoveUris holds absolute URIs, so the relative index entries are
            // resolved before comparing.
            newModificationIndex = newModificationIndex.Where(item => !standardizedToRemoveUris.Contains(UriUnderStandardized(item.RelativeStandardizedLocation))).ToList();
            // Drops entries for originals that were just restandardized; they are re-added below
            // with their current file times. Originals that produced no standardized file keep
            // their old entries.
            newModificationIndex = newModificationIndex.Where(item => !originalAndStandardizedMap.Keys.Contains(UriUnderOriginal(item.RelativeOriginalLocation))).ToList();

            // Add new items for the updated standardized manifests.
            foreach (var manifestsAndUri in originalAndStandardizedMap)
            {
                // The times map is keyed by absolute original URIs, the same form as the keys of
                // originalAndStandardizedMap.
                if (originalModificationTimesMap.TryGetValue(manifestsAndUri.Key, out var modificationTime))
                {
                    var modificationIndexItem = new ModificationIndexItem
                    {
                        RelativeOriginalLocation = OriginalManifestsDirectory.MakeRelativeUriUnescaped(manifestsAndUri.Key),
                        RelativeStandardizedLocation = StandardizedManifestsDirectory.MakeRelativeUriUnescaped(manifestsAndUri.Value),
                        ModificationTime = modificationTime
                    };

                    newModificationIndex.Add(modificationIndexItem);
                }
            }

            // A cancellation here leaves files already deleted and written on disk, but the index
            // unchanged.
            cancellationToken.ThrowIfCancellationRequested();

            await SetOriginalManifestModificationsAsync(newModificationIndex);

            if (standardizationSettingsChanged)
            {
                // The settings are saved only after the index. If writing the index throws, the
                // old settings stay on disk and the next pass again restandardizes everything.
                await SetStandardizationSettingsPlistAsync(this.StandardizationSettings.ToPropertyList());
            }

            // Update the update status object with the updated items -- at this point, most of the computational/resource work is done, only state object update remains.

            var resultsDictionary = new Dictionary<string, UpdateResultsItem>();

            foreach (var uri in standardizedToRemoveUris)
            {
                // The domain is the file name without its extension, for example
                // "com.apple.dock.plist" gives "com.apple.dock".
                var domain = Path.GetFileNameWithoutExtension(uri.LocalPath);
                if (domain != null)
                {
                    var updateResult = new UpdateResultsItem
                    {
                        Domain = domain,
                        Status = UpdateResultsItem.UpdateStatuses.Removed,
                        FileModificationDate = null,
                        ModificationTime = null
                    };

                    // Keyed by domain. A domain removed and rewritten in the same pass is
                    // overwritten below and reports Updated.
                    resultsDictionary[domain] = updateResult;
                }
            }

            // Visits only the entries just added for restandardized originals. Several originals
            // of one domain fold into one result.
            foreach (var indexItem in newModificationIndex.Where(item => originalAndStandardizedMap.Keys.Contains(UriUnderOriginal(item.RelativeOriginalLocation))).ToList())
            {
                // Taken from the standardized file name, the same source as the removal loop
                // above, so both loops produce the same keys.
                var domain = Path.GetFileNameWithoutExtension(indexItem.RelativeStandardizedLocation.OriginalString);

                if (domain != null)
                {
                    var originalUri = new Uri(OriginalManifestsDirectory, indexItem.RelativeOriginalLocation);
                    // Null when the original has no pfm_last_modified date.
                    DateTime? manifestModificationDate = manifestModificationDatesMap.TryGetValue(originalUri, out DateTime modificationDate) ? modificationDate : (DateTime?)null;

                    UpdateResultsItem result;
                    if (resultsDictionary.TryGetValue(domain, out UpdateResultsItem resultsItem))
                    {
                        // Keeps the later file time among the originals merged into this domain; a
                        // null earlier value falls back to the current one. For example, entries
                        // at 10:00 and 11:00 give 11:00.
                        var fileModificationDate = indexItem.ModificationTime > (resultsItem.FileModificationDate ?? indexItem.ModificationTime) ? indexItem.ModificationTime : (resultsItem.FileModificationDate ?? indexItem.ModificationTime);
                        // Lifted ">" is false when either side is null, so a null current time
                        // keeps the earlier value, and a null earlier value yields the current
                        // one.
                        var updateTime = manifestModificationDate > (resultsItem.ModificationTime ?? manifestModificationDate) ? manifestModificationDate : (resultsItem.ModificationTime ?? manifestModificationDate);
                        result = new UpdateResultsItem
                        {
                            Domain = domain,
                            Status = UpdateResultsItem.UpdateStatuses.Updated,
                            FileModificationDate = fileModificationDate,
                            ModificationTime = updateTime
                        };
                    }
                    else
                    {
                        result = new UpdateResultsItem
                        {
                            Domain = domain,
                            Status = UpdateResultsItem.UpdateStatuses.Updated,
                            FileModificationDate = indexItem.ModificationTime,
                            ModificationTime = manifestModificationDate
                        };
                    }

                    resultsDictionary[domain] = result;
                }
            }

            // Carries forward earlier results for domains not touched this pass, so LastResults
            // accumulates across passes. This pass wins for any domain it touched.
            var previousResults = Status.LastResults;
            if (previousResults != null)
            {
                foreach (var resultItem in previousResults)
                {
                    if (!resultsDictionary.Keys.Contains(resultItem.Key))
                    {
                        resultsDictionary[resultItem.Key] = resultItem.Value;
                    }
                }
            }

            Status.LastResults = resultsDictionary;
        }
        #endregion // Update Checking

        #region Standardization
        /// <summary>
        /// Returns each standardized original mapped to its written file, plus each original's
        /// pfm_last_modified date. All originals on disk are loaded, not just those passed in,
        /// because a changed file's domain may be shared with unchanged files that must be merged
        /// with it.
        /// </summary>
        public (Dictionary<Uri, Uri>, Dictionary<Uri, DateTime>) StandardizeOriginals(List<Uri> originalManifestUris)
        {
            // Standardize relative path keys into unrestricted URIs. These are now full path URIs.

            Dictionary<Uri, Dictionary<string, object>> originalsUriToManifestContentsMap = LoadManifests(EnumeratedOriginalManifests());

            // Load manifests and create a preference domain map.

            var fileUriToDomainMap = new Dictionary<Uri, string>();
            var manifestModificationDatesMap = new Dictionary<Uri, DateTime>();
            foreach (var uriManifestPair in originalsUriToManifestContentsMap)
            {
                // Originals without a string pfm_domain never take part in standardization.
                if (uriManifestPair.Value.TryGetValue("pfm_domain", out object domainObject))
                {
                    if (domainObject is string domain)
                    {
                        fileUriToDomainMap[uriManifestPair.Key] = domain;
                    }
                }

                if (uriManifestPair.Value.TryGetValue("pfm_last_modified", out object modDateObject))
                {
                    if (modDateObject is DateTime modDate)
                    {
                        manifestModificationDatesMap[uriManifestPair.Key] = modDate;
                    }
                }
            }

            // Standardize

            // Sort out original manifest URIs that have a domain and then obtain the set of unique domains obtained from original manifests.

            var originalManifestsWithDomains = originalManifestUris.Where(uri => fileUriToDomainMap.ContainsKey(uri)).ToList();

            var standardizationItems = new List<StandardizationItem>();
            // URIs already placed in a domain group. This stops several changed originals of one
            // domain from producing duplicate items.
            var urisProcessedForDomains = new HashSet<Uri>();

            foreach (var originalUri in originalManifestsWithDomains)
            {
                // If this domain has already been processed, skip it.
                if (!urisProcessedForDomains.Contains(originalUri))
                {
                    if (fileUriToDomainMap.TryGetValue(originalUri, out string domain))
                    {
                        // The group contains every original on disk with this domain, changed or
                        // not.
                        var fileUrisForCurrentDomain = fileUriToDomainMap.Where(fileUriAndDomainPair => fileUriAndDomainPair.Value == domain).Select(fileUriAndDomainPair => fileUriAndDomainPair.Key).ToList();

                        var originalManifestsForCurrentDomain = originalsUriToManifestContentsMap.Where(uriAndManifestPair => fileUrisForCurrentDomain.Contains(uriAndManifestPair.Key)).ToDictionary(dictionaryItem => dictionaryItem.Key, dictionaryItem => dictionaryItem.Value);
                        // The category comes from the changed original that started the group.
                        standardizationItems.Add(new StandardizationItem { OriginalManifests = originalManifestsForCurrentDomain, Category = GetManifestCategory(originalUri) });

                        // Prevent processing a domain's URIs more than once.
                        if (fileUrisForCurrentDomain.Count() > 1)
                        {
                            // A one-file group holds only originalUri itself, so only multi-file
                            // groups are recorded.
                            urisProcessedForDomains.UnionWith(originalManifestsForCurrentDomain.Keys);
                        }
                    }
                }
            }

            // Populate manifestToStandardize
            foreach (var item in standardizationItems)
            {
                // Several originals of one domain are sorted before merging, so the merge input
                // order does not depend on dictionary order.
                if (item.OriginalManifests.Count() > 1)
                {
                    List<Dictionary<string, object>> sortedManifests = SortManifestsToStandardize(item.OriginalManifests);
                    item.ManifestToStandardize = DomainMerger.MergeManifests(sortedManifests, DomainMerger.MergeOptions.None);
                }
                else
                {
                    item.ManifestToStandardize = item.OriginalManifests.Values.FirstOrDefault();
                }
            }

            // One instance, built once from the settings, serves every item.
            var genericSupport = new GenericSupport
            {
                HidePayloadTopLevelKeys = this.StandardizationSettings.HidePayloadTopLevelKeys,
                NoteSupervision = this.StandardizationSettings.NoteSupervision,
                IconSearchDirectoryUris = this.StandardizationSettings.IconSearchDirectories,
                SortOrder = this.StandardizationSettings.SortOrder,
                ScrubThirdPartyPlaceholders = this.StandardizationSettings.ScrubThirdPartyPlaceholders
            };
            var originalUriToStandardizedUriMap = new Dictionary<Uri, Uri>();

            foreach (var standardizationItem in standardizationItems)
            {
                // Conversion happens first, so the support steps and the write all receive the
                // converted manifest.
                if (ThirdPartyManifest.ContainsThirdPartyExtendedMarkers(standardizationItem.ManifestToStandardize))
                {
                    standardizationItem.ManifestToStandardize = ThirdPartyManifest.ConvertToIMazing(standardizationItem.ManifestToStandardize);
                }

                genericSupport.ProcessPreSupportMerge(standardizationItem.ManifestToStandardize, standardizationItem.Category);

                // The support merge runs only when a search directory is configured. The pre- and
                // post-merge processing always run.
                if (this.StandardizationSettings.SupportSearchDirectory != null)
                {
                    standardizationItem.ManifestToStandardize = SupportMerger.Merge(standardizationItem.ManifestToStandardize, new List<Uri> { this.StandardizationSettings.SupportSearchDirectory });
                }

                genericSupport.ProcessPostSupportMerge(standardizationItem.ManifestToStandardize);

                var standardizedManifestUri = WriteStandardizedManifest(standardizationItem.ManifestToStandardize);

                // Every original in the group maps to the same standardized file.
                standardizationItem.OriginalManifests.Keys.ToList().ForEach(originalManifestUri => originalUriToStandardizedUriMap[originalManifestUri] = standardizedManifestUri);
            }

            // Create new dictionary that incorporates the dates
            var originalStandardizedDateMap = new Dictionary<Uri, DateTime>();
            // Dates are kept only for originals that were standardized and that carry a
            // pfm_last_modified date.
            foreach (var key in originalUriToStandardizedUriMap.Keys)
            {
                if (manifestModificationDatesMap.TryGetValue(key, out var date))
                {
                    originalStandardizedDateMap[key] = date;
                }
            }

            return (originalUriToStandardizedUriMap, originalStandardizedDateMap);
        }

        public GlobalConstants.ManifestCategory? GetManifestCategory(Uri manifestUri)
        {
            // The category is read from the parent directory name, and only for the
            // ProfileManifests layout. For example ".../ManifestsApple/com.apple.dock.plist" gives
            // System. Any other folder or repository gives null.
            if (this.IsProfileManifestsRepository && manifestUri.Segments.Count() >= 2)
            {
                // Uri segments keep their trailing slash, for example "ManifestsApple/", hence the
                // TrimEnd.
                switch (manifestUri.Segments[manifestUri.Segments.Count() - 2].TrimEnd('/'))
                {
                    case "ManifestsApple":
                        return GlobalConstants.ManifestCategory.System;
                    case "ManagedPreferencesApple":
                    case "ManagedPreferencesApplications":
                        return GlobalConstants.ManifestCategory.Application;
                }
            }

            return null;
        }

        public List<Uri> EnumeratedOriginalManifests()
        {
            var listOfManifests = new List<Uri>();

            // Different manifest repositories will have a different orinalManifestsDirectory structure. If this repository is a ProfileManifests, enumerate the "Manifsts" directory instead since this will pull in ManagedPreferencesProcessed and ManagedPreferencesUnprocessed.
            Uri searchUri;
            if (IsProfileManifestsRepository)
            {
                // Searches the "Manifests" subdirectory of the originals directory.
                searchUri = UriUnderOriginal(new string[] { "Manifests" });
            }
            else
            {
                searchUri = OriginalManifestsDirectory;
            }

            // This throws if the path is invalid. Compensate by making it resistant to throws (see below).
            try
            {
                // Recursive search. A missing search directory yields an empty list rather than an
                // exception.
                var filePaths = Directory.EnumerateFiles(searchUri.LocalPath, "*." + GlobalConstants.PlistFileExtention, SearchOption.AllDirectories);
                listOfManifests.AddRange(filePaths.Select(path => new Uri(path)));
            }
            catch { }

            return listOfManifests;
        }

        public Uri UriUnderOriginal(params string[] pathComponents)
        {
            return UriUnderOriginal(Path.Combine(pathComponents));
        }

        /// <summary>
        /// This intelligently combines the base with the uri so that, in order for it to wind up outside the base, it should be absolute (which it can't be because we're combining it with the base).
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Uri UriUnderOriginal(string path)
        {
            var baseUri = OriginalManifestsDirectory;
            // The originals directory comes from the subclass and may be null; callers get null
            // rather than an exception.
            if (baseUri == null)
            {
                return null;
            }

            return UriUnderBase(baseUri, path);
        }

        public Uri UriUnderOriginal(Uri uri)
        {
            var baseUri = OriginalManifestsDirectory;
            if (baseUri == null)
            {
                return null;
            }

            return UriUnderBase(baseUri, uri);
        }

        public Uri UriUnderRoot(string[] pathComponents)
        {
            return UriUnderRoot(Path.Combine(pathComponents));
        }
        public Uri UriUnderRoot(string path)
        {
            var baseUri = LocalStorageRootDirectory;
            if (baseUri == null)
            {
                return null;
            }

            return UriUnderBase(baseUri, path);
        }

        public Uri UriUnderRoot(Uri uri)
        {
            var baseUri = LocalStorageRootDirectory;
            if (baseUri == null)
            {
                return null;
            }

            return UriUnderBase(baseUri, uri);
        }

        public Uri UriUnderStandardized(Uri uri)
        {
            var baseUri = StandardizedManifestsDirectory;
            if (baseUri == null)
            {
                return null;
            }

            return UriUnderBase(baseUri, uri);
        }

        /// <summary>
        /// Writes the manifest to the standardized directory, named after its preference domain, and returns its URI.
        /// </summary>
        private Uri WriteStandardizedManifest(Dictionary<string, object> manifest)
        {
            string preferenceDomain;
            // Manifests without a string pfm_domain are not written, and null is returned.
            if (manifest.TryGetValue("pfm_domain", out object domainObject))
            {
                if (domainObject is string domain)
                {
                    preferenceDomain = domain;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            // Manifests with the .GlobalPreferences.plist file name have com.apple as the pfm_domain key. This doesn't work for the generalized case, so change the file name just for those manifests.
            string baseName;
            if (preferenceDomain == GlobalConstants.GeneralConfigurationDomainString)
            {
                baseName = GlobalConstants.GeneralConfigurationFileNameDomainString;
            }
            else
            {
                baseName = preferenceDomain;
            }

            // If the domain starts with a . then the file name needs a com.apple war around a parsing bug. .GlobalPreferences is the only manifest with this issue, but this is a generalized fix.
            if (baseName.StartsWith("."))
            {
                // For example, a domain ".Example" becomes the file "com.apple.Example.plist".
                baseName = "com.apple" + baseName;
            }

            var outputPath = UriUnderBase(StandardizedManifestsDirectory, baseName + ".plist");
            // The domain text becomes a file name, so it is rejected if it resolves outside the
            // standardized directory or fails the sanitary check. The same domain always maps to
            // the same file, which is overwritten.
            if (outputPath == null || !IsPathSanitary(StandardizedManifestsDirectory.MakeRelativeUriUnescaped(outputPath).OriginalString))
            {
                return null;
            }

            PlistCS.Plist.writeXml(manifest, outputPath.LocalPath);
            return outputPath;
        }
        #endregion // Standardization

        protected void SafelyRemoveLocalStorageFiles(List<Uri> filesToRemoveUris)
        {
            // Remove old standardized manifests and thumbnails. It is a safety feature that the URIs to remove must in fact be under the local storage root.
            foreach (var uri in filesToRemoveUris)
            {
                // URIs outside the storage root are skipped without notice. File.Delete does not
                // throw for a missing file.
                if (LocalStorageRootDirectory.IsBaseOf(uri))
                {
                    File.Delete(uri.LocalPath);
                }
            }
        }

        /// <summary>
        /// Returns absolute URIs: the originals to standardize, the standardized files to remove,
        /// and current file times keyed by absolute original URI.
        /// </summary>
        public Tuple<List<Uri>, List<Uri>, Dictionary<Uri, DateTime>> ChangedOriginalsAndRemovedStandardizedRelativeUris(List<ModificationIndexItem> modificationsIndex, bool standardizationSettingsChanged)
        {
            var standardizedManifests = EnumerateStandardizedManifests();
            // Made relative so they compare with index entries, which are stored relative.
            var standardizedManifestRelativeUris = standardizedManifests.Select(manifestUri => StandardizedManifestsDirectory.MakeRelativeUriUnescaped(manifestUri)).ToList();

            // Enumerate files from the original directory to determine what originals are now present on the disk. This creates relative URIs.
            var currentOriginalManifests = EnumeratedOriginalManifests().Where(uri => IsPathSanitary(OriginalManifestsDirectory.MakeRelativeUriUnescaped(uri).OriginalString)).ToList();
            var currentOriginalManifestsRelativeUris = currentOriginalManifests.Select(manifestUri => OriginalManifestsDirectory.MakeRelativeUriUnescaped(manifestUri)).ToList();

            // Get the modification times for each plist in currentManifestsRelativePaths.
            var currentModificationTimes = ModificationTimes(currentOriginalManifestsRelativeUris);

            // If the standardization settings have changed, immediately assign all current originals as modified. The remove-indexed-but-missing originals logic and remove-current-standardized algorithm still apply.
            if (standardizationSettingsChanged)
            {
                // When the settings changed, every sanitary original is restandardized and every
                // standardized file is removed; the index is not consulted.
                var changedMap = currentModificationTimes.ToDictionary(uriDateTimePair => UriUnderOriginal(uriDateTimePair.Key), uriDateTimePair => uriDateTimePair.Value);
                return new Tuple<List<Uri>, List<Uri>, Dictionary<Uri, DateTime>>(currentOriginalManifests, standardizedManifests, changedMap); // Manifest order doesn't matter here due to the sorting in the standardizer.
            }

            // Figure out which standardized manifests aren't indexed and need to be removed. Add standardized manifests referred to by removed indexed originals to this set.
            var indexedStandardizedManifestsSet = new HashSet<Uri>(modificationsIndex.Select(indexItem => indexItem.RelativeStandardizedLocation));
            // Standardized files on disk that no index entry refers to are removed.
            var standardizedManifestsToRemove = new HashSet<Uri>(standardizedManifestRelativeUris.Except(indexedStandardizedManifestsSet));
            var indexedOriginalManifests = modificationsIndex.Select(indexItem => indexItem.RelativeOriginalLocation).ToList();
            // Index entries whose original no longer exists on disk.
            var removedIndexedOriginalManifests = indexedOriginalManifests.Except(currentOriginalManifestsRelativeUris).ToList();
            standardizedManifestsToRemove.UnionWith(modificationsIndex.Where(modificationIndexItem => removedIndexedOriginalManifests.Contains(modificationIndexItem.RelativeOriginalLocation)).Select(modificationIndexItem => modificationIndexItem.RelativeStandardizedLocation));

            // Identify modified, added and removed original manifests. Removed manifests need to be removed from the manifest, which is not done here. It is possible to get an added item and its standardized location at the same time. Don't test this case here, but rather have the standardization logic handle it.
            var originalsToStandardizeUris = new HashSet<Uri>(currentOriginalManifestsRelativeUris.Where(originalManifest => !indexedOriginalManifests.Contains(originalManifest)));

            var modifiedIndexItems = ModifiedIndexItems(modificationsIndex, currentModificationTimes);
            originalsToStandardizeUris.UnionWith(modifiedIndexItems.Select(modifiedIndexItem => modifiedIndexItem.RelativeOriginalLocation));
            // ProcessChangesToOriginalsAsync deletes before it standardizes, so a file removed
            // here and rewritten for the same domain ends up present.
            standardizedManifestsToRemove.UnionWith(modifiedIndexItems.Select(modifiedIndexItem => modifiedIndexItem.RelativeStandardizedLocation));

            // If an indexed standardized manifest no longer exists and it isn't marked to remove, treat it as if it was modified so its original manifest gets updated.
            originalsToStandardizeUris.UnionWith(modificationsIndex.Where(indexItem => !standardizedManifestRelativeUris.Contains(indexItem.RelativeStandardizedLocation) && !standardizedManifestsToRemove.Contains(indexItem.RelativeStandardizedLocation)).Select(indexItem => indexItem.RelativeOriginalLocation));

            // Convert the lists of relative URIs to absolute URIs under the different paths.
            var originalsToStandardizeFullUris = originalsToStandardizeUris.Select(relativeUri => UriUnderOriginal(relativeUri)).ToList();
            // A relative URI that resolves outside its base becomes null here.
            var standardizedManifestsToRemoveFullUris = standardizedManifestsToRemove.Select(relativeUri => UriUnderStandardized(relativeUri)).ToList();

            return new Tuple<List<Uri>, List<Uri>, Dictionary<Uri, DateTime>>(originalsToStandardizeFullUris, standardizedManifestsToRemoveFullUris, currentModificationTimes.ToDictionary(uriDateTimePair => UriUnderOriginal(uriDateTimePair.Key), uriDateTimePair => uriDateTimePair.Value));
        }

        /// <summary>
        /// Entries missing a key, holding a wrong type, or carrying an unparsable path are skipped.
        /// A missing or unreadable index gives an empty list, which makes every current original
        /// count as added.
        /// </summary>
        public List<ModificationIndexItem> GetOriginalManifestModifications()
        {
            var modifications = new List<ModificationIndexItem>();

            var plistArray = GetModificationIndexPlist();
            if (plistArray == null)
            {
                return modifications;
            }

            foreach (Dictionary<string, object> item in plistArray.OfType<Dictionary<string, object>>())
            {
                if (item.TryGetValue("OriginalPath", out object originalPathObject))
                {
                    if (originalPathObject is string originalPathString && item.TryGetValue("StandardizedPath", out object standardizedPathObject))
                    {
                        if (standardizedPathObject is string standardizedPathString && item.TryGetValue("ModificationTime", out object dateTimeObject))
                        {
                            if (dateTimeObject is DateTime modificationDate)
                            {
                                try
                                {
                                    var originalUri = new Uri(originalPathString, UriKind.Relative);
                                    var standardizedUri = new Uri(standardizedPathString, UriKind.Relative);
                                    modifications.Add(new ModificationIndexItem { RelativeOriginalLocation = originalUri, RelativeStandardizedLocation = standardizedUri, ModificationTime = modificationDate });
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            return modifications;
        }

        /// <summary>
        /// Load plist from URI attempt to make a list of plists out of it
        /// </summary>
        /// <returns></returns>
        private List<object> GetModificationIndexPlist()
        {

            if (GetPlist(ModificationIndexUri) is List<object> list)
            {
                return list;
            }

            return null;
        }

        public async Task SetOriginalManifestModificationsAsync(List<ModificationIndexItem> originalManifestModifications)
        {
            var outputUri = ModificationIndexUri;
            if (outputUri == null)
            {
                return;
            }

            var outputArray = new List<Dictionary<string, object>>();
            foreach (var modification in originalManifestModifications)
            {
                // Key names must match those read in GetOriginalManifestModifications.
                var modificationDictionary = new Dictionary<string, object> { { "OriginalPath", modification.RelativeOriginalLocation.OriginalString }, { "StandardizedPath", modification.RelativeStandardizedLocation.OriginalString }, { "ModificationTime", modification.ModificationTime } };
                outputArray.Add(modificationDictionary);
            }

            // This StreamWriter constructor creates or truncates the file, so the whole index is
            // replaced.
            using (var writer = new StreamWriter(outputUri.LocalPath))
            {
                await writer.WriteAsync(PlistCS.Plist.writeXml(outputArray));
            }
        }

        /// <summary>
        /// Keys are resolved under the originals directory; the result stays keyed by the same
        /// relative URIs.
        /// </summary>
        public Dictionary<Uri, DateTime> ModificationTimes(List<Uri> rootRelativeUris)
        {
            var fileDatesMap = new Dictionary<Uri, DateTime>();

            foreach (var uri in rootRelativeUris)
            {
                var originalUri = UriUnderOriginal(uri);
                if (originalUri != null)
                {
                    var fileInfo = new FileInfo(originalUri.LocalPath);
                    var date = fileInfo.LastWriteTimeUtc;
                    // Comparison with the index uses exact equality, so both sides must hold whole
                    // seconds. For example, 12:00:05.734 becomes 12:00:05.000.
                    var truncatedDate = date.AddTicks(-(fileInfo.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond)); // Because of format conversions throughout the app precision is sacrified to this extent.
                    fileDatesMap[uri] = truncatedDate;
                }

            }

            return fileDatesMap;
        }

        private Dictionary<string, object> GetStandardizationSettingsPlist()
        {
            if (GetPlist(StandardizationSettingsPlistUri) is Dictionary<string, object> dict)
            {
                return dict;
            }

            return null;

        }

        private async Task SetStandardizationSettingsPlistAsync(Dictionary<string, object> plist)
        {
            using (var writer = new StreamWriter(StandardizationSettingsPlistUri.LocalPath))
            {
                await writer.WriteAsync(PlistCS.Plist.writeXml(plist));
            }
        }

        private bool HaveStandardizationSettingsChanged()
        {
            var standardizationSettingsPlist = GetStandardizationSettingsPlist();

            if (standardizationSettingsPlist != null)
            {
                var standardizationSettingsFromPlist = StandardizationSettings.FromPropertyList(standardizationSettingsPlist);
                return !this.StandardizationSettings.Equals(standardizationSettingsFromPlist);
            }
            else
            {
                // A missing or unreadable settings file counts as changed, so everything is
                // restandardized.
                return true;
            }
        }

        // Everything above this point is necessary to rebuild the modification date index file. Everything shared by the updating modifications and the standardization readers are below this point.
        #region Reader Shared Methods
        public void CheckForManifestErrors()
        {
            // Throws in this order: no standardized manifests, no general-settings manifest, then
            // no index file.
            var standardizedManifests = EnumerateStandardizedManifests();
            if (standardizedManifests.Count() < 1)
            {
                throw new RepositoryNoStandardizedManifestsException();
            }
            else if (!standardizedManifests.Select(manifestUri => manifestUri.LocalPath).Any(manifestPath => CheckManifestForGeneralSettings(manifestPath)))
            {
                throw new RepositoryNoGeneralConfigurationManifestException();
            }

            var modificationIndexPath = ModificationIndexUri;
            if (modificationIndexPath == null || !File.Exists(modificationIndexPath.LocalPath))
            {
                throw new RepositoryModificationIndexDoesNotExistException();
            }
        }

        /// <summary>
        /// Set status to false so the app can launch normally when the updates check completes correctly.
        /// </summary>
        /// <param name="cancellationToken"></param>
        public void SetStatusToNotUpdating(CancellationToken cancellationToken)
        {
            // Only the current check's token clears the flag. A superseded check that finishes
            // late cannot mark the repository idle while a newer check runs.
            if (updatesCancellationTokenSource == null || updatesCancellationTokenSource.Token == cancellationToken)
            {
                Status.IsCheckingForUpdates = false;
            }
        }

        /// <summary>
        /// Fail-safe concatenate strings into URI.
        /// </summary>
        public static Uri UriUnderBase(Uri baseUri, string relativePath)
        {
            Uri relativeUri;
            try
            {
                // A string that can't form a relative URI gives null instead of throwing.
                relativeUri = new Uri(relativePath, UriKind.Relative);
            }
            catch
            {
                return null;
            }
            return UriUnderBase(baseUri, relativeUri);
        }

        /// <summary>
        /// If the no-trailing-slash uri + relative uri combine to form something not with the base, return null, otherwise return the combined uri.
        /// </summary>
        public static Uri UriUnderBase(Uri baseUri, Uri relativeUri)
        {
            Uri combinedUri;
            try
            {
                combinedUri = new Uri(baseUri, relativeUri);
            }
            catch
            {
                return null;
            }

            if (!baseUri.IsBaseOf(combinedUri))
            {
                return null;
            }

            return combinedUri;
        }

        /// <summary>
        /// Verify domain paths don't contain dangerous directory flow-control elements like relative path indicators. Also checks for invalid filename and path characters. Anything valid here should be safe to use when appended to a URI with one of the Path or Uri combination methods.
        /// </summary>
        public static bool IsPathSanitary(string path)
        {
            var invalidPathCharacters = System.IO.Path.GetInvalidPathChars();
            if (path.IndexOfAny(invalidPathCharacters) != -1)
            {
                return false;
            }
            var invalidFilenameCharacters = System.IO.Path.GetInvalidFileNameChars();
            var fileName = System.IO.Path.GetFileName(path);
            if (fileName == null || fileName.IndexOfAny(invalidFilenameCharacters) != -1)
            {
                return false;
            }

            var unsafeBeginnings = new List<string>();
            unsafeBeginnings.Add("/");
            unsafeBeginnings.Add("\\");
            unsafeBeginnings.Add("../");
            unsafeBeginnings.Add("..\\");
            unsafeBeginnings.Add("~/");
            unsafeBeginnings.Add("~\\");
            foreach (var item in unsafeBeginnings)
            {
                if (path.StartsWith(item))
                {
                    return false;
                }
            }

            var unsafeStrings = new List<string>();
            unsafeStrings.Add("/../");
            unsafeStrings.Add("\\..\\");
            foreach (var item in unsafeStrings)
            {
                if (path.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Given a dictionary of relative filenames and modification dates as well as a list of modification index item structures, produce a list of the index items whose stored modification dates differ from the current ones.
        /// </summary>
        private static List<ModificationIndexItem> ModifiedIndexItems(List<ModificationIndexItem> modificationIndex, Dictionary<Uri, DateTime> currentModificationTimes)
        {
            var modifiedIndexItems = new List<ModificationIndexItem>();

            foreach (var modificationIndexItem in modificationIndex)
            {
                // Originals with no current time are not counted here; the caller handles them as
                // removed.
                if (currentModificationTimes.TryGetValue(modificationIndexItem.RelativeOriginalLocation, out DateTime modTime) && modTime != modificationIndexItem.ModificationTime)
                {
                    modifiedIndexItems.Add(modificationIndexItem);
                }
            }

            return modifiedIndexItems;
        }

        /// <summary>
        /// Reads the plist at the URI, or returns null if the file is missing or can't be read.
        /// </summary>
        public static object GetPlist(Uri uri)
        {
            // Also returns null when the file exists but fails to parse.
            if (!File.Exists(uri.LocalPath))
            {
                return null;
            }

            object plist;
            try
            {
                plist = PlistCS.Plist.readPlist(uri.LocalPath);
            }
            catch
            {
                return null;
            }

            return plist;
        }

        /// <summary>
        /// Determines whether a directory exists, contains valid plist files, and whether there is at least one file with a general settings domain.
        /// </summary>
        public static bool CheckManifestDirectoryPathIsReady(string directoryPath)
        {
            // Strings that don't parse as absolute URIs return false.
            if (Uri.TryCreate(directoryPath, UriKind.Absolute, out Uri directoryUri) && Directory.Exists(directoryUri.LocalPath) && CheckManifestDirectoryForGeneralSettings(directoryUri))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether a directory contains files with the "pfm_domain" key and at least one of them being a general settings manifest. Will return false if the directory can't be enumerated.
        /// </summary>
        public static bool CheckManifestDirectoryForGeneralSettings(Uri directoryUri)
        {
            try
            {
                // ToList forces the whole enumeration inside the try, so enumeration errors also
                // return false.
                var filePaths = Directory.EnumerateFiles(directoryUri.LocalPath, "*." + GlobalConstants.PlistFileExtention, SearchOption.AllDirectories).ToList();

                foreach (var path in filePaths)
                {
                    if (CheckManifestForGeneralSettings(path))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }


        /// <summary>
        /// Determines whether a manifest has a "pfm_domain" key and whether it has a value indicative of a general settings manifest.
        /// </summary>
        public static bool CheckManifestForGeneralSettings(string path)
        {
            object plist;
            try
            {
                plist = PlistCS.Plist.readPlist(path);
            }
            catch
            {
                return false;
            }

            if (!(plist is Dictionary<string, object> manifestDictionary))
            {
                return false;
            }

            string domain;
            if (manifestDictionary.TryGetValue("pfm_domain", out object domainObject))
            {
                if (domainObject is string domainString)
                {
                    domain = domainString;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (domain == GlobalConstants.GeneralConfigurationDomainString)
            {
                return true;
            }
            else if (ThirdPartyManifest.ContainsThirdPartyExtendedMarkers(manifestDictionary) && domain == GlobalConstants.GeneralConfigurationThirdPartyDomainString)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sort manifests to standardize by title, then file name, then full path.
        /// </summary>
        private static List<Dictionary<string, object>> SortManifestsToStandardize(Dictionary<Uri, Dictionary<string, object>> manifestsToSort)
        {
            // A missing or non-string pfm_title sorts as null, ahead of all titles. The file name
            // and then the full path break ties, so the order is fully determined.
            var joinedDomains = manifestsToSort.Select(manifestPair => Tuple.Create(manifestPair.Key, manifestPair.Value)).ToList().OrderBy(manifestPair => { manifestPair.Item2.TryGetValue("pfm_title", out object titleObject); return titleObject as string; }).ThenBy(manifestPair => Path.GetFileName(manifestPair.Item1.LocalPath)).ThenBy(manifestPair => manifestPair.Item1.LocalPath).Select(tuple => tuple.Item2);
            return joinedDomains.ToList();
        }
        #endregion // Reader Shared Methods
    }
}
