/*
 * Exercises LocalManifestRepository, which standardizes a folder of original manifests into a
 * store folder and keeps an index of what it did. WriteOriginals lays out a general Configuration
 * manifest, an app domain split over two files (one in a subfolder) and a third-party tool.
 * Standardized runs one update over them. The tests check the files and indexes written, that
 * unchanged originals are not redone, the folder watcher, queued update checks, settings round
 * trips and the errors for unusable folders. Several tests poll with WaitUntil because changes are
 * also picked up in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static NORSANEX.Manifests.Tests.Manifests;

namespace NORSANEX.Manifests.Tests
{
    public class LocalManifestRepositoryTests
    {
        /// <summary>
        /// A fixed UTC time used both inside a changed manifest and as that file's write time.
        /// </summary>
        private static readonly DateTime Latest = new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        private static void WriteOriginals(TestFolder folder)
        {
            // Configuration.plist with an empty domain is the general manifest; without it the
            // repository is not ready.
            folder.Write("originals/Configuration.plist", Manifest("", Earlier, Key("PayloadDisplayName")));
            folder.Write("originals/com.example.app.plist", Manifest("com.example.app", Earlier, Key("First")));
            // A second file of the same domain in a subfolder. It is merged into
            // com.example.app.plist, and its Later date wins over Earlier.
            folder.Write("originals/more/com.example.app-more.plist", Manifest("com.example.app", Later, Key("Second")));
            // macOS and iOS here are expected to come out as lower-case pfm_imazing_platforms,
            // with pfm_platforms removed.
            var thirdParty = Manifest("com.example.tool", Later, Key("Tool"));
            thirdParty["pfm_platforms"] = List("macOS", "iOS");
            folder.Write("originals/com.example.tool.plist", thirdParty);
        }

        private static LocalManifestRepository Standardized(TestFolder folder)
        {
            WriteOriginals(folder);
            // The store folder is passed first and the originals folder second.
            var repository = new LocalManifestRepository(folder.Uri("store"), folder.Uri("originals"));
            repository.CheckForUpdatesAndUpdate();
            return repository;
        }

        [Fact]
        public void StandardizesAFolderOnceUntilItChanges()
        {
            using var folder = new TestFolder();
            var repository = Standardized(folder);

            Assert.Empty(repository.Status.Exceptions);
            Assert.True(repository.IsReady);
            // One standardized file per domain, named after the domain, whatever the original file
            // names or subfolders.
            Assert.Equal(new[] { "Configuration.plist", "com.example.app.plist", "com.example.tool.plist" },
                Directory.GetFiles(folder["store/standardized"]).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(new[] { "First", "Second" }, Names(folder.Read("store/standardized/com.example.app.plist")));
            var tool = folder.Read("store/standardized/com.example.tool.plist");
            Assert.Equal(new[] { "ios", "macos" }, Strings(tool["pfm_imazing_platforms"]));
            Assert.Equal(Later, tool["pfm_imazing_last_modification"]);
            Assert.False(tool.ContainsKey("pfm_platforms"));

            // The modification index is a property list array with one dictionary per original
            // file, four in all, linking each original path to its standardized file.
            var index = ((List<object>)PlistCS.Plist.readPlist(folder["store/modification-index.plist"])).Cast<Dictionary<string, object>>().ToList();
            var moreItem = index.Single(item => (string)item["OriginalPath"] == "more/com.example.app-more.plist");
            Assert.Equal("com.example.app.plist", moreItem["StandardizedPath"]);
            var fileTime = File.GetLastWriteTimeUtc(folder["originals/more/com.example.app-more.plist"]);
            // The stored time is the file's write time cut to whole seconds, so a write at
            // 12:00:00.7 is stored as 12:00:00.
            Assert.Equal(fileTime.AddTicks(-(fileTime.Ticks % TimeSpan.TicksPerSecond)), moreItem["ModificationTime"]);
            Assert.Equal(4, index.Count);
            Assert.True(File.Exists(folder["store/standardization-settings.plist"]));

            var results = repository.Status.LastResults;
            Assert.Equal(new[] { "Configuration", "com.example.app", "com.example.tool" }, results.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.Equal(UpdateResultsItem.UpdateStatuses.Updated, results["com.example.app"].Status);
            // The domain's result carries the later date of its two originals.
            Assert.Equal(Later, results["com.example.app"].ModificationTime);

            var written = File.GetLastWriteTimeUtc(folder["store/standardized/com.example.app.plist"]);
            // A second update with nothing changed keeps the same results object and does not
            // rewrite the standardized file.
            repository.CheckForUpdatesAndUpdate();
            Assert.Same(results, repository.Status.LastResults);
            Assert.Equal(written, File.GetLastWriteTimeUtc(folder["store/standardized/com.example.app.plist"]));
        }

        [Fact]
        public void AChangedOriginalIsUpdatedAndRemovedOriginalsAreRemoved()
        {
            using var folder = new TestFolder();
            var repository = Standardized(folder);

            string changed = folder.Write("originals/com.example.app.plist", Manifest("com.example.app", Latest, Key("First"), Key("Third")));
            // Gives the file a write time unlike the one indexed, so the change is detected even
            // within the same second.
            File.SetLastWriteTimeUtc(changed, Latest);
            repository.CheckForUpdatesAndUpdate();

            // Polled because the watcher may handle the change too. Configuration, which was not
            // touched, keeps Earlier.
            Assert.True(WaitUntil(() => repository.Status.LastResults["com.example.app"].ModificationTime == Latest));
            Assert.Equal(UpdateResultsItem.UpdateStatuses.Updated, repository.Status.LastResults["com.example.app"].Status);
            Assert.Equal(Earlier, repository.Status.LastResults["Configuration"].ModificationTime);
            Assert.True(WaitUntil(() => Names(folder.Read("store/standardized/com.example.app.plist")).Contains("Third")));

            // Deleting both originals leaves com.example.app with no source, so it is expected to
            // be reported Removed and its standardized file deleted, while com.example.tool stays
            // Updated.
            File.Delete(changed);
            File.Delete(folder["originals/more/com.example.app-more.plist"]);
            repository.CheckForUpdatesAndUpdate();

            Assert.True(WaitUntil(() => repository.Status.LastResults["com.example.app"].Status == UpdateResultsItem.UpdateStatuses.Removed));
            Assert.True(WaitUntil(() => File.Exists(folder["store/standardized/com.example.app.plist"]) is false));
            Assert.Equal(UpdateResultsItem.UpdateStatuses.Updated, repository.Status.LastResults["com.example.tool"].Status);
        }

        [Fact]
        public void TheWatcherStandardizesAnAddedOriginal()
        {
            using var folder = new TestFolder();
            var repository = Standardized(folder);

            folder.Write("originals/com.example.new.plist", Manifest("com.example.new", Later, Key("New")));

            // No update is called here; the folder watcher is expected to standardize the new file
            // on its own.
            Assert.True(WaitUntil(() => File.Exists(folder["store/standardized/com.example.new.plist"])));
            Assert.True(WaitUntil(() => repository.Status.LastResults.ContainsKey("com.example.new")));

            // After Dispose the watcher no longer reacts, so the two-second wait is expected to
            // time out.
            repository.Dispose();
            folder.Write("originals/com.example.later.plist", Manifest("com.example.later", Later, Key("Later")));
            Assert.False(WaitUntil(() => File.Exists(folder["store/standardized/com.example.later.plist"]), 2));
        }

        /// <summary>
        /// Records the token that each queued check is given; the first check waits until it is let go.
        /// </summary>
        private sealed class QueuedChecks : LocalManifestRepository
        {
            /// <summary>
            /// The first run awaits this, so the later InitiateUpdatesCheck calls queue up behind
            /// it.
            /// </summary>
            public readonly TaskCompletionSource<bool> FirstMayEnd = new TaskCompletionSource<bool>();
            /// <summary>
            /// One entry per run, in run order, telling whether that run's token was already
            /// cancelled.
            /// </summary>
            public readonly List<bool> Cancelled = new List<bool>();

            public QueuedChecks(TestFolder folder) : base(folder.Uri("store"), folder.Uri("originals")) { }

            public override async Task CheckForUpdatesAndUpdateAsync(CancellationToken cancellationToken)
            {
                // Recorded on entry, before any waiting, so each value is the token's state when
                // that run began.
                Cancelled.Add(cancellationToken.IsCancellationRequested);
                if (Cancelled.Count == 1)
                {
                    await FirstMayEnd.Task;
                }
            }
        }

        [Fact]
        public void AQueuedCheckThatIsSupersededIsCancelled()
        {
            using var folder = new TestFolder();
            var repository = new QueuedChecks(folder);

            // Three checks are requested while the first is held. The second is superseded by the
            // third before it runs, so only the second sees a cancelled token: false, true, false.
            repository.InitiateUpdatesCheck();
            repository.InitiateUpdatesCheck();
            repository.InitiateUpdatesCheck();
            repository.FirstMayEnd.SetResult(true);

            Assert.True(WaitUntil(() => repository.Cancelled.Count == 3));
            Assert.Equal(new[] { false, true, false }, repository.Cancelled);
        }

        [Fact]
        public void NoteSupervisionSettingMarksSupervisedKeysUntilTurnedOff()
        {
            using var folder = new TestFolder();
            folder.Write("originals/Configuration.plist", Manifest("", Earlier, Key("PayloadDisplayName")));
            folder.Write("originals/com.example.app.plist", Manifest("com.example.app", Earlier, Key("Lock", "boolean", ("pfm_title", "Lock"), ("pfm_imazing_supervision_required", true))));
            string Title() => (string)Subkey(folder.Read("store/standardized/com.example.app.plist"), "Lock")["pfm_title"];

            var noting = new LocalManifestRepository(folder.Uri("store"), folder.Uri("originals"));
            // Set before the update and saved with the store's settings. The second repository,
            // with default settings, differs from them and restandardizes, removing the note.
            noting.StandardizationSettings.NoteSupervision = true;
            noting.CheckForUpdatesAndUpdate();
            // The key marked pfm_imazing_supervision_required gets (supervised only) added to its
            // title.
            Assert.Equal("Lock (supervised only)", Title());

            new LocalManifestRepository(folder.Uri("store"), folder.Uri("originals")).CheckForUpdatesAndUpdate();
            Assert.Equal("Lock", Title());
        }

        [Fact]
        public void AnOriginalWithoutAModificationDateIsStandardized()
        {
            using var folder = new TestFolder();
            folder.Write("originals/Configuration.plist", Manifest("", Earlier, Key("PayloadDisplayName")));
            var undated = Manifest("com.example.app", Earlier, Key("First"));
            // Without a date, the result is expected to fall back to a null ModificationTime and
            // the display string Updated.
            undated.Remove("pfm_last_modified");
            folder.Write("originals/com.example.app.plist", undated);
            var repository = new LocalManifestRepository(folder.Uri("store"), folder.Uri("originals"));

            repository.CheckForUpdatesAndUpdate();

            Assert.Empty(repository.Status.Exceptions);
            Assert.Equal(UpdateResultsItem.UpdateStatuses.Updated, repository.Status.LastResults["com.example.app"].Status);
            Assert.Null(repository.Status.LastResults["com.example.app"].ModificationTime);
            Assert.Equal("Updated", repository.Status.LastResults["com.example.app"].ModificationString);
        }

        [Fact]
        public void SavedSettingsWithFoldersReadBackAsUnchanged()
        {
            using var folder = new TestFolder();
            WriteOriginals(folder);
            var repository = new LocalManifestRepository(folder.Uri("store"), folder.Uri("originals"));
            // Absolute folders under the test folder. They must read back equal after saving, or
            // the next update would see changed settings and redo its work.
            repository.StandardizationSettings.IconSearchDirectories = new List<Uri> { folder.Uri("icons") };
            repository.StandardizationSettings.SupportSearchDirectory = folder.Uri("support");
            repository.CheckForUpdatesAndUpdate();
            var results = repository.Status.LastResults;

            repository.CheckForUpdatesAndUpdate();

            // The same results object shows the saved settings compared equal, so nothing was
            // redone.
            Assert.Same(results, repository.Status.LastResults);
            // Relative Uris are expected to survive a round trip through ToPropertyList and
            // FromPropertyList unchanged.
            var relative = new StandardizationSettings { IconSearchDirectories = new List<Uri> { new Uri("icons/", UriKind.Relative) }, SupportSearchDirectory = new Uri("support/", UriKind.Relative) };
            Assert.True(relative.Equals(StandardizationSettings.FromPropertyList(relative.ToPropertyList())));
        }

        [Fact]
        public void ReportsAMissingOrEmptyFolderAndAMissingGeneralManifest()
        {
            using var folder = new TestFolder();

            var missing = new LocalManifestRepository(folder.Uri("store-gone"), folder.Uri("gone"));
            // Cancelling before any check is queued leaves the next update unaffected.
            missing.CancelCheckForUpdates();
            missing.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryOriginalFolderDoesNotExistException>(Assert.Single(missing.Status.Exceptions));

            Directory.CreateDirectory(folder["empty"]);
            var empty = new LocalManifestRepository(folder.Uri("store-empty"), folder.Uri("empty"));
            empty.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryOriginalFolderEmptyException>(Assert.Single(empty.Status.Exceptions));

            folder.Write("nogeneral/com.example.app.plist", Manifest("com.example.app", Earlier, Key("First")));
            var noGeneral = new LocalManifestRepository(folder.Uri("store-nogeneral"), folder.Uri("nogeneral"));
            noGeneral.CheckForUpdatesAndUpdate();
            // Without a Configuration.plist the domains are still standardized, but the repository
            // is not ready.
            Assert.IsType<RepositoryNoGeneralConfigurationManifestException>(Assert.Single(noGeneral.Status.Exceptions));
            Assert.True(File.Exists(folder["store-nogeneral/standardized/com.example.app.plist"]));
            Assert.False(noGeneral.IsReady);
        }

        [Fact]
        public void PathChecks()
        {
            // A relative path passes; absolute, parent and home-relative paths are refused.
            Assert.True(UpdatingManifestRepository.IsPathSanitary("a/b.plist"));
            foreach (var path in new[] { "/a", "../a", "a/../b", "~/a" })
            {
                Assert.False(UpdatingManifestRepository.IsPathSanitary(path), path);
            }

            var root = new Uri("file:///data/root/");
            // UriUnderBase joins the path onto the base and gives null when the result would leave
            // the base.
            Assert.Equal(new Uri("file:///data/root/a/b.plist"), UpdatingManifestRepository.UriUnderBase(root, "a/b.plist"));
            Assert.Null(UpdatingManifestRepository.UriUnderBase(root, "../other/b.plist"));

            using var folder = new TestFolder();
            folder.Write("ready/Configuration.plist", Manifest("", Earlier));
            folder.Write("notready/com.example.app.plist", Manifest("com.example.app", Earlier));
            // A folder holding Configuration.plist is ready; a folder without it and a missing
            // folder are not.
            Assert.True(UpdatingManifestRepository.CheckManifestDirectoryPathIsReady(folder["ready"]));
            Assert.False(UpdatingManifestRepository.CheckManifestDirectoryPathIsReady(folder["notready"]));
            Assert.False(UpdatingManifestRepository.CheckManifestDirectoryPathIsReady(folder["missing"]));
        }
    }
}
