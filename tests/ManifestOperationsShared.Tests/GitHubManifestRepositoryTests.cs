/*
 * Exercises GitHubManifestRepository against a local RawContentServer that serves a folder laid
 * out like raw GitHub content, so downloads, index processing and error reporting run without a
 * network. Serve writes three manifests and an index under the Raw path and points the class-wide
 * UserContentHostUri at the server. Each test that calls Serve therefore disposes the server it
 * gets. Other tests call the static validators and index helpers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NORSANEX.Manifests.Stubs;
using Xunit;
using static NORSANEX.Manifests.Tests.Manifests;

namespace NORSANEX.Manifests.Tests
{
    public class GitHubManifestRepositoryTests
    {
        private const string Address = "https://github.com/owner/manifests";
        /// <summary>
        /// The server root is the raw folder, so requests for owner, repository and branch main
        /// followed by a repository path land on the files written under this prefix.
        /// </summary>
        private const string Raw = "raw/owner/manifests/main/";
        private const string General = "Manifests/ManifestsApple/Configuration.plist";
        private const string Dock = "Manifests/ManifestsApple/com.apple.dock.plist";
        private const string App = "Manifests/ManagedPreferencesApplications/com.example.app.plist";

        /// <summary>
        /// One index entry: the manifest's path in the repository, its modification date, and a
        /// version of 1 stored as a long, matching how the property list reader returns integers.
        /// </summary>
        private static Dictionary<string, object> Entry(string path, DateTime modified) => new Dictionary<string, object> { ["path"] = path, ["modified"] = modified, ["version"] = 1L };

        /// <summary>
        /// Builds the index layout of category to domain to entry. For example, two ManifestsApple
        /// items and one ManagedPreferencesApplications item give two top-level keys, the first
        /// holding two domains.
        /// </summary>
        private static Dictionary<string, object> Index(params (string Category, string Domain, Dictionary<string, object> Entry)[] entries) =>
            entries.GroupBy(entry => entry.Category).ToDictionary(group => group.Key, group => (object)group.ToDictionary(entry => entry.Domain, entry => (object)entry.Entry));

        /// <summary>
        /// Writes a repository in the raw layout, serves it, and points the library at the server.
        /// </summary>
        private static RawContentServer Serve(TestFolder folder)
        {
            // The general Configuration manifest carries the domain platforms macOS and iOS.
            var general = Manifest("Configuration", Earlier, Key("PayloadDisplayName"));
            general["pfm_platforms"] = List("macOS", "iOS");
            folder.Write(Raw + General, general);
            folder.Write(Raw + Dock, Manifest("com.apple.dock", Earlier, Key("orientation")));
            folder.Write(Raw + App, Manifest("com.example.app", Earlier, Key("First")));
            folder.Write(Raw + "Manifests/index", Index(
                ("ManifestsApple", "Configuration", Entry(General, Earlier)),
                ("ManifestsApple", "com.apple.dock", Entry(Dock, Earlier)),
                ("ManagedPreferencesApplications", "com.example.app", Entry(App, Earlier))));

            var server = new RawContentServer(folder["raw"]);
            // UserContentHostUri is static, so it stays pointed at this server until the next
            // Serve call replaces it.
            GitHubManifestRepository.UserContentHostUri = server.Uri;
            return server;
        }

        [Fact]
        public void AFirstUpdateDownloadsAndStandardizesAll()
        {
            using var folder = new TestFolder();
            using var server = Serve(folder);
            var repository = new GitHubManifestRepository(folder.Uri("store"), Address, "main");

            repository.CheckForUpdatesAndUpdate();

            Assert.Empty(repository.Status.Exceptions);
            Assert.Equal(GitHubRepositoryStatus.ValidationStatuses.Valid, repository.Status.ValidationStatus);
            Assert.True(repository.IsReady);
            // The category is expected to follow the index category: ManifestsApple gives system
            // and ManagedPreferencesApplications gives application.
            Assert.Equal("system", folder.Read("store/standardized/com.apple.dock.plist")["pfm_imazing_category"]);
            Assert.Equal("application", folder.Read("store/standardized/com.example.app.plist")["pfm_imazing_category"]);
            // The general manifest is stored with an empty pfm_domain, even though it was written
            // with Configuration.
            Assert.Equal("", folder.Read("store/standardized/Configuration.plist")["pfm_domain"]);
            Assert.Equal(new[] { "Configuration", "com.apple.dock", "com.example.app" }, repository.Status.LastResults.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.True(File.Exists(folder["store/standardized-index.plist"]));

            // A new instance on the same store reads the last results back from disk. Each item is
            // marked Updated, and two such reads compare equal.
            var reloaded = new GitHubManifestRepository(folder.Uri("store"), Address, "main").LastUpdates;
            Assert.Equal(new[] { "Configuration", "com.apple.dock", "com.example.app" }, reloaded.UpdateResultsItems.Select(item => item.Domain).OrderBy(domain => domain, StringComparer.Ordinal));
            Assert.All(reloaded.UpdateResultsItems, item => Assert.Equal(UpdateResultsItem.UpdateStatuses.Updated, item.Status));
            Assert.True(reloaded.Equals(new GitHubManifestRepository(folder.Uri("store"), Address, "main").LastUpdates));
            Assert.False(reloaded.Equals(null));
        }

        [Fact]
        public void AnUpdateDownloadsWhatChangedAndRemovesWhatTheIndexDropped()
        {
            using var folder = new TestFolder();
            using var server = Serve(folder);
            var repository = new GitHubManifestRepository(folder.Uri("store"), Address, "main");
            repository.CheckForUpdatesAndUpdate();
            Thread.Sleep(1100); // modification times are kept to the second

            // The app manifest gains a key and a Later date, and the dock entry is dropped from
            // the index, so this update should download one file and remove another.
            folder.Write(Raw + App, Manifest("com.example.app", Later, Key("First"), Key("Second")));
            folder.Write(Raw + "Manifests/index", Index(
                ("ManifestsApple", "Configuration", Entry(General, Earlier)),
                ("ManagedPreferencesApplications", "com.example.app", Entry(App, Later))));
            repository.CheckForUpdatesAndUpdate();

            Assert.Empty(repository.Status.Exceptions);
            Assert.Equal(new[] { "First", "Second" }, Names(folder.Read("store/standardized/com.example.app.plist")));
            Assert.Equal(Later, repository.Status.LastResults["com.example.app"].ModificationTime);
            // The dropped domain is reported Removed, and both its standardized file and its
            // downloaded original are deleted.
            Assert.Equal(UpdateResultsItem.UpdateStatuses.Removed, repository.Status.LastResults["com.apple.dock"].Status);
            Assert.False(File.Exists(folder["store/standardized/com.apple.dock.plist"]));
            // Downloaded originals are kept under store/local-originals with the same repository
            // path as on the server.
            Assert.False(File.Exists(folder["store/local-originals/" + Dock]));
            var reloaded = new GitHubManifestRepository(folder.Uri("store"), Address, "main").LastUpdates;
            // Read back from disk, a removed item has no modification time.
            Assert.Null(reloaded.UpdateResultsItems.Single(item => item.Domain == "com.apple.dock").ModificationTime);

            // A download that fails is reported and tried again at the next update.
            var latest = Later.AddDays(1);
            folder.Write(Raw + "Manifests/index", Index(
                ("ManifestsApple", "Configuration", Entry(General, Earlier)),
                ("ManagedPreferencesApplications", "com.example.app", Entry(App, latest))));
            // The index announces a newer app manifest whose file is gone, so the server answers
            // 404 for it.
            File.Delete(folder[Raw + App]);
            repository.CheckForUpdatesAndUpdate();
            // The 404 is expected to surface as a RepositoryGitHubRequestFailedException, and as
            // the only exception.
            Assert.IsType<RepositoryGitHubRequestFailedException>(Assert.Single(repository.Status.Exceptions));

            folder.Write(Raw + App, Manifest("com.example.app", latest, Key("Third")));
            Thread.Sleep(1100);
            // The index has not changed since the failed attempt, yet this update is expected to
            // fetch the file, so a failed item is not recorded as current.
            repository.CheckForUpdatesAndUpdate();
            Assert.Empty(repository.Status.Exceptions);
            Assert.Equal(new[] { "Third" }, Names(folder.Read("store/standardized/com.example.app.plist")));
        }

        [Fact]
        public void ReportsInvalidAddressesBranchesMissingRepositoriesAndBrokenIndexes()
        {
            using var folder = new TestFolder();
            using var server = Serve(folder);

            // Each case gets its own store folder, so nothing saved by one check carries into the
            // next.
            var outside = new GitHubManifestRepository(folder.Uri("store1"), "https://example.com/owner/manifests", "main");
            outside.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryAddressIsInvalidException>(Assert.Single(outside.Status.Exceptions));

            // a..b is also refused by IsBranchNameValid below, and the update is expected to
            // report it as an invalid branch.
            var badBranch = new GitHubManifestRepository(folder.Uri("store2"), Address, "a..b");
            badBranch.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryBranchNameIsInvalidException>(Assert.Single(badBranch.Status.Exceptions));

            // The server holds no files for this repository and answers 404, which is expected to
            // give RepositoryGitHubCouldNotFindException and an Invalid validation status.
            var missing = new GitHubManifestRepository(folder.Uri("store3"), "https://github.com/owner/missing", "main");
            missing.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryGitHubCouldNotFindException>(Assert.Single(missing.Status.Exceptions));
            Assert.Equal(GitHubRepositoryStatus.ValidationStatuses.Invalid, missing.Status.ValidationStatus);

            // The server reads files on each request, so this replaces the index it returns: the
            // download succeeds but parsing fails.
            File.WriteAllText(folder[Raw + "Manifests/index"], "not a property list");
            var broken = new GitHubManifestRepository(folder.Uri("store4"), Address, "main");
            broken.CheckForUpdatesAndUpdate();
            Assert.IsType<RepositoryParsingDownloadedIndexFailedException>(Assert.Single(broken.Status.Exceptions));
        }

        [Fact]
        public void ValidatesAddressesAndBranchNames()
        {
            Assert.True(GitHubManifestRepository.IsAddressValid("https://github.com/owner/repo"));
            Assert.True(GitHubManifestRepository.IsAddressValid("https://www.github.com/owner/repo"));
            Assert.False(GitHubManifestRepository.IsAddressValid("https://gitlab.com/owner/repo"));
            // An owner without a repository name is refused.
            Assert.False(GitHubManifestRepository.IsAddressValid("https://github.com/owner"));
            Assert.False(GitHubManifestRepository.IsAddressValid("not an address"));

            Assert.True(GitHubManifestRepository.IsBranchNameValid("feature/new-manifests"));
            // Each name breaks a git branch name rule: empty, two dots, a space, a .lock ending, a
            // leading dot or slash, a trailing slash or dot, an empty path part, a lone @, a
            // backslash, or a tilde.
            foreach (var branch in new[] { "", "a..b", "a b", "x.lock", ".hidden", "/a", "a/", "a//b", "a.", "@", "a\\b", "a~1" })
            {
                // The branch is passed as the assertion message, so a failure names it.
                Assert.False(GitHubManifestRepository.IsBranchNameValid(branch), branch);
            }
        }

        [Fact]
        public void ProcessesIndexesAndTheirDifferences()
        {
            // Of four entries, only the dock and app entries are expected back. The
            // ../outside.plist path is dropped, and so is the ManagedPreferencesDeveloper
            // category, even though its path is clean.
            string index = PlistCS.Plist.writeXml(Index(
                ("ManifestsApple", "com.apple.dock", Entry(Dock, Later)),
                ("ManifestsApple", "unsafe", Entry("../outside.plist", Later)),
                ("ManagedPreferencesDeveloper", "com.example.dev", Entry("Manifests/ManagedPreferencesDeveloper/com.example.dev.plist", Later)),
                ("ManagedPreferencesApplications", "com.example.app", Entry(App, Earlier))));

            // ProcessIndex takes the index text itself, not a file.
            var items = GitHubManifestRepository.ProcessIndex(index);

            Assert.Equal(new[] { App, Dock }, items.Select(item => item.Path).OrderBy(path => path, StringComparer.Ordinal));
            var dock = items.Single(item => item.Path == Dock);
            Assert.Equal("com.apple.dock", dock.indexDomain);
            Assert.Equal(Later, dock.Modified);
            Assert.Equal(1L, dock.Version);
            // Text that does not parse gives null rather than an exception.
            Assert.Null(GitHubManifestRepository.ProcessIndex("not a property list"));

            var earlier = new List<IndexItem> { new IndexItem { Path = Dock }, new IndexItem { Path = App } };
            // Expected: paths that are in the earlier list but missing from the new one, here
            // Dock.
            Assert.Equal(new[] { Dock }, GitHubManifestRepository.EliminatedIndexItemPaths(new List<IndexItem> { new IndexItem { Path = App } }, earlier));

            using var folder = new TestFolder();
            var repository = new GitHubManifestRepository(folder.Uri("store"), Address, "release/2");
            // A branch name containing a slash is kept as it is in the commit log address.
            Assert.Equal(new Uri("https://github.com/owner/manifests/commits/release/2"), repository.CommitLogUri);
        }
    }
}
