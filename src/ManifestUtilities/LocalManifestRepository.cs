/*
 * Treats a folder of original plist manifests on disk as a repository that needs no download. An
 * update pass checks that the folder exists and holds originals, then processes them and checks
 * the manifests for errors, recording each problem in Status.Exceptions. When the folder exists at
 * construction, a FileSystemWatcher on its plist files, subfolders included, starts an update
 * check on every change, creation, deletion or rename until Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NORSANEX.Manifests
{
    public class LocalManifestRepository : UpdatingManifestRepository, IDisposable
    {
        /// <summary>
        /// Set once in the constructor from the given location through
        /// Utilities.FastenDirectoryUri.
        /// </summary>
        private Uri originalManifestsDirectory;

        public override Uri OriginalManifestsDirectory => originalManifestsDirectory;

        private FileSystemWatcher FileSystemWatcher;

        /// <summary>
        /// Ready when at least one standardized manifest exists and the modification index file is
        /// present; a null modification index address counts as not ready.
        /// </summary>
        public bool IsReadyAsOverride
        {
            get
            {
                if (EnumerateStandardizedManifests().Count() < 1)
                {
                    return false;
                }
                var modificationIndexUri = ModificationIndexUri;
                if (modificationIndexUri == null)
                {
                    return false;
                }
                return File.Exists(modificationIndexUri.LocalPath);
            }
        }

        private bool isProfileManifestsRepository;
        public override bool IsProfileManifestsRepository => isProfileManifestsRepository;

        public LocalManifestRepository(Uri localStorageRootDirectory, Uri originalManifestsLocation) : base(localStorageRootDirectory)
        {
            originalManifestsDirectory = Utilities.FastenDirectoryUri(originalManifestsLocation);
            // Decided once here; adding or removing the index later does not change it.
            isProfileManifestsRepository = CheckIfProfileManifestsRepository();
            // Without the folder no watcher is created, and a folder created later is not watched.
            if (Directory.Exists(OriginalManifestsDirectory.LocalPath) is false)
            {
                return;
            }
            // Watcher events arrive on thread-pool threads, and one save can raise several of
            // them, so InitiateUpdatesCheck may run repeatedly and off the constructing thread.
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.Path = OriginalManifestsDirectory.LocalPath;
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            fileSystemWatcher.Filter = "*." + GlobalConstants.PlistFileExtention;
            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.Changed += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            fileSystemWatcher.Created += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            fileSystemWatcher.Deleted += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            fileSystemWatcher.Renamed += new RenamedEventHandler(OnOriginalManifestsDirectoryRenamed);
            fileSystemWatcher.EnableRaisingEvents = true;
            FileSystemWatcher = fileSystemWatcher;
        }

        /// <summary>
        /// True when Manifests/index under the originals exists and reads as a dictionary plist; a
        /// missing or unreadable file gives false.
        /// </summary>
        private bool CheckIfProfileManifestsRepository()
        {
            Uri indexUri = UriUnderOriginal("Manifests", "index");
            if (File.Exists(indexUri.LocalPath) is false)
            {
                return false;
            }

            object readIndex;
            try
            {
                readIndex = PlistCS.Plist.readPlist(indexUri.LocalPath);
            }
            catch
            {
                return false;
            }

            return readIndex is Dictionary<string, object>;
        }

        public override async Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken)
        {
            Status.IsCheckingForUpdates = true;
            Status.Exceptions.Clear();
            if (Directory.Exists(OriginalManifestsDirectory.LocalPath) is false)
            {
                Status.Exceptions.Add(new RepositoryOriginalFolderDoesNotExistException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

            if (EnumeratedOriginalManifests().Count() < 1)
            {
                Status.Exceptions.Add(new RepositoryOriginalFolderEmptyException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

            // A processing failure is recorded, but the error check below still runs.
            try
            {
                await ProcessChangesToOriginalsAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                Status.Exceptions.Add(exception);
            }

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

        private void OnOriginalManifestsDirectoryChanged(object source, FileSystemEventArgs e)
        {
            InitiateUpdatesCheck();
        }

        private void OnOriginalManifestsDirectoryRenamed(object source, RenamedEventArgs e)
        {
            InitiateUpdatesCheck();
        }

        /// <summary>
        /// Stops watching the originals folder.
        /// </summary>
        public void Dispose()
        {
            FileSystemWatcher?.Dispose();
        }
    }
}
