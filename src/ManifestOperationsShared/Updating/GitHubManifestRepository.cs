/*
 * Keeps a local copy of the manifests in one branch of a GitHub repository, fetched through
 * raw.githubusercontent.com. CheckForUpdatesAndUpdateAsync drives each cycle: it validates address
 * and branch, calls CheckForUpdatesAsync to download the remote index and compare it with the
 * saved standardized index, then calls DownloadUpdatesAsync to fetch changed files in parallel,
 * delete removed ones and reprocess the originals. CheckForUpdatesAsync has to run before
 * DownloadUpdatesAsync on the same instance, because the raw index text it keeps in
 * LastDownloadedIndex is what DownloadUpdatesAsync writes to disk. The standardized index file
 * acts as a completion marker: it is deleted when a download starts and rewritten only at the end.
 * If a run fails partway, IsReady stays false and the next check downloads everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading;


namespace NORSANEX.Manifests
{
    public class GitHubManifestRepository : UpdatingManifestRepository
    {
        public Uri RepositoryAddress { get; private set; }    // Absolute URL of this repository's address on the internet, not user content url.
        /// <summary>
        /// Public field that every URI property reads live, so changing it redirects later
        /// downloads; the constructor substitutes DefaultBranchName for null.
        /// </summary>
        public string Branch;
        /// <summary>
        /// One client shared by every instance, used for both the index request and the individual
        /// file downloads.
        /// </summary>
        public static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Raw text of the last index fetched by CheckForUpdatesAsync; it stays null until then,
        /// and while it is null DownloadUpdatesAsync returns without doing anything.
        /// </summary>
        private string LastDownloadedIndex;
        /// <summary>
        /// Parsed form of LastDownloadedIndex; CheckForUpdatesAsync returns it whole whenever a
        /// full download is needed.
        /// </summary>
        private List<IndexItem> LastDownloadedIndexProcessed;

        public Uri UserContentRootUri
        {
            get
            {
                if (RepositoryAddress.Host == "github.com" || RepositoryAddress.Host == "www.github.com")
                {
                    return new Uri(new Uri(new Uri("https://raw.githubusercontent.com/"), RepositoryAddress.PathAndQuery.Trim('/') + "/"), Branch.Trim('/') + "/");
                }
                return null;
            }
        }
        /// <summary>
        /// Remote index of the Manifests folder at the branch root; it is null when
        /// UserContentRootUri is null, and CheckForUpdatesAsync reports that case as
        /// RepositoryNoGitHubIndexUriException.
        /// </summary>
        public Uri ManifestsIndexUri
        {
            get
            {
                var userContentRoot = UserContentRootUri;
                if (userContentRoot != null)
                {
                    return new Uri(userContentRoot, "Manifests/index");
                }
                return null;
            }
        }
        /// <summary>
        /// Remote Icons index under the branch root, built the same way and null for hosts other
        /// than GitHub.
        /// </summary>
        public Uri IconsIndexUri
        {
            get
            {
                var userContentRoot = UserContentRootUri;
                if (userContentRoot != null)
                {
                    return new Uri(userContentRoot, "Icons/index");
                }
                return null;
            }
        }

        /// <summary>
        /// Downloaded originals are kept in the local-originals folder under the storage root,
        /// which the constructor creates.
        /// </summary>
        public override Uri OriginalManifestsDirectory
        {
            get => UriUnderRoot("local-originals/");
        }
        /// <summary>
        /// Location where DownloadUpdatesAsync saves the raw remote index, next to the downloaded
        /// originals.
        /// </summary>
        public Uri OriginalIndexUri
        {
            get => UriUnderOriginal("index");
        }

        /// <summary>
        /// Local copy of the remote index, written only when a download cycle finishes; IsReady and
        /// CheckForUpdatesAsync take its existence to mean an earlier download completed.
        /// </summary>
        public virtual Uri StandardizedIndexUri
        {
            get => UriUnderRoot("standardized-index." + GlobalConstants.PlistFileExtention);
        }

        /// <summary>
        /// Checks run in this order: base readiness, a non-null standardized index URI, a valid
        /// address and branch, and finally that the standardized index file exists on disk.
        /// </summary>
        public override bool IsReady
        {
            get
            {
                if (base.IsReady == false)
                {
                    return false;
                }
                var standardizedIndexUri = StandardizedIndexUri;
                if (standardizedIndexUri == null)
                {
                    return false;
                }
                if (!IsAddressValid(RepositoryAddress.AbsoluteUri) || !IsBranchNameValid(Branch))
                {
                    return false;
                }
                return File.Exists(standardizedIndexUri.LocalPath);
            }
        }

        /// <summary>
        /// Always true here, unlike LocalManifestRepository, which decides by reading a Manifests
        /// index in its originals.
        /// </summary>
        public override bool IsProfileManifestsRepository => true;

        public Uri CommitLogUri
        {
            get
            {
                var repositoryAddress = RepositoryAddress;
                var branch = Branch;
                if (repositoryAddress == null || branch == null)
                {
                    return null;
                }
                var builder = new UriBuilder(repositoryAddress);
                builder.Path = String.Join("/", new string[] { builder.Path.Trim('/'), "commits", branch });
                return builder.Uri;
            }
        }

        /// <summary>
        /// Hides the base Status behind the GitHub-specific type; the getter casts, so base.Status
        /// must hold a GitHubRepositoryStatus, which the constructor assigns first.
        /// </summary>
        public new GitHubRepositoryStatus Status
        {
            get
            {
                return (GitHubRepositoryStatus)base.Status;
            }
            set
            {
                base.Status = value;
            }
        }

        /// <summary>
        /// The string overloads parse the address with new Uri; this one passes a null branch,
        /// which becomes DefaultBranchName.
        /// </summary>
        public GitHubManifestRepository(Uri localStorageRootDirectory, string repositoryAddress): this(localStorageRootDirectory, new Uri(repositoryAddress), null) { }
        public GitHubManifestRepository(Uri localStorageRootDirectory, string repositoryAddress, string branch) : this(localStorageRootDirectory, new Uri(repositoryAddress), branch) { }
        public GitHubManifestRepository(Uri localStorageRootDirectory, Uri repositoryAddress, string branch) : base(localStorageRootDirectory)
        {
            // Assigned before anything else so that the cast in the Status getter succeeds.
            Status = new GitHubRepositoryStatus();

            Uri localRepositoryAddress;
            if (repositoryAddress != null)
            {
				localRepositoryAddress = repositoryAddress;
            } else
            {
                // A null address is rejected before any directory is created.
                throw new RepositoryAddressUriNullException();
            }

            // Creates local-originals under the storage root so that downloads and enumeration
            // have a folder to work in.
            if (!Directory.Exists(OriginalManifestsDirectory.LocalPath))
            {
                Directory.CreateDirectory(OriginalManifestsDirectory.LocalPath);
            }

            RepositoryAddress = localRepositoryAddress;
            Branch = branch ?? DefaultBranchName;
        }
        
        /// <summary>
        /// Runs one full update cycle and records each failure in Status.Exceptions instead of
        /// throwing it.
        /// </summary>
        public override async Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken)
        {
            // Exceptions from the previous run are cleared and validation is reset, so Status
            // describes only this run.
            Status.IsCheckingForUpdates = true;
            Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.NotValidated;
            Status.Exceptions.Clear();

            // Address and branch are checked before any network call; if either is invalid, the
            // run ends with validation still NotValidated.
            if (!IsAddressValid(RepositoryAddress.AbsoluteUri))
            {
                Status.Exceptions.Add(new RepositoryAddressIsInvalidException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }
            if (!IsBranchNameValid(Branch))
            {
                Status.Exceptions.Add(new RepositoryBranchNameIsInvalidException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

			try
			{
				await ProcessChangesToOriginalsAsync(cancellationToken);
			}
			catch
			{
                // This is intended to do nothing.
                // Http requests will keep working even if the Originals folder can't be processed.
			}


            Dictionary<string, object> updateResults;
            try
            {
                // An exception thrown here (no index URI, a failed HTTP request or an unreadable
                // index) marks the repository Invalid; reaching the next line marks it Valid.
                updateResults = await CheckForUpdatesAsync();
            }
            catch (Exception exception)
            {
                Status.Exceptions.Add(exception);
                SetStatusToNotUpdating(cancellationToken);
                Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.Invalid;
                return;
            }
            Status.ValidationStatus = GitHubRepositoryStatus.ValidationStatuses.Valid;

            // Missing keys become empty lists. This covers the empty result returned when there is
            // no standardized index URI, and DownloadAll results that have no EliminatedFilePaths.
            updateResults.TryGetValue("UpdatesAvailable", out object updates);
            var updatesAvailable = updates as List<IndexItem> ?? new List<IndexItem>();
            updateResults.TryGetValue("EliminatedFilePaths", out object eliminatedFilePathsObject);
            var eliminatedFilePaths = eliminatedFilePathsObject as List<string> ?? new List<string>();

            // Downloading happens only when something changed or was removed; otherwise the run
            // goes straight to the manifest error check.
            if (updatesAvailable.Count() > 0 || eliminatedFilePaths.Count > 0)
            {
                try
                {
                    // A download failure ends the run without the error check and leaves the
                    // standardized index deleted, so the next run downloads everything.
                    await DownloadUpdatesAsync(updatesAvailable, eliminatedFilePaths, cancellationToken);
                }
                catch (Exception exception)
                {
                    Status.Exceptions.Add(exception);
                    SetStatusToNotUpdating(cancellationToken);
                    return;
                }
            }

            try
            {
                // Errors found here are recorded but do not stop the run; the status is still
                // reset below.
                CheckForManifestErrors();
            }
            catch (Exception exception)
            {
                Status.Exceptions.Add(exception);
            }

            SetStatusToNotUpdating(cancellationToken);
            return;
        }
        /// <summary>
        /// Returns a dictionary with UpdatesAvailable (a List&lt;IndexItem&gt;),
        /// EliminatedFilePaths (a List&lt;string&gt;, present only for deltas) and UpdateKind
        /// ("DownloadAll" or "DownloadDelta"). The dictionary is empty when there is no
        /// standardized index URI.
        /// </summary>
        public async Task<Dictionary<string, object>> CheckForUpdatesAsync()
        {
            Dictionary<string, object> updates = new Dictionary<string, object>();

            var manifestsIndexUri = ManifestsIndexUri;
            if (manifestsIndexUri == null)
            {
                throw new RepositoryNoGitHubIndexUriException();
            }

            // Failed responses map to exceptions: 404 to RepositoryGitHubCouldNotFindException,
            // 408 to RepositoryGitHubTimedOut, and every other failure to
            // RepositoryGitHubRequestFailedException.
            HttpResponseMessage response = await HttpClient.GetAsync(manifestsIndexUri);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new RepositoryGitHubCouldNotFindException();
                }
                else if (response.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    throw new RepositoryGitHubTimedOut();
                }
                else
                {
                    throw new RepositoryGitHubRequestFailedException();
                }
            }

            string downloadedIndex = await response.Content.ReadAsStringAsync();
            // Stored before parsing so that DownloadUpdatesAsync can later write the exact
            // downloaded text to disk.
            LastDownloadedIndex = downloadedIndex;

            var processedDownloadedIndex = ProcessIndex(downloadedIndex);
            if (processedDownloadedIndex == null)
            {
                throw new RepositoryParsingDownloadedIndexFailedException();
            }
            LastDownloadedIndexProcessed = processedDownloadedIndex;

            var standardizedIndexUri = StandardizedIndexUri;
            if (standardizedIndexUri == null)
            {
                return updates;
            }

            // No earlier standardized index means no download has finished, so every remote entry
            // is returned as an update.
            if (!File.Exists(standardizedIndexUri.LocalPath))
            {
                updates["UpdatesAvailable"] = LastDownloadedIndexProcessed;
                updates["UpdateKind"] = "DownloadAll";
                return updates;
            }

            var standardizedIndexString = string.Empty;
            using (var reader = new StreamReader(StandardizedIndexUri.LocalPath, Encoding.UTF8))
            {
                standardizedIndexString = await reader.ReadToEndAsync();
            }

            // An unreadable local index is treated like a missing one, and the full remote list is
            // returned.
            var standardizedIndex = ProcessIndex(standardizedIndexString);
            if (standardizedIndex == null)
            {
                updates["UpdatesAvailable"] = LastDownloadedIndexProcessed;
                updates["UpdateKind"] = "DownloadAll";
                return updates;
            }

            // Delta case: entries that are new, newer or missing their original file, plus paths
            // that appear only in the local index.
            updates["UpdatesAvailable"] = ChangedIndexItems(recentIndex: processedDownloadedIndex, earlierIndex: standardizedIndex);
            updates["EliminatedFilePaths"] = EliminatedIndexItemPaths(recentIndex: processedDownloadedIndex, earlierIndex: standardizedIndex);
            updates["UpdateKind"] = "DownloadDelta";

            return updates;
        }
		/// <summary>
		/// Must follow CheckForUpdatesAsync on the same instance. The steps run in order: delete
		/// the standardized index, save the raw index among the originals, start all file
		/// downloads, remove eliminated files, wait for the downloads, process the originals, then
		/// write the standardized index. If anything throws before the last step, no standardized
		/// index remains.
		/// </summary>
		public async Task DownloadUpdatesAsync(List<IndexItem> indexItemsHavingAvailableUpdate, List<string> eliminatedFilePaths, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();


			// Download the updated originals
			var downloadedIndex = LastDownloadedIndex;
			if (downloadedIndex == null)
			{
				return;
			}

            // Deleting this first means that a failure anywhere below leaves IsReady false and
            // forces DownloadAll on the next check.
            File.Delete(StandardizedIndexUri.LocalPath);
			using (var writer = new StreamWriter(OriginalIndexUri.LocalPath, append: false, encoding: Encoding.UTF8))
			{
				await writer.WriteAsync(downloadedIndex);
			}

			var individualDownloadTasks = new List<Task>(); 
			// Each file is fetched from the branch root by its index path and saved at the same
			// relative path under the originals folder; all downloads run at the same time.
			foreach (var indexItem in indexItemsHavingAvailableUpdate)
			{
				var downloadAddress = new Uri(UserContentRootUri, indexItem.Path);
				var savingLocation = UriUnderOriginal(indexItem.Path);

				individualDownloadTasks.Add(DownloadIndividualFileAsync(downloadAddress, savingLocation, cancellationToken));
			}
			if (eliminatedFilePaths != null)
			{
                // Eliminated files are removed while the downloads are still running, before
                // Task.WhenAll.
                var eliminatedFileUris = eliminatedFilePaths.Select(eliminatedFilePath => UriUnderOriginal(eliminatedFilePath)).ToList();
				SafelyRemoveLocalStorageFiles(eliminatedFileUris);
			}
			// Awaiting WhenAll rethrows the first failed download's exception, which skips both
			// the processing and the standardized index write.
			await Task.WhenAll(individualDownloadTasks);
			cancellationToken.ThrowIfCancellationRequested();


			// Originals are processed only after every file has arrived.
			await ProcessChangesToOriginalsAsync(cancellationToken);


			// Update the standardized index
			using (var writer = new StreamWriter(StandardizedIndexUri.LocalPath, append: false, encoding: Encoding.UTF8))
			{
				// The standardized index gets the same raw text as the originals index, so the
				// next check compares against exactly this download.
				await writer.WriteAsync(downloadedIndex);
			}
		}

		/// <summary>
		/// Returns without downloading when the saving location fails IsPathSanitary relative to
		/// the storage root, or when its local path does not start with the root's local path. An
		/// unsuccessful response throws RepositoryGitHubRequestFailedException.
		/// </summary>
		private async Task DownloadIndividualFileAsync(Uri downloadAddress, Uri savingLocation, CancellationToken cancellationToken)
        {
            if (!IsPathSanitary(LocalStorageRootDirectory.MakeRelativeUri(savingLocation).ToString()))
            {
                return;
            }

            if (!savingLocation.LocalPath.StartsWith(LocalStorageRootDirectory.LocalPath))
            {
                return;
            }

            HttpResponseMessage response = await HttpClient.GetAsync(downloadAddress, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new RepositoryGitHubRequestFailedException();
            }

            Stream stream = await response.Content.ReadAsStreamAsync();

            // Missing parent folders are created so that nested index paths such as
            // folder/sub/file can be saved.
            var savingLocationDirectoryUri = new Uri(Utilities.FastenDirectoryPath(Path.GetDirectoryName(savingLocation.LocalPath)));
            
            if (!Directory.Exists(savingLocationDirectoryUri.LocalPath))
            {
                Directory.CreateDirectory(savingLocationDirectoryUri.LocalPath);
            }

            // File.Create replaces any existing copy of the file.
            using (var fileStream = File.Create(savingLocation.LocalPath))
            {
                stream.Seek(0, SeekOrigin.Begin);
                await stream.CopyToAsync(fileStream);
            }

            return;
        }

        /// <summary>
        /// Expects a top-level dictionary of categories, each mapping a domain key to a dictionary
        /// with optional modified (date), path (string) and version (integer) values. Returns null
        /// when the text does not parse or the top level is not a dictionary; otherwise returns a
        /// list, which may be empty.
        /// </summary>
        static public List<IndexItem> ProcessIndex(string index)
        {
            object indexPlistObject;
            try
            {
                indexPlistObject = PlistCS.Plist.readPlistSource(index);
            }
            catch
            {
                return null;
            }

            if (!(indexPlistObject is Dictionary<string, object> indexPlist))
            {
                return null;
            }


            var entries = new List<IndexItem>();
            foreach (var category in indexPlist)
            {
                // Entries in the ManagedPreferencesDeveloper category are never included.
                if (category.Key == "ManagedPreferencesDeveloper")
                {
                    continue;
                }
                // Categories and entries that are not dictionaries are skipped without any error.
                if (!(category.Value is Dictionary<string, object> items))
                {
                    continue;
                }
                foreach (var entry in items)
                {
                    if (!(entry.Value is Dictionary<string, object> entryDictionary))
                    {
                        continue;
                    }
                    DateTime? dateTime = null;
                    // A modified or version value that is absent or of the wrong type becomes null
                    // rather than rejecting the entry.
                    if (entryDictionary.TryGetValue("modified", out object modified) && modified is DateTime modifiedDateTime)
                    {
                        dateTime = modifiedDateTime;
                    }
                    string path = (entryDictionary.TryGetValue("path", out object pathObject) && pathObject is string pathString) ? pathString : null;
                    // Entries whose path fails IsPathSanitary are dropped, so they are never
                    // downloaded.
                    if (!IsPathSanitary(path))
                    {
                        continue;
                    }
                    long? version = null;
                    if (entryDictionary.TryGetValue("version", out object versionObject) && versionObject is long versionNumber)
                    {
                        version = versionNumber;
                    }
                    var newIndexItem = new IndexItem
                    {
                        indexDomain = entry.Key,
                        Modified = dateTime,
                        Path = path,
                        Version = version
                    };
                    entries.Add(newIndexItem);
                }
            }
            return entries;
        }
        /// <summary>
        /// An item counts as changed when its path is absent from the earlier index, when its
        /// Modified date is later, or when no original file exists at that path. A comparison of
        /// nullable dates is false if either date is null, so such items fall through to the file
        /// check. Duplicate paths in earlierIndex make ToDictionary throw.
        /// </summary>
        public List<IndexItem> ChangedIndexItems(List<IndexItem> recentIndex, List<IndexItem> earlierIndex)
        {
            var changedItems = new List<IndexItem>();

            var fileIndexPathsToItems = earlierIndex.ToDictionary(item => item.Path, item => item);
            // Original file URIs are made relative to the originals folder so they can be compared
            // with index paths.
            var fileOriginalsPaths = EnumeratedOriginalManifests().Select(originalManifestUri => OriginalManifestsDirectory.MakeRelativeUri(originalManifestUri).ToString()).ToList();

            foreach (var item in recentIndex)
            {
                if (!fileIndexPathsToItems.TryGetValue(item.Path, out IndexItem fileItemWithSamePath))
                { // A different file exists in the index downloaded, this file itself does not already exist.
                    changedItems.Add(item);
                    continue;
                }
                
                else if (item.Modified > fileItemWithSamePath.Modified)
                { // File modification date mismatch.
                    changedItems.Add(item);
                    continue;
                }
                
                else if (!fileOriginalsPaths.Contains(item.Path))
                { // Original does not exist.
                    changedItems.Add(item);
                    continue;
                }
            }
            return changedItems;
        }
        /// <summary>
        /// Returns paths found in earlierIndex but not in recentIndex, with duplicates removed by
        /// Except: earlier a, b, c and recent a, c give b.
        /// </summary>
        public static List<string> EliminatedIndexItemPaths(List<IndexItem> recentIndex, List<IndexItem> earlierIndex)
        {
            var earlierIndexEntries = earlierIndex.Select(indexItem => indexItem.Path).ToList();
            var recentIndexEntries = recentIndex.Select(indexItem => indexItem.Path).ToList();
            var eliminatedIndexEntries = earlierIndexEntries.Except(recentIndexEntries).ToList();
            return eliminatedIndexEntries;
        }

        static public bool IsAddressValid(string address)
        {
            Uri uri;
            try
            {
                uri = new Uri(address);
            }
            catch
            {
                return false;
            }

            if (uri.IdnHost != "github.com" && uri.IdnHost != "www.github.com")
            {
                return false;
            }

            if (uri.Segments.Count() != 3)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Rejects null or empty names and any name with one of these forms: a segment ending in
        /// .lock or starting with a dot; two dots in a row; a space, ~, ^, :, ?, *, [, a backslash
        /// or a control character; a leading, trailing or doubled slash; a trailing dot; or exactly
        /// @. For example, feature/new passes, while feature/.x and a..b fail.
        /// </summary>
        static public bool IsBranchNameValid(string branchName)
        {
            if (string.IsNullOrEmpty(branchName))
            {
                return false;
            }


            var uriSegments = branchName.Split('/').ToList();
            var bannedCharacters = new List<char> { Convert.ToChar(127), ' ', '~', '^', ':', '?', '*', '[' };

            if (uriSegments.Any(segment => segment.EndsWith(".lock")) ||
                uriSegments.Any(segment => segment.StartsWith(".")) ||
                branchName.Contains("..") ||
                bannedCharacters.Any(character => branchName.Contains(character)) ||
                branchName.Any(character => Char.IsControl(character)) ||
                branchName.StartsWith("/") ||
                branchName.EndsWith("/") ||
                branchName.Contains("//") ||
                branchName.EndsWith(".") ||
                branchName == "@" ||
                branchName.Contains("\\")
                )
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Branch used when the constructor receives null.
        /// </summary>
        static public string DefaultBranchName
        {
            get => "master";
        }
    }
}
