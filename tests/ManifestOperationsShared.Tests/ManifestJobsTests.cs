/*
 * Exercises the manifest jobs end to end on small plists: platform splitting, skeleton extraction,
 * third-party conversion, support-file merging, generic support processing, bundled-folder
 * reading, and two conversion helpers. Each test builds its input with the static Manifest, Key
 * and List builders. When the job reads from disk, the test writes that input into its own
 * disposable TestFolder. It then checks the returned dictionaries through Names, Subkey and
 * Strings. Names sorts, so assertions on subkey sets do not depend on the order a job emits them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static NORSANEX.Manifests.Tests.Manifests;

namespace NORSANEX.Manifests.Tests
{
    public class ManifestJobsTests
    {
        [Fact]
        public void SplitsAManifestByPlatform()
        {
            using var folder = new TestFolder();
            // MacOnly carries its own pfm_platforms of just macOS, so it is expected only in the
            // macOS split. Both has no platform list and is expected in both splits.
            var manifest = Manifest("com.example.app", Earlier, Key("Both"), Key("MacOnly", "string", ("pfm_platforms", List("macOS"))));
            // The top-level platforms and per-platform minimum versions drive the split. The macOS
            // result must drop pfm_ios_min. The iOS result must carry iOS as its pfm_subdomain and
            // as its only pfm_platforms entry.
            manifest["pfm_platforms"] = List("macOS", "iOS");
            manifest["pfm_macos_min"] = "10.15";
            manifest["pfm_ios_min"] = "13.0";

            var splits = DomainSplitter.SplitManifestByPlatform(new Uri(folder.Write("app.plist", manifest)));

            // The keys are sorted because the order of the returned dictionary is not part of the
            // expectation.
            Assert.Equal(new[] { "iOS", "macOS" }, splits.Keys.OrderBy(key => key));
            Assert.Equal(new[] { "Both", "MacOnly" }, Names(splits["macOS"]));
            Assert.Equal(new[] { "Both" }, Names(splits["iOS"]));
            Assert.Equal("10.15", splits["macOS"]["pfm_macos_min"]);
            Assert.False(splits["macOS"].ContainsKey("pfm_ios_min"));
            Assert.Equal("13.0", splits["iOS"]["pfm_ios_min"]);
            Assert.Equal("iOS", splits["iOS"]["pfm_subdomain"]);
            Assert.Equal(new[] { "iOS" }, Strings(splits["iOS"]["pfm_platforms"]));

            // A manifest without pfm_platforms is expected to give an empty result rather than a
            // single split.
            Assert.Empty(DomainSplitter.SplitManifestByPlatform(new Uri(folder.Write("plain.plist", Manifest("com.example.plain", Earlier, Key("A"))))));
        }

        [Fact]
        public void SkeletonKeepsNamesAndNestedSubkeys()
        {
            using var folder = new TestFolder();
            var uri = new Uri(folder.Write("app.plist", Manifest("com.example.app", Earlier, Key("Outer", "dictionary", ("pfm_title", "Outer title"), ("pfm_subkeys", List(Key("Inner")))))));

            // The same file is read twice. The bare skeleton keeps only pfm_name and pfm_subkeys
            // at each level. Asking for pfm_type keeps that key too, down to the nested Inner
            // subkey.
            var bare = BoneYard.Skeleton(uri);
            var typed = BoneYard.Skeleton(uri, new HashSet<string> { "pfm_type" });

            // The root's pfm_domain, pfm_title and pfm_last_modified are all gone, leaving
            // pfm_subkeys alone.
            Assert.Equal(new[] { "pfm_subkeys" }, bare.Keys);
            var outer = ((List<Dictionary<string, object>>)bare["pfm_subkeys"]).Single();
            Assert.Equal(new[] { "pfm_name", "pfm_subkeys" }, outer.Keys.OrderBy(key => key));
            Assert.Equal("Inner", ((List<Dictionary<string, object>>)outer["pfm_subkeys"]).Single()["pfm_name"]);
            var typedInner = ((List<Dictionary<string, object>>)((List<Dictionary<string, object>>)typed["pfm_subkeys"]).Single()["pfm_subkeys"]).Single();
            Assert.Equal("string", typedInner["pfm_type"]);
            Assert.False(typed.ContainsKey("pfm_title"));
            // Naming pfm_subkeys, a key kept anyway, still leaves pfm_title out. So the extra set
            // only adds the keys it names.
            var keepingSubkeys = BoneYard.Skeleton(uri, new HashSet<string> { "pfm_subkeys" });
            Assert.False(((List<Dictionary<string, object>>)keepingSubkeys["pfm_subkeys"]).Single().ContainsKey("pfm_title"));
        }

        [Fact]
        public void ConvertsAThirdPartyManifest()
        {
            // Uses an empty domain, the Later date and the marker keys pfm_segments,
            // pfm_range_list_titles, pfm_n_platforms, pfm_value_processor and
            // pfm_allowed_file_types, which the converter is expected to translate.
            var manifest = Manifest("Configuration", Later,
                Key("Mode", "string", ("pfm_segments", new Dictionary<string, object> { ["Basic"] = List("Name", "Port"), ["Expert"] = List("Key") }), ("pfm_range_list_titles", List("Basic", "Expert"))),
                Key("Port", "integer", ("pfm_range_list", List(80L, 443L)), ("pfm_range_list_titles", List("HTTP", "HTTPS")), ("pfm_n_platforms", List("iOS"))),
                Key("Level", "integer", ("pfm_range_list", List(1L, 2L)), ("pfm_range_list_titles", List("Low", "High")), ("pfm_range_list_allow_custom_value", false)),
                Key("Key", "data", ("pfm_type_input", "string"), ("pfm_value_processor", "hex2data"), ("pfm_allowed_file_types", List("public.png", "txt"))));
            manifest["pfm_platforms"] = List("macOS", "iOS");

            // The full manifest counts as extended, and so does a lone pfm_unique flag. A bare
            // manifest with no subkeys does not.
            Assert.True(ThirdPartyManifest.ContainsThirdPartyExtendedMarkers(manifest));
            Assert.True(ThirdPartyManifest.ContainsThirdPartyExtendedMarkers(new Dictionary<string, object> { ["pfm_unique"] = true }));
            Assert.False(ThirdPartyManifest.ContainsThirdPartyExtendedMarkers(Manifest("com.example.app", Earlier)));

            var converted = ThirdPartyManifest.ConvertToIMazing(manifest);

            // The domain stays empty. The platforms macOS and iOS come back lowercased, with ios
            // listed before macos.
            Assert.Equal("", converted["pfm_domain"]);
            Assert.Equal(new[] { "ios", "macos" }, (List<string>)converted["pfm_imazing_platforms"]);
            // The date is moved, not copied: Later ends up under pfm_imazing_last_modification and
            // pfm_last_modified is removed.
            Assert.Equal(Later, converted["pfm_imazing_last_modification"]);
            Assert.False(converted.ContainsKey("pfm_last_modified"));
            var groups = (Dictionary<string, object>)converted["pfm_imazing_groups"];
            Assert.Equal(new[] { "Name", "Port" }, (List<string>)groups["Basic"]);
            Assert.Equal(new[] { "Basic", "Expert" }, (List<string>)converted["pfm_imazing_groups_order"]);
            // Mode only defined segments, so it is expected to leave the subkeys, keeping Key,
            // Level and Port. Its segments became pfm_imazing_groups, and its range titles became
            // the group order.
            Assert.Equal(new[] { "Key", "Level", "Port" }, Names(converted));
            var port = Subkey(converted, "Port");
            // Range values pair with titles by position and turn into string keys, so 80 with HTTP
            // gives "80" = "HTTP". Port excludes iOS through pfm_n_platforms, leaving only macos
            // of the manifest's two platforms.
            Assert.Equal(new Dictionary<string, object> { ["80"] = "HTTP", ["443"] = "HTTPS" }, (Dictionary<string, object>)port["pfm_imazing_pretty_range_list"]);
            Assert.Equal(new[] { "macos" }, (List<string>)port["pfm_imazing_platforms"]);
            // Level gets the same pretty list even though it disallows custom values.
            Assert.Equal(new Dictionary<string, object> { ["1"] = "Low", ["2"] = "High" }, (Dictionary<string, object>)Subkey(converted, "Level")["pfm_imazing_pretty_range_list"]);
            var key = Subkey(converted, "Key");
            // A data key with string input and hex2data becomes a string control with the
            // data-to-hex-string adapter. The type public.png turns into png, while the bare txt
            // passes through unchanged.
            Assert.Equal("string", key["pfm_imazing_control_type"]);
            Assert.Equal("data-to-hex-string", key["pfm_imazing_type_adapter"]);
            Assert.Equal(new[] { "png", "txt" }, (List<string>)key["pfm_imazing_allowed_file_extensions"]);
        }

        [Fact]
        public void MergesASupportFile()
        {
            using var folder = new TestFolder();
            // The main manifest is dated Later and the support file Earlier, so the date assertion
            // below shows which one wins.
            var main = Manifest("com.example.app", Later, Key("Kept"), Key("Omitted"), Key("Items", "array", ("pfm_subkeys", List(Key("Item", "string", ("pfm_title", "Old title"))))));
            main["pfm_imazing_last_modification"] = Later;
            main["pfm_note"] = "dropped";
            // The support file is named after the domain plus the manifest-support suffix. It sits
            // in the second search folder.
            folder.Write("support/com.example.app manifest-support.plist", new Dictionary<string, object>
            {
                ["pfm_imazing_last_modification"] = Earlier,
                ["pfm_imazing_omit_keys"] = List("pfm_note"),
                ["pfm_subkeys"] = List(
                    Key("Added"),
                    new Dictionary<string, object> { ["pfm_name"] = "Omitted", ["pfm_imazing_omit"] = true },
                    new Dictionary<string, object> { ["pfm_name"] = "Items", ["pfm_subkeys"] = List(new Dictionary<string, object> { ["pfm_title"] = "New title" }) }),
            });

            // The elsewhere folder is never created, so the merge has to move past it to reach
            // support.
            var merged = SupportMerger.Merge(main, new List<Uri> { folder.Uri("elsewhere"), folder.Uri("support") });

            // Added is appended, Omitted is removed by its pfm_imazing_omit flag, and Kept is
            // untouched.
            Assert.Equal(new[] { "Added", "Items", "Kept" }, Names(merged));
            // The nested support entry has no pfm_name, yet it updates the single existing Item:
            // the title changes while the name stays.
            Assert.Equal("New title", Subkeys(Subkey(merged, "Items")).Single()["pfm_title"]);
            Assert.Equal("Item", Subkeys(Subkey(merged, "Items")).Single()["pfm_name"]);
            // pfm_imazing_omit_keys in the support file removes the top-level pfm_note.
            Assert.False(merged.ContainsKey("pfm_note"));
            Assert.Equal(Later, merged["pfm_imazing_last_modification"]);

            // When no support file is found, the very same instance comes back, not a copy.
            Assert.Same(main, SupportMerger.Merge(main, new List<Uri> { folder.Uri("elsewhere") }));
        }

        [Fact]
        public void GenericSupportAddsCategoryIconPriorityAndHidesOrMarksKeys()
        {
            using var folder = new TestFolder();
            // Three icon folders in search order: one empty, one with icon 9, one with icon 1.
            // Expecting 9 means an empty folder is skipped and the first folder holding the file
            // wins.
            foreach (var (icons, icon) in new[] { ("icons-empty", null), ("icons-first", new byte[] { 9 }), ("icons", new byte[] { 1 }) })
            {
                Directory.CreateDirectory(folder[icons]);
                if (icon != null)
                {
                    File.WriteAllBytes(folder[icons + "/com.example.app.png"], icon);
                }
            }
            // The second SortOrder entry packs two domains into one comma-separated string. The
            // app listed there is expected to get priority 10.
            var support = new GenericSupport
            {
                IconSearchDirectoryUris = new List<Uri> { folder.Uri("icons-empty"), folder.Uri("icons-first"), folder.Uri("icons") },
                SortOrder = new List<string> { "com.first", "com.example.app, com.other" },
                HidePayloadTopLevelKeys = true,
                ScrubThirdPartyPlaceholders = true,
                NoteSupervision = true,
            };
            var manifest = Manifest("com.example.app", Earlier,
                Key("PayloadDisplayName"),
                Key("PayloadUUID", "string", ("pfm_imazing_user_visible", true)),
                Key("Lock", "boolean", ("pfm_title", "Lock"), ("pfm_imazing_supervision_required", true)),
                Key("Name", "string", ("pfm_title", "Name"), ("pfm_imazing_supervision_required", true)),
                Key("Settings", "dictionary", ("pfm_subkeys", List(
                    Key("Bundle", "string", ("pfm_imazing_value_placeholder", "com.github.exampleuser.ProfileCreator")),
                    Key("Team", "string", ("pfm_imazing_value_placeholder", "Y7QFC8672N"))))));

            // The pre-merge step sets the category only when none is present, so the already
            // categorized dictionary keeps system. The post-merge step handles key visibility,
            // supervision notes and placeholders.
            support.ProcessPreSupportMerge(manifest, GlobalConstants.ManifestCategory.Application);
            var categorized = new Dictionary<string, object> { ["pfm_imazing_category"] = "system" };
            support.ProcessPreSupportMerge(categorized, GlobalConstants.ManifestCategory.Application);
            support.ProcessPostSupportMerge(manifest);

            Assert.Equal("application", manifest["pfm_imazing_category"]);
            Assert.Equal("system", categorized["pfm_imazing_category"]);
            Assert.Equal(new byte[] { 9 }, manifest["pfm_imazing_icon"]);
            Assert.Equal(10L, manifest["pfm_imazing_sort_priority"]);
            // PayloadDisplayName is hidden and PayloadUUID keeps its explicit true. Lock, not a
            // payload key, gets no visibility entry.
            Assert.Equal(false, Subkey(manifest, "PayloadDisplayName")["pfm_imazing_user_visible"]);
            Assert.Equal(true, Subkey(manifest, "PayloadUUID")["pfm_imazing_user_visible"]);
            Assert.False(Subkey(manifest, "Lock").ContainsKey("pfm_imazing_user_visible"));
            // Only Lock gets the supervised-only suffix, although Name also requires supervision.
            Assert.Equal("Lock (supervised only)", Subkey(manifest, "Lock")["pfm_title"]);
            Assert.Equal("Name", Subkey(manifest, "Name")["pfm_title"]);
            var settings = Subkey(manifest, "Settings");
            // The placeholders nested under Settings are replaced with the generic values asserted
            // here.
            Assert.Equal("com.domainname.applicationname", Subkey(settings, "Bundle")["pfm_imazing_value_placeholder"]);
            Assert.Equal("A1B2C3D4E5", Subkey(settings, "Team")["pfm_imazing_value_placeholder"]);
        }

        [Fact]
        public void ReadsABundledFolder()
        {
            using var folder = new TestFolder();
            var first = Manifest("com.example.first", Earlier);
            first["pfm_imazing_icon"] = new byte[] { 1 };
            first["pfm_imazing_last_modification"] = Earlier;
            var second = Manifest("com.example.second", Later);
            second["pfm_imazing_icon"] = new byte[] { 2 };
            second["pfm_imazing_last_modification"] = Later;
            folder.Write("bundle/first.plist", first);
            folder.Write("bundle/second.plist", second);
            // Both plists in the folder load. Icons and the newest date are looked up from the
            // manifests' pfm_imazing keys.
            var repository = new BundledManifestRepository(folder.Uri("bundle"));

            Assert.Equal(2, repository.LoadManifests(repository.EnumerateStandardizedManifests()).Count);
            Assert.Equal(new byte[] { 2 }, repository.IconDataForDomain("com.example.second"));
            Assert.Equal(new byte[] { 1 }, repository.IconDataForDomain("com.example.first"));
            // An unknown domain gives null rather than throwing.
            Assert.Null(repository.IconDataForDomain("com.example.unknown"));
            // Result blocks until the asynchronous lookup finishes.
            Assert.Equal(Later, repository.FindMostRecentModificationDate().Result);
        }

        [Fact]
        public void FileExtensionsAndIntegers()
        {
            // A type identifier maps to all its extensions, a bare extension comes back as itself,
            // and an unknown dotted identifier gives null.
            Assert.Equal(new[] { "jpg", "jpeg" }, UTIHelper.GetFileExtensions("public.jpeg"));
            Assert.Equal(new[] { "txt" }, UTIHelper.GetFileExtensions("txt"));
            Assert.Null(UTIHelper.GetFileExtensions("com.example.unknown"));

            // The conversion accepts boxed int and byte, and bool with true as 1. It rejects
            // numeric strings and null.
            Assert.True(((object)42).TryGetInt64(out long fromInt));
            Assert.Equal(42, fromInt);
            Assert.True(((object)(byte)7).TryGetInt64(out long fromByte));
            Assert.Equal(7, fromByte);
            Assert.True(((object)true).TryGetInt64(out long fromBool));
            Assert.Equal(1, fromBool);
            Assert.False(((object)"42").TryGetInt64(out _));
            Assert.False(((object)null).TryGetInt64(out _));
        }
    }
}
