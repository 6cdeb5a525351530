/*
 * Supplies the fixtures the manifest tests build on: a disposable temporary folder that writes and
 * reads XML plists, plus static builders and accessors for manifest and subkey dictionaries. The
 * builders store pfm_subkeys as List<object>, and the accessors cast back through that shape. A
 * manifest whose subkeys are stored any other way therefore throws when read through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NORSANEX.Manifests.Tests
{
    /// <summary>
    /// A temporary folder for one test, with helpers to write and read manifests in it.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests from sharing a folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "manifests-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string this[string relativePath] => System.IO.Path.Combine(Path, relativePath);

        /// <summary>
        /// The path goes through Utilities.FastenDirectoryPath before it becomes a Uri. The empty
        /// default gives the folder root.
        /// </summary>
        public Uri Uri(string relativePath = "") => new Uri(Utilities.FastenDirectoryPath(this[relativePath]));

        public string Write(string relativePath, object plist)
        {
            string path = this[relativePath];
            // Missing parent folders are created first, so nested paths such as support/... can be
            // written directly.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            PlistCS.Plist.writeXml(plist, path);
            return path;
        }

        public Dictionary<string, object> Read(string relativePath) => (Dictionary<string, object>)PlistCS.Plist.readPlist(this[relativePath]);

        public void Dispose()
        {
            // Only IOException is swallowed. A locked file therefore leaves the folder behind
            // rather than failing the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class Manifests
    {
        public static readonly DateTime Earlier = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        public static readonly DateTime Later = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc);

        /// <summary>
        /// pfm_title falls back to General for an empty domain. The subkeys are boxed into
        /// List&lt;object&gt;, which is the shape Subkeys casts back.
        /// </summary>
        public static Dictionary<string, object> Manifest(string domain, DateTime modified, params Dictionary<string, object>[] subkeys) => new Dictionary<string, object>
        {
            ["pfm_domain"] = domain,
            ["pfm_title"] = domain == "" ? "General" : domain,
            ["pfm_last_modified"] = modified,
            ["pfm_subkeys"] = subkeys.Cast<object>().ToList(),
        };

        /// <summary>
        /// The extra pairs are applied in order, so a later pair can overwrite pfm_name, pfm_type
        /// or an earlier pair.
        /// </summary>
        public static Dictionary<string, object> Key(string name, string type = "string", params (string Key, object Value)[] more)
        {
            var key = new Dictionary<string, object> { ["pfm_name"] = name, ["pfm_type"] = type };
            foreach (var (k, v) in more)
            {
                key[k] = v;
            }
            return key;
        }

        public static List<object> List(params object[] items) => items.ToList();

        public static List<Dictionary<string, object>> Subkeys(Dictionary<string, object> manifest) => ((List<object>)manifest["pfm_subkeys"]).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Single throws when no subkey or more than one subkey has the name.
        /// </summary>
        public static Dictionary<string, object> Subkey(Dictionary<string, object> manifest, string name) => Subkeys(manifest).Single(subkey => (string)subkey["pfm_name"] == name);

        public static List<string> Names(Dictionary<string, object> manifest) => Subkeys(manifest).Select(subkey => (string)subkey["pfm_name"]).OrderBy(name => name).ToList();

        public static List<string> Strings(object list) => ((IEnumerable<object>)list).Cast<string>().OrderBy(item => item).ToList();

        /// <summary>
        /// Polls until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            // The condition is checked every 100 ms, and an exception from it counts as not yet
            // true.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
            // One last check runs after the deadline. It is not guarded, so an exception there
            // reaches the caller.
            return condition();
        }
    }
}
