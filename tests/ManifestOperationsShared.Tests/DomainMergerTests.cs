/*
 * Checks how DomainMerger combines several manifests of one domain into one. The tests cover which
 * subkeys survive, how platform lists are joined and then cut down to what each parent allows, and
 * which of two descriptions is kept. The last test covers what a file that is not a property list
 * raises. Each test builds manifests in memory with the shared Manifests helpers and reads the
 * merged dictionary back through Names, Strings and Subkey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static NORSANEX.Manifests.Tests.Manifests;

namespace NORSANEX.Manifests.Tests
{
    public class DomainMergerTests
    {
        [Fact]
        public void MergesTheFilesOfOneDomain()
        {
            using var folder = new TestFolder();
            // The first file is dated Later and the second Earlier, so the merged
            // pfm_last_modified is expected to be the later date, not that of the last file read.
            var first = Manifest("com.example.app", Later, Key("Shared"), Key("OnlyFirst"));
            first["pfm_platforms"] = List("macOS");
            var second = Manifest("com.example.app", Earlier, Key("Shared"), Key("OnlySecond", "string", ("pfm_platforms", List("iOS"))));
            second["pfm_platforms"] = List("iOS");

            // The Uri overload reads both files from disk. Shared comes first in the first file,
            // yet the expected names are in name order rather than file order.
            var merged = DomainMerger.MergeManifests(new List<Uri> { new Uri(folder.Write("a.plist", first)), new Uri(folder.Write("b.plist", second)) });

            Assert.Equal(new[] { "OnlyFirst", "OnlySecond", "Shared" }, Names(merged));
            // The domain platforms are expected to be the union of both files, macOS and iOS, in
            // sorted order.
            Assert.Equal(new[] { "iOS", "macOS" }, Strings(merged["pfm_platforms"]));
            Assert.Equal(Later, merged["pfm_last_modified"]);
            // A key found in only one file is narrowed to that file's platforms, because the
            // merged domain now lists both.
            Assert.Equal(new[] { "macOS" }, Strings(Subkey(merged, "OnlyFirst")["pfm_platforms"]));
            Assert.Equal(new[] { "iOS" }, Strings(Subkey(merged, "OnlySecond")["pfm_platforms"]));
            Assert.False(Subkey(merged, "Shared").ContainsKey("pfm_platforms")); // same as its parent's
        }

        [Fact]
        public void MergeOptionsDecideNewSubkeysAndReferenceDescriptions()
        {
            // A local function, so each of the two merge calls below gets its own first manifest
            // and never shares that dictionary with the other.
            Dictionary<string, object> First() => Manifest("com.example.app", Earlier, Key("A", "string", ("pfm_description_reference", "reference")));
            var second = Manifest("com.example.app", Earlier, Key("A", "string", ("pfm_description", "described")), Key("B"));

            // SkipNewSubkeys leaves out B, which only the second manifest has.
            // MergingReferenceDescriptions replaces A's pfm_description_reference with the second
            // file's pfm_description.
            var skipping = DomainMerger.MergeManifests(new List<Dictionary<string, object>> { First(), second }, DomainMerger.MergeOptions.SkipNewSubkeys | DomainMerger.MergeOptions.MergingReferenceDescriptions);
            // Without options, both keys are kept and the first file's reference description
            // stays.
            var plain = DomainMerger.MergeManifests(new List<Dictionary<string, object>> { First(), second });

            Assert.Equal(new[] { "A" }, Names(skipping));
            Assert.Equal("described", Subkey(skipping, "A")["pfm_description"]);
            Assert.False(Subkey(skipping, "A").ContainsKey("pfm_description_reference"));
            Assert.Equal(new[] { "A", "B" }, Names(plain));
            Assert.Equal("reference", Subkey(plain, "A")["pfm_description_reference"]);
        }

        [Fact]
        public void SubkeyPlatformsAreCutToTheirParents()
        {
            // Nested allows macOS and tvOS, Parent sets no platforms, and the domain allows macOS
            // and iOS, so Nested is expected to end with their intersection, macOS.
            var nested = Key("Nested", "string", ("pfm_platforms", List("macOS", "tvOS")));
            // NotOnIOS excludes iOS through pfm_n_platforms. Against the domain's macOS and iOS,
            // this is expected to become a plain pfm_platforms of macOS, with the exclusion list
            // removed.
            var manifest = Manifest("com.example.app", Earlier, Key("Parent", "dictionary", ("pfm_subkeys", List(nested))), Key("NotOnIOS", "string", ("pfm_n_platforms", List("iOS"))));
            manifest["pfm_platforms"] = List("macOS", "iOS");

            var merged = DomainMerger.MergeManifests(new List<Dictionary<string, object>> { manifest });

            var parent = Subkey(merged, "Parent");
            // Parent has no list of its own and is expected to get none.
            Assert.False(parent.ContainsKey("pfm_platforms"));
            Assert.Equal(new[] { "macOS" }, Strings(Subkey(parent, "Nested")["pfm_platforms"]));
            Assert.Equal(new[] { "macOS" }, Strings(Subkey(merged, "NotOnIOS")["pfm_platforms"]));
            Assert.False(Subkey(merged, "NotOnIOS").ContainsKey("pfm_n_platforms"));

            var bare = Manifest("com.example.app", Earlier, Key("Parent", "dictionary"));
            var restricted = Manifest("com.example.app", Earlier, Key("Parent", "dictionary", ("pfm_platforms", List("macOS")), ("pfm_subkeys", List(Key("Child")))));
            // Both manifests allow macOS and iOS. Only the second restricts Parent to macOS and
            // gives it Child, so Child is expected to inherit that narrower list after the merge.
            bare["pfm_platforms"] = restricted["pfm_platforms"] = List("macOS", "iOS");
            var withChild = Subkey(DomainMerger.MergeManifests(new List<Dictionary<string, object>> { bare, restricted }), "Parent");
            Assert.Equal(new[] { "macOS" }, Strings(Subkey(withChild, "Child")["pfm_platforms"]));
        }

        [Fact]
        public void AFileThatIsNotAPropertyListThrows()
        {
            using var folder = new TestFolder();
            File.WriteAllText(folder["broken.plist"], "this is not a property list");

            // ThrowsAny is used because the exception type is checked only by its name below.
            var exception = Assert.ThrowsAny<Exception>(() => DomainMerger.MergeManifests(new List<Uri> { new Uri(folder["broken.plist"]) }));

            // The type name is compared exactly as the library spells it.
            Assert.Equal("ErrorOpenningPlist", exception.GetType().Name);
        }
    }
}
