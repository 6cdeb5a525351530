/*
 * Uses a folder chosen by the caller as the source of original manifests and keeps the processed
 * manifests up to date with it. The constructor records the folder and decides once whether it
 * holds a readable Manifests index. If the folder exists at that moment, the constructor also
 * watches its plist-extension files, so any change, creation, deletion or rename calls
 * InitiateUpdatesCheck. CheckForUpdatesAndUpdateAsync checks that the folder exists and is not
 * empty, then processes the originals and checks for manifest errors, recording each failure in
 * Status.Exceptions. Dispose stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace NORSANEX.Manifests
{
    public class LocalManifestRepository : UpdatingManifestRepository, IDisposable
    {
        public override Uri OriginalManifestsDirectory { get => originalManifestsDirectory; }
        private Uri originalManifestsDirectory;

        /// <summary>
        /// Null when the originals folder was missing at construction; a folder created later is
        /// not watched.
        /// </summary>
        FileSystemWatcher FileSystemWatcher;

        /// <summary>
        /// True only when at least one standardized manifest exists and the modification index file
        /// exists.
        /// </summary>
        public bool IsReadyAsOverride
        {
            get
            {
                var manifests = EnumerateStandardizedManifests();
                if (manifests.Count < 1)
                {
                    // Manifests themselves has to exist for there to be an override.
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
        public override bool IsProfileManifestsRepository { get => isProfileManifestsRepository; }
        /// <summary>
        /// True only when Manifests/index under the originals exists and reads as a plist
        /// dictionary; any read failure gives false.
        /// </summary>
        private bool CheckIfProfileManifestsRepository() 
        {
            var profileManifestsIndexUri = UriUnderOriginal("Manifests", "index");
            if (!System.IO.File.Exists(profileManifestsIndexUri.LocalPath))
            {
                return false;
            }
            object profileIndexAsObject;
            try
            {
                profileIndexAsObject = PlistCS.Plist.readPlist(profileManifestsIndexUri.LocalPath);
            }
            catch
            {
                return false;
            }
            return profileIndexAsObject is Dictionary<string, object>;
        }

        public LocalManifestRepository(Uri localStorageRootDirectory, Uri originalManifestsLocation) : base(localStorageRootDirectory)
        {
            originalManifestsDirectory = Utilities.FastenDirectoryUri(originalManifestsLocation);
            // Computed only once here, so adding or removing that index later does not change
            // IsProfileManifestsRepository.
            isProfileManifestsRepository = CheckIfProfileManifestsRepository();
            
            if (!Directory.Exists(OriginalManifestsDirectory.LocalPath))
            {
                return;
            }
            FileSystemWatcher = new FileSystemWatcher();
            FileSystemWatcher.Path = OriginalManifestsDirectory.LocalPath;
            // Only writes and name changes of matching files, in any subfolder, raise events; a
            // single save can raise several Changed events.
            FileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            FileSystemWatcher.Filter = "*." + GlobalConstants.PlistFileExtention;
            FileSystemWatcher.IncludeSubdirectories = true;
            FileSystemWatcher.Changed += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            FileSystemWatcher.Created += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            FileSystemWatcher.Deleted += new FileSystemEventHandler(OnOriginalManifestsDirectoryChanged);
            FileSystemWatcher.Renamed += new RenamedEventHandler(OnOriginalManifestsDirectoryRenamed);
            FileSystemWatcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// Unlike the GitHub repository, a failure while processing originals is recorded rather
        /// than ignored, and the error check still runs afterwards.
        /// </summary>
        public override async Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken)
        {
            Status.IsCheckingForUpdates = true;
            Status.Exceptions.Clear();

            if (!Directory.Exists(OriginalManifestsDirectory.LocalPath))
            {
                Status.Exceptions.Add(new RepositoryOriginalFolderDoesNotExistException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }
            // A folder with no original manifests ends the run with
            // RepositoryOriginalFolderEmptyException.
            var originalPropertyLists = EnumeratedOriginalManifests();
            if (originalPropertyLists.Count < 1)
            {
                Status.Exceptions.Add(new RepositoryOriginalFolderEmptyException());
                SetStatusToNotUpdating(cancellationToken);
                return;
            }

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
            return;
        }

        /// <summary>
        /// Every watcher event starts an update check; the events arrive on a watcher thread, not
        /// on the thread that created the repository.
        /// </summary>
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
