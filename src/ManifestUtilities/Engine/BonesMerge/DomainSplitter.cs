using System;
using System.Collections.Generic;
using System.Linq;


namespace NORSANEX.Manifests
{
	/// <summary>
	/// Splits a manifest into one copy per platform. Keys that are not platform-specific are copied
	/// into every copy.
	/// </summary>
	public class DomainSplitter
	{
		private DomainSplitter() { }

		/// <summary>
		/// Splits a given platform Manifest into a new Dictionary for each specified OperatingSystem.
		/// Api: Only uses combined OS specifiers at the top meaning keys with an optional pfm_platforms
		/// can only have one instance per end platform. OS specifiers lower in the hierarchy than other
		/// combined OS specifiers will be preserved.
		/// </summary>
		/// <param name="uri"> Uri to a manifest to split. Input manifest must be valid plist, non-preprocessed. </param>
		/// <returns> A Dictionary containing Dictionaries of Domains for each specified OperatingSystem. </returns>
		public static Dictionary<string, Dictionary<string, object>> SplitManifestByPlatform(Uri uri)
		{
			var splits = new Dictionary<string, Dictionary<string, object>>();

			var original = PlistCS.Plist.readPlist(uri.LocalPath) as Dictionary<string, object>;
			// Yields an empty result, not an error, when the file is not a dictionary or has no
			// pfm_platforms list.
			if (original == null || !original.TryGetValue("pfm_platforms", out var platforms) || !(platforms is List<object> platformsList)) {
				return splits;
			}

			splits = SplitDictionaryByOS(original, platformsList.OfType<string>().ToList());

			// This must run after the split. SplitDictionaryByOS skips pfm_platforms, so each copy
			// only gets its single-platform list here.
			foreach (var split in splits)
			{
				// Last applying platform key swallows all.
				split.Value["pfm_platforms"] = new List<object> { split.Key };
				split.Value["pfm_subdomain"] = split.Key;
			}
			return splits;
		}

		private static Dictionary<string, Dictionary<string, object>> SplitDictionaryByOS(Dictionary<string, object> original, List<string> platforms)
		{
			var splits = new Dictionary<string, Dictionary<string, object>>();
			// Every listed platform gets a dictionary even if nothing lands in it. Duplicate
			// platform names collapse into one entry.
			platforms.ForEach(platform => splits[platform] = new Dictionary<string, object>());

			foreach (var originalPair in original)
			{
				switch (originalPair.Key)
				{
					case "pfm_subkeys":
						if (!(originalPair.Value is List<object> subkeys))
						{
							break;
						}
						// We want to group subkeys by platform but need to grab each subkey's specified platforms
						// so we can recursively split down.
						var platformSubkeysLists = new Dictionary<string, List<object>>();
						foreach (var sourceSubkey in subkeys.OfType<Dictionary<string, object>>())
						{
							List<string> subkeyPlatforms;
							// A subkey without its own pfm_platforms list inherits the parent's
							// platforms.
							if (sourceSubkey.TryGetValue("pfm_platforms", out var subkeyPlatformsValue) && subkeyPlatformsValue is List<object> subkeyPlatformsList) {
								subkeyPlatforms = subkeyPlatformsList.OfType<string>().ToList();
							} else {
								subkeyPlatforms = platforms;
							}

							var subkeySplits = SplitDictionaryByOS(sourceSubkey, subkeyPlatforms);
							foreach (var subkeySplit in subkeySplits)
							{
								if (!platformSubkeysLists.ContainsKey(subkeySplit.Key))
								{
									platformSubkeysLists[subkeySplit.Key] = new List<object>();
								}
								platformSubkeysLists[subkeySplit.Key].Add(subkeySplit.Value);
							}
						}
						foreach (var split in splits)
						{
							// Subkey copies for platforms the parent lacks are discarded. A
							// platform with no matching subkeys gets no pfm_subkeys entry at all,
							// not an empty list.
							if (platformSubkeysLists.ContainsKey(split.Key))
							{
								split.Value[originalPair.Key] = platformSubkeysLists[split.Key];
							}
						}
						break;
					// These keys survive only in a split named exactly "iOS". The same holds for
					// macOS and tvOS below. If that platform is not listed, the key is dropped.
					case "pfm_ios_min":
					case "pfm_ios_max":
					case "pfm_ios_deprecated":
						foreach (var split in splits)
						{
							if (split.Key == "iOS")
							{
								split.Value[originalPair.Key] = originalPair.Value;
							}
						}
						break;
					case "pfm_macos_deprecated":
					case "pfm_macos_min":
					case "pfm_macos_max":
						foreach (var split in splits)
						{
							if (split.Key == "macOS")
							{
								split.Value[originalPair.Key] = originalPair.Value;
							}
						}
						break;
					case "pfm_tvos_deprecated":
					case "pfm_tvos_min":
					case "pfm_tvos_max":
						foreach (var split in splits)
						{
							if (split.Key == "tvOS")
							{
								split.Value[originalPair.Key] = originalPair.Value;
							}
						}
						break;
					case "pfm_platforms":
						// Platform specific os versions and depcrecatedum should always land in the pfm_platforms dict
						// At the top level but any pfm_platforms below the top level will be preserved.
						break;
					default:
						// Values are assigned by reference, so nested lists or dictionaries are
						// shared between the per-platform copies.
						foreach (var split in splits)
						{
							split.Value[originalPair.Key] = originalPair.Value;
						}
						break;
				}
			}

			return splits;
		}

	}
}
