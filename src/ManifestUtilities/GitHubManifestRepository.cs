/*
 * Keeps a local copy of a manifest repository hosted on github.com. CheckForUpdatesAndUpdateAsync
 * drives each pass: CheckForUpdatesAsync fetches Manifests/index from the raw-content server,
 * stores it in two fields and compares it with the saved standardized index. DownloadUpdatesAsync
 * then uses those fields to fetch new, newer or locally missing files into the originals folder
 * and delete dropped ones. It deletes the standardized index file first and rewrites it last, so
 * an interrupted pass leaves IsReady false and makes the next check request every file. Results of
 * processing the originals go to a last-updates plist that the constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NORSANEX.Manifests
{
    public class GitHubManifestRepository : UpdatingManifestRepository
    {
        /// <summary>
        /// Shared by every instance for both the index request and the per-file downloads; nothing
        /// here disposes it.
        /// </summary>
        public static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// The server of the repositories' raw files, that every download address is built on.
        /// </summary>
        public static Uri UserContentHostUri { get; set; } = new Uri("https://raw.githubusercontent.com/");

        /// <summary>
        /// Set only by the constructor, which rejects null; the string constructors parse it with
        /// new Uri first, so a malformed string throws there instead.
        /// </summary>
        public Uri RepositoryAddress { get; private set; }
        /// <summary>
        /// Public and writable after construction; every derived address reads it on demand, and
        /// IsReady and CheckForUpdatesAndUpdateAsync reject it when IsBranchNameValid fails.
        /// </summary>
        public string Branch;

        /// <summary>
        /// Null until the constructor reads a saved last-updates plist or
        /// ProcessChangesToOriginalsAsync records a non-empty set of results.
        /// </summary>
        public LastUpdates LastUpdates;

        public Uri UserContentRootUri
        {
            get
            {
                if (RepositoryAddress.Host == "github.com" || RepositoryAddress.Host == "www.github.com")
                {
                    return new Uri(new Uri(UserContentHostUri, RepositoryAddress.PathAndQuery.Trim('/') + "/"), Branch.Trim('/') + "/");
                }
                return null;
            }
        }

        public Uri ManifestsIndexUri => UserContentRootUri is Uri root ? new Uri(root, "Manifests/index") : null;

        public Uri IconsIndexUri => UserContentRootUri is Uri root ? new Uri(root, "Icons/index") : null;

        /// <summary>
        /// The originals folder is local-originals/ under the storage root; the constructor creates
        /// it.
        /// </summary>
        public override Uri OriginalManifestsDirectory => UriUnderRoot("local-originals/");

        /// <summary>
        /// Where DownloadUpdatesAsync keeps a copy of the latest downloaded index text.
        /// </summary>
        public Uri OriginalIndexUri => UriUnderOriginal("index");

        /// <summary>
        /// Marks the last completed download: it holds the same downloaded index text, written
        /// after the originals were processed, and its absence makes CheckForUpdatesAsync request
        /// every file.
        /// </summary>
        public virtual Uri StandardizedIndexUri => UriUnderRoot("standardized-index." + GlobalConstants.PlistFileExtention);

        /// <summary>
        /// Path.ChangeExtension adds the plist extension to the bare name, giving last-updates with
        /// that extension.
        /// </summary>
        private Uri LastUpdatesUri => UriUnderRoot(Path.ChangeExtension("last-updates", GlobalConstants.PlistFileExtention));

        /// <summary>
        /// Raw index text from the latest CheckForUpdatesAsync; DownloadUpdatesAsync does nothing
        /// while it is null and writes this text to both index files.
        /// </summary>
        private string LastDownloadedIndex;

        /// <summary>
        /// Parsed form of LastDownloadedIndex, returned whole as the download list when no usable
        /// standardized index exists.
        /// </summary>
        private List<IndexItem> LastDownloadedIndexProcessed;

        /// <summary>
        /// True only when the base class is ready, the address and branch pass validation and the
        /// standardized index file exists locally, which DownloadUpdatesAsync writes only as its
        /// last step.
        /// </summary>
        public override bool IsReady
        {
            get
            {
                if (base.IsReady is false)
                {
                    return false;
                }

                var standardizedIndexUri = StandardizedIndexUri;
                if (standardizedIndexUri == null)
                {
                    return false;
                }

                if (IsAddressValid(RepositoryAddress.AbsoluteUri) is false || IsBranchNameValid(Branch) is false)
                {
                    return false;
                }

                return File.Exists(standardizedIndexUri.LocalPath);
            }
        }

        public override bool IsProfileManifestsRepository => true;

        /// <summary>
        /// Appends commits/&lt;branch&gt; to the repository path: path /owner/repo with branch
        /// master becomes /owner/repo/commits/master. Null when either part is missing.
        /// </summary>
        public Uri CommitLogUri
        {
            get
            {
                Uri repositoryAddress = RepositoryAddress;
                string branch = Branch;
                if (repositoryAddress == null || branch == null)
                {
                    return null;
                }

                UriBuilder builder = new UriBuilder(repositoryAddress);
                builder.Path = string.Join("/", builder.Path.Trim('/'), "commits", branch);
                return builder.Uri;
            }
        }

        /// <summary>
        /// Hides the base property with a typed view; the getter casts, so it relies on the
        /// GitHubRepositoryStatus the constructor assigns, and any other status type set through
        /// the base would make it throw InvalidCastException.
        /// </summary>
        public new GitHubRepositoryStatus Status
        {
            get => (GitHubRepositoryStatus)base.Status;
            set => base.Status = value;
        }

        /// <summary>
        /// The string goes through new Uri, so a null or malformed address throws from that call
        /// rather than as RepositoryAddressUriNullException; the branch falls back to
        /// DefaultBranchName.
        /// </summary>
        public GitHubManifestRepository(Uri localStorageRootDirectory, string repositoryAddress) : this(localStorageRootDirectory, new Uri(repositoryAddress), null)
        {
        }

        public GitHubManifestRepository(Uri localStorageRootDirectory, string repositoryAddress, string branch) : this(localStorageRootDirectory, new Uri(repositoryAddress), branch)
        {
        }

        public GitHubManifestRepository(Uri localStorageRootDirectory, Uri repositoryAddress, string branch) : base(localStorageRootDirectory)
        {
            // Assigned first so the typed Status getter works from the start.
            Status = new GitHubRepositoryStatus();

            if (repositoryAddress != null)
            {
                RepositoryAddress = repositoryAddress;
            }
            else
            {
                throw new RepositoryAddressUriNullException();
            }

            // Ensures the originals folder exists before anything writes to it or lists it.
            if (Directory.Exists(OriginalManifestsDirectory.LocalPath) is false)
            {
                Directory.CreateDirectory(OriginalManifestsDirectory.LocalPath);
            }

            // Only null falls back to the default; an empty string is kept and later fails
            // IsBranchNameValid.
            Branch = branch ?? DefaultBranchName;

            object readLastUpdates = null;
            // A missing or unreadable last-updates file is not an error: LastUpdates just stays
            // null.
            try
            {
                readLastUpdates = PlistCS.Plist.readPlist(LastUpdatesUri.LocalPath);
            }
            catch
            {
            }

            if (readLastUpdates is Dictionary<string, object> lastUpdatesNode)
            {
                LastUpdates = LastUpdates.FromPropertyList(lastUpdatesNode);
            }
        }

        /// <summary>
        /// Runs one full update pass and reports problems through Status.Exceptions rather than by
        /// throwing. Order: validate address and branch, process pending changes to the originals,
        /// fetch and compare the index, download the delta, then check the manifests for errors;
        /// every early exit calls SetStatusToNotUpdating first.
        /// </summary>
        public override async Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken)
        {
            Status.IsCheckingForUpdates = true;

            // Reset here; it becomes Valid once the index is fetched and parsed, or Invalid when
            // that step throws.
            Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.NotValidated;

            // Exceptions from the previous pass are dropped, so Status shows this pass alone.
            Status.Exceptions.Clear();

            if (IsAddressValid(RepositoryAddress.AbsoluteUri) is false)
            {
                Status.Exceptions.Add(new RepositoryAddressIsInvalidException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

            if (IsBranchNameValid(Branch) is false)
            {
                Status.Exceptions.Add(new RepositoryBranchNameIsInvalidException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

            // Local changes are processed before the network check, and any failure here is
            // discarded so it never stops the check.
            try
            {
                await ProcessChangesToOriginalsAsync(cancellationToken);
            }
            catch
            {
            }

            Dictionary<string, object> checkingResults;
            // Any failure to fetch or parse the index, including an HTTP status mapped to a
            // repository exception, marks the repository Invalid.
            try
            {
                checkingResults = await CheckForUpdatesAsync();
            }
            catch (Exception readException)
            {
                Status.Exceptions.Add(readException);
                SetStatusToNotUpdating(cancellationToken);

                Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.Invalid;

                return;
            }

            // This is implied to be valid outside the try-catch above.
            Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.Valid;

            // Missing keys fall back to empty lists: a full download carries no
            // EliminatedFilePaths, and an empty result (no standardized index address) means
            // nothing is downloaded.
            checkingResults.TryGetValue("UpdatesAvailable", out object rawStorageItemsHavingAvailableUpdate);
            List<IndexItem> indexItemsHavingAvailableUpdate =
                rawStorageItemsHavingAvailableUpdate as List<IndexItem> ?? new List<IndexItem>();

            checkingResults.TryGetValue("EliminatedFilePaths", out object rawEliminatedFilePaths);
            List<string> eliminatedFilePaths = rawEliminatedFilePaths as List<string> ?? new List<string>();

            // With nothing changed the download is skipped, which also leaves the standardized
            // index file untouched.
            if (indexItemsHavingAvailableUpdate.Count() > 0 || eliminatedFilePaths.Count > 0)
            {
                // A failed download leaves ValidationStatus as Valid and skips the manifest error
                // check.
                try
                {
                    await DownloadUpdatesAsync(indexItemsHavingAvailableUpdate, eliminatedFilePaths, cancellationToken);
                }
                catch (Exception readException)
                {
                    Status.Exceptions.Add(readException);
                    SetStatusToNotUpdating(cancellationToken);
                    return;
                }
            }
            // Runs even when there was nothing to download; a failure is recorded but the pass
            // still ends normally.
            try
            {
                CheckForManifestErrors();
            }
            catch (Exception exception)
            {
                Status.Exceptions.Add(exception);
            }
            SetStatusToNotUpdating(cancellationToken);
        }

        /// <summary>
        /// Fetches Manifests/index, stores its text and parsed list in the fields
        /// DownloadUpdatesAsync needs, and returns a dictionary keyed UpdatesAvailable (list of
        /// IndexItem), EliminatedFilePaths (list of string) and UpdateKind (DownloadAll or
        /// DownloadDelta). Failures are thrown, not returned.
        /// </summary>
        public async Task<Dictionary<string, object>> CheckForUpdatesAsync()
        {
            Dictionary<string, object> updates = new Dictionary<string, object>();

            Uri manifestsIndexUri = ManifestsIndexUri;
            if (manifestsIndexUri == null)
            {
                throw new RepositoryNoGitHubIndexUriException();
            }

            // Exceptions from the request itself pass to the caller unchanged; only unsuccessful
            // status codes are mapped below, 404 and 408 to their own types and every other code
            // to RepositoryGitHubRequestFailedException.
            HttpResponseMessage response = await HttpClient.GetAsync(manifestsIndexUri);
            if (response.IsSuccessStatusCode is false)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new RepositoryGitHubCouldNotFindException();
                }
                if (response.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    throw new RepositoryGitHubTimedOut();
                }

                throw new RepositoryGitHubRequestFailedException();
            }

            string downloadedIndex = await response.Content.ReadAsStringAsync();

            LastDownloadedIndex = downloadedIndex;

            List<IndexItem> downloadedIndexProcessed = ProcessIndex(downloadedIndex);
            if (downloadedIndexProcessed == null)
            {
                throw new RepositoryParsingDownloadedIndexFailedException();
            }

            LastDownloadedIndexProcessed = downloadedIndexProcessed;

            // Without a standardized index address the result stays empty, so the caller downloads
            // nothing.
            Uri standardizedIndexLocalFileUri = StandardizedIndexUri;
            if (standardizedIndexLocalFileUri == null)
            {
                return updates;
            }

            // No standardized index file means no download has completed since the last one began,
            // so every parsed item is requested.
            if (File.Exists(standardizedIndexLocalFileUri.LocalPath) is false)
            {
                // Implies we do not have ANY [pre-]standardized manifest.
                updates["UpdatesAvailable"] = LastDownloadedIndexProcessed;
                updates["UpdateKind"] = "DownloadAll";
                // We also do not have ANY standardized manifest in this case.
                return updates;
            }

            string standardizedIndex;
            using (StreamReader reader = new StreamReader(StandardizedIndexUri.LocalPath, System.Text.Encoding.UTF8))
            {
                standardizedIndex = await reader.ReadToEndAsync();
            }

            // Are we going to actually read it? We need a separate, array, of items to download from the indexes, anyways.
            // Let efficient delta calculator deal with that.
            List<IndexItem> standardizedIndexProcessed = ProcessIndex(standardizedIndex);
            if (standardizedIndexProcessed == null)
            {
                // Implies the current standardized index does not parse? Should never be hit.
                updates["UpdatesAvailable"] = LastDownloadedIndexProcessed;
                updates["UpdateKind"] = "DownloadAll";
                return updates;
            }

            // Delta case, matched by path: with saved paths a, b and downloaded paths b, c, item c
            // is fetched (b too if newer or missing locally) and a is deleted.
            updates["UpdatesAvailable"] = ChangedIndexItems(downloadedIndexProcessed, standardizedIndexProcessed);
            updates["EliminatedFilePaths"] = EliminatedIndexItemPaths(downloadedIndexProcessed, standardizedIndexProcessed);
            updates["UpdateKind"] = "DownloadDelta";
            return updates;
        }

        /// <summary>
        /// Needs a prior CheckForUpdatesAsync, because it returns at once while LastDownloadedIndex
        /// is null. The standardized index file is deleted first and rewritten only after every
        /// download and the processing of the originals succeed. If any step throws or is
        /// cancelled, the next check finds no standardized index and requests every file again.
        /// </summary>
        public async Task DownloadUpdatesAsync(List<IndexItem> indexItemsHavingAvailableUpdate,
                                                     List<string> eliminatedFilePaths,
                                                     CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string lastDownloadedIndex = LastDownloadedIndex;
            if (lastDownloadedIndex == null)
            {
                return;
            }

            // We need to do this to stop use's standardized manifests from being stale
            // if new files were added or they had their path updated...
            // otherwise, we could just keep using the standardized manifests that already exist,
            // without having to delete them.
            File.Delete(StandardizedIndexUri.LocalPath);

            // Preserve the original index.
            StreamWriter writer = new StreamWriter(OriginalIndexUri.LocalPath, append: false, System.Text.Encoding.UTF8);
            try
            {
                await writer.WriteAsync(lastDownloadedIndex);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }

            List<Task> downloadTasks = new List<Task>();
            // Downloads start concurrently here and are awaited together below; each item's Path
            // is resolved relative to the branch root and to the originals folder, so it must not
            // begin with a slash.
            foreach (var indexItem in indexItemsHavingAvailableUpdate)
            {
                Uri downloadAddress = new Uri(UserContentRootUri, indexItem.Path);
                Uri savingLocation = UriUnderOriginal(indexItem.Path);
                downloadTasks.Add(DownloadIndividualFileAsync(downloadAddress, savingLocation, cancellationToken));
            }

            // Dropped files are removed while the downloads are still in flight.
            if (eliminatedFilePaths != null)
            {
                List<Uri> eliminatedUris = eliminatedFilePaths.Select((string eliminatedFilePath) => UriUnderOriginal(eliminatedFilePath)).ToList();
                SafelyRemoveLocalStorageFiles(eliminatedUris);
            }

            // If any download fails, Task.WhenAll throws once all have finished and the steps
            // below, including rewriting the standardized index, are skipped.
            await Task.WhenAll(downloadTasks);

            cancellationToken.ThrowIfCancellationRequested();

            // Processes the originals now on disk before the standardized index is written back.
            await ProcessChangesToOriginalsAsync(cancellationToken);

            // We need this so that we don't check for downloads again if we were shutdown right after last change to standardized manifests,
            // and will be 'running' the next update from a zero-update state.
            // (I HATE mutable state.)
            writer = new StreamWriter(StandardizedIndexUri.LocalPath, append: false, System.Text.Encoding.UTF8);
            try
            {
                await writer.WriteAsync(lastDownloadedIndex);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Fetches one file and writes it over any existing copy at savingLocation. Two checks
        /// first skip the file without an error: its path relative to the storage root must pass
        /// IsPathSanitary, and its local path must start with the storage root's local path.
        /// </summary>
        private async Task DownloadIndividualFileAsync(Uri downloadAddress, Uri savingLocation, CancellationToken cancellationToken)
        {
            if (UpdatingManifestRepository.IsPathSanitary(LocalStorageRootDirectory.MakeRelativeUriUnescaped(savingLocation).OriginalString) is false)
            {
                return;
            }

            if (savingLocation.LocalPath.StartsWith(LocalStorageRootDirectory.LocalPath) is false)
            {
                return;
            }

            // A non-success status throws, which fails the whole Task.WhenAll in
            // DownloadUpdatesAsync.
            HttpResponseMessage response = await HttpClient.GetAsync(downloadAddress, cancellationToken);
            if (response.IsSuccessStatusCode is false)
            {
                throw new RepositoryGitHubRequestFailedException();
            }

            Stream stream = await response.Content.ReadAsStreamAsync();
            Uri fastenedSavingDirectoryUri = new Uri(Utilities.FastenDirectoryPath(Path.GetDirectoryName(savingLocation.LocalPath)));

            // Creates any missing parent folders for nested index paths.
            if (Directory.Exists(fastenedSavingDirectoryUri.LocalPath) is false)
            {
                Directory.CreateDirectory(fastenedSavingDirectoryUri.LocalPath);
            }

            using (FileStream fileStream = File.Create(savingLocation.LocalPath))
            {
                stream.Seek(0, SeekOrigin.Begin);
                await stream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Parses index plist text into a flat list of IndexItem, expecting category to domain to
        /// attributes, where attributes may hold path (string), modified (date) and version
        /// (integer). Returns null when the text is not a plist or its root is not a dictionary;
        /// wrongly shaped entries are skipped instead. Example: { Cat: { com.example: { path:
        /// Cat/com.example.plist, version: 3 } } } gives one item with indexDomain com.example,
        /// that Path, Version 3 and Modified null.
        /// </summary>
        public static List<IndexItem> ProcessIndex(string index)
        {
            object value;

            try
            {
                value = PlistCS.Plist.readPlistSource(index);
            }
            catch
            {
                return null;
            }

            if (value is Dictionary<string, object> result is false)
            {
                return null;
            }

            List<IndexItem> indexUpdates = new List<IndexItem>();
            foreach (var record in result)
            {
                string category = record.Key;
                // The ManagedPreferencesDeveloper category is left out entirely.
                if (category == "ManagedPreferencesDeveloper")
                {
                    continue;
                }

                if (record.Value is Dictionary<string, object> recordDef is false)
                {
                    continue;
                }

                foreach (var update in recordDef)
                {
                    string domain = update.Key;

                    if (update.Value is Dictionary<string, object> domainAttributes is false)
                    {
                        continue;
                    }

                    // A missing or non-date modified value leaves Modified null, which
                    // ChangedIndexItems treats as no date to compare.
                    DateTime? lastUpdated = null;
                    if (domainAttributes.TryGetValue("modified", out object readDateValue)
                        && readDateValue is DateTime readDate)
                    {
                        lastUpdated = readDate;
                    }

                    string resolvedLocalPath = domainAttributes.TryGetValue("path", out object pathObject) ? pathObject as string : null;

                    // Entries whose path fails IsPathSanitary are dropped, so every returned Path
                    // has passed this check.
                    if (UpdatingManifestRepository.IsPathSanitary(resolvedLocalPath) is false)
                    {
                        continue;
                    }

                    long? version = null;
                    // Only a value the plist reader returns as long is taken; anything else leaves
                    // Version null.
                    if (domainAttributes.TryGetValue("version", out object readVersionNumber) && readVersionNumber is long readVersionNumberLong)
                    {
                        version = readVersionNumberLong;
                    }

                    IndexItem newIndexUpdate = new IndexItem
                    {
                        indexDomain = domain,
                        Modified = lastUpdated,
                        Path = resolvedLocalPath,
                        Version = version
                    };

                    indexUpdates.Add(newIndexUpdate);
                }
            }

            return indexUpdates;
        }

        /// <summary>
        /// Picks the recentIndex items to download, matching on Path: an item is chosen when its
        /// path is absent from earlierIndex, when both sides give a modified time and the recent
        /// one is later, or when no local original has that relative path. Version is not compared.
        /// A duplicate Path in earlierIndex makes ToDictionary throw ArgumentException.
        /// </summary>
        public List<IndexItem> ChangedIndexItems(List<IndexItem> recentIndex, List<IndexItem> earlierIndex)
        {
            List<IndexItem> changedIndexItems = new List<IndexItem>();

            Dictionary<string, IndexItem> earlierIndexItemsKeyedByPath = earlierIndex.ToDictionary(item => item.Path, item => item);
            // Local originals are listed once, as paths relative to the originals folder, so they
            // can be compared with index paths.
            List<string> earlierDownloadedManifestsPaths = EnumeratedOriginalManifests().Select((Uri originalManifestUri) => {
                return OriginalManifestsDirectory.MakeRelativeUri(originalManifestUri).ToString();
            }).ToList();

            foreach (var recentIndexItem in recentIndex)
            {
                if (earlierIndexItemsKeyedByPath.TryGetValue(recentIndexItem.Path, out IndexItem earlierIndexItem) is false)
                {
                    // It was not in Earlier index.
                    // Thus, it's new, and we need to download it.
                    changedIndexItems.Add(recentIndexItem);
                    continue;
                }

                DateTime? recentLastModifiedDate = recentIndexItem.Modified;
                DateTime? earlierLastModifiedDate = earlierIndexItem.Modified;
                // Equal or earlier times, or a time missing on either side, fall through to the
                // local-file check; 10:00 earlier and 11:00 recent selects the item.
                if (recentLastModifiedDate.HasValue && earlierLastModifiedDate.HasValue && recentLastModifiedDate.GetValueOrDefault() > earlierLastModifiedDate.GetValueOrDefault())
                {
                    // new one is modified, modified time is different.
                    // thus, we need to download it.
                    changedIndexItems.Add(recentIndexItem);
                    continue;
                }

                // No changes...
                // Check if it even exists locally...
                // and if no, add it to the items to download...
                bool isThereADownloadedFileForIndexItem = earlierDownloadedManifestsPaths.Contains(recentIndexItem.Path);
                if (isThereADownloadedFileForIndexItem is false)
                {
                    changedIndexItems.Add(recentIndexItem);
                }
            }

            return changedIndexItems;
        }

        /// <summary>
        /// After the base processing, a non-empty Status.LastResults becomes the new LastUpdates,
        /// stamped with local time, and is written over the last-updates plist the constructor
        /// reads. An empty or null result set leaves both the field and the file as they were.
        /// </summary>
        public override async Task ProcessChangesToOriginalsAsync(CancellationToken cancellationToken)
        {
            await base.ProcessChangesToOriginalsAsync(cancellationToken);

            var lastResults = Status.LastResults;
            if (lastResults != null && lastResults.Count > 0)
            {
                LastUpdates lastUpdates = new LastUpdates
                {
                    UpdateTime = DateTime.Now,
                    UpdateResultsItems = Status.LastResults.Values.ToList()
                };

                LastUpdates = lastUpdates;
                Dictionary<string, object> lastUpdatesPlistNode = lastUpdates.ToPropertyList();

                using (StreamWriter writer = new StreamWriter(LastUpdatesUri.LocalPath))
                {
                    await writer.WriteAsync(PlistCS.Plist.writeXml(lastUpdatesPlistNode));
                }
            }
        }

        /// <summary>
        /// Paths in earlierIndex that recentIndex lacks; Except also collapses duplicates. Example:
        /// earlier a, b, c and recent b, c, d give a.
        /// </summary>
        public static List<string> EliminatedIndexItemPaths(List<IndexItem> recentIndex, List<IndexItem> earlierIndex)
        {
            List<string> earlierIndexPathItems = earlierIndex.Select(indexItem => indexItem.Path).ToList();
            List<string> recentIndexPathItems = recentIndex.Select(indexItem => indexItem.Path).ToList();
            List<string> eliminatedIndexItemPaths = earlierIndexPathItems.Except(recentIndexPathItems).ToList();
            return eliminatedIndexItemPaths;
        }

        public static bool IsAddressValid(string address)
        {
            Uri url;
            try
            {
                url = new Uri(address);
            }
            catch
            {
                return false;
            }
            if ((url.IdnHost == "github.com") is false && (url.IdnHost == "www.github.com") is false)
            {
                return false; // URL Host is not 'github.com' or 'www.github.com'.
            }

            if (url.Segments.Count() != 3)
            {
                return false; // Invalid GitHub URL.
            }

            return true;
        }

        /// <summary>
        /// Rejects null or empty names and names with a segment starting with a dot or ending in
        /// .lock, a double dot, a space, any of ~ ^ : ? * [ or a backslash, a control character, a
        /// leading, trailing or doubled slash, a trailing dot, or @ alone. Example: feature/login
        /// passes, while feature/.login, a..b and release/ fail.
        /// </summary>
        public static bool IsBranchNameValid(string branchName)
        {
            if (String.IsNullOrEmpty(branchName))
            {
                return false;
            }

            // Splitting on slashes lets the leading-dot and .lock rules apply to each segment, not
            // just the whole name.
            List<string> branchNameSegments = branchName.Split('/').ToList();

            List<char> invalidCharacters = new List<char>
            {
                Convert.ToChar(127),
                ' ',
                '~',
                '^',
                ':',
                '?',
                '*',
                '['
            };

            bool validBranchName = branchNameSegments.Any((string segment) => segment.EndsWith(".lock")) is false
            && branchNameSegments.Any((string segment) => segment.StartsWith(".")) is false
            && branchName.Contains("..") is false
            && invalidCharacters.Any((char character) => { return branchName.Contains(character); }) is false
            && branchName.Any((char character) => { return Char.IsControl(character); }) is false
            && branchName.StartsWith("/") is false
            && branchName.EndsWith("/") is false
            && branchName.Contains("//") is false
            && branchName.EndsWith(".") is false
            && branchName != "@"
            && branchName.Contains("\\") is false;

            return validBranchName;
        }

        /// <summary>
        /// Used by the constructor whenever no branch is given.
        /// </summary>
        public static string DefaultBranchName => "master";
    }
}
