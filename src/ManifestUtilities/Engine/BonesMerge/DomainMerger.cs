/*
 * Merges several loaded manifests into one, combining their subkey trees by pfm_name (or by
 * position inside array keys) and tracking which platforms each subkey applies to. MergeManifests
 * copies top-level keys, with later manifests overwriting earlier ones, and feeds each manifest's
 * pfm_subkeys into MergeSourceSubkeysListToTarget, which recurses through
 * MergeSourceSubkeyToTarget. During the merge, subkeys get explicit pfm_platforms, with
 * pfm_n_platforms exclusions resolved against the parent's set. PrunePlatformsOnSubkeys then
 * strips every pfm_platforms that only repeats its parent's set. Source subkey dictionaries can be
 * modified in place while merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace NORSANEX.Manifests
{
	internal struct CascadingManifestSettings : IEquatable<CascadingManifestSettings>
	{
		public HashSet<string> supportedPlatforms;

		public bool Equals(CascadingManifestSettings other)
		{
			// Two null sets count as equal and a null set never equals a non-null one; otherwise
			// membership is compared regardless of order.
			return supportedPlatforms == other.supportedPlatforms || (supportedPlatforms != null && other.supportedPlatforms != null && supportedPlatforms.SetEquals(other.supportedPlatforms));
		}

		public static CascadingManifestSettings NewWithAllPlatforms()
		{
			// Platform names are the enum's member names converted to lower case.
			return new CascadingManifestSettings
			{
				supportedPlatforms = new HashSet<string>(Enum.GetNames(typeof(GlobalConstants.PossibleSupportedPlatforms)).ToList().ConvertAll(capitalized => capitalized.ToLower()))
			};
		}
	}

	public class DomainMerger
	{
		private DomainMerger() { }

		public static Dictionary<string, object> MergeManifests(List<Uri> uris, MergeOptions options = MergeOptions.None)
		{
			var manifestsToMerge = Utilities.LoadManifests(uris);
			// An empty load yields null rather than an empty dictionary.
			if (manifestsToMerge.Count() == 0)
			{
				return null;
			}
			return MergeManifests(manifestsToMerge, options);
		}

		/// <summary>
		/// Merge a list of Manifests. All duplicate non-Subkey keys are overwritten starting from the first and continuing for each successive Manifest in the provided List.
		/// </summary>
		/// <param name="manifestsToMerge"> A List of Loaded Manifest Dictionaries. </param>
		/// <param name="options"> MergeOptions to determine whether or not we are including new subkeys in the results. </param>
		/// <returns> The resultant Dictionary upon completion of merge operation. </returns>
		public static Dictionary<string, object> MergeManifests(List<Dictionary<string, object>> manifestsToMerge, MergeOptions options = MergeOptions.None)
		{
			var mergedDomain = new Dictionary<string, object>();
			HashSet<string> sourcePlatforms = null;
			var subkeys = new List<object>();

			var isFirstDomain = true;
			foreach (var manifestToMerge in manifestsToMerge)
			{
				// The first manifest always contributes its subkeys; with SkipNewSubkeys applied
				// to it, the target list would stay empty and no later subkey could ever match.
				var currentOptions = isFirstDomain ? options & ~MergeOptions.SkipNewSubkeys : options;
				HashSet<string> currentPlatforms;
				// A manifest without a pfm_platforms list merges with an empty platform set, so
				// its newly added subkeys get no pfm_platforms. It also leaves the top-level union
				// unchanged; for example, [macOS] followed by [iOS] gives a union of macOS and
				// iOS.
				if (manifestToMerge.TryGetValue("pfm_platforms", out var platforms) && platforms is List<object> platformsList)
				{
					currentPlatforms = new HashSet<string>(platformsList.OfType<string>());
					if (sourcePlatforms != null)
					{
						sourcePlatforms.UnionWith(currentPlatforms);   // Top level should get all platforms in subdomains
					}
					else
					{
						sourcePlatforms = new HashSet<string>(currentPlatforms);
					}
				}
				else {
					currentPlatforms = new HashSet<string>();
				}

				foreach (var pair in manifestToMerge)
				{
					if (pair.Key == "pfm_subkeys" && pair.Value is List<object> sourceSubkeysList)
					{
						MergeSourceSubkeysListToTarget(subkeys, sourceSubkeysList, currentPlatforms, false, currentOptions);
						continue;
					}
					else if (pair.Key == "pfm_platforms")
					{
						// Set above before loop. Don't want to overwrite through mergedDomain before the end.
						continue;
					}

					// Special case, need to merge pfm_last_modified manually by picking latest.
					if (pair.Key == "pfm_last_modified" && pair.Value is DateTime sourceDate)
					{
						// The first date seen is stored through the plain assignment below; after
						// that, the later of the two dates is kept.
						if (mergedDomain.TryGetValue("pfm_last_modified", out var destinationValue) && destinationValue is DateTime destinationDate)
						{
							mergedDomain[pair.Key] = new DateTime(Math.Max(destinationDate.Ticks, sourceDate.Ticks));
							continue;
						}
					}
					mergedDomain[pair.Key] = pair.Value;
				}

				isFirstDomain = false;
			}

			// Pruning runs before the union is stored, so any subkey whose platforms equal the
			// union loses its own pfm_platforms. When no manifest had platforms, the parent set is
			// null and no top-level subkey is pruned.
			PrunePlatformsOnSubkeys(subkeys, sourcePlatforms);

			if (sourcePlatforms != null) {
				mergedDomain["pfm_platforms"] = sourcePlatforms.OfType<object>().ToList();
			}
			// pfm_subkeys is always written, as an empty list when no input had subkeys.
			mergedDomain["pfm_subkeys"] = subkeys;

			return mergedDomain;
		}

		/// <summary>
		/// A named source subkey is matched to the first target with the same pfm_name. An unnamed
		/// one is matched only by index, and only inside an array key whose two lists have equal
		/// length; otherwise it is skipped entirely and never added. An unmatched subkey is
		/// appended unless SkipNewSubkeys is set.
		/// </summary>
		private static void MergeSourceSubkeysListToTarget(List<object> targetList, List<object> sourceList, HashSet<string> sourcePlatforms, bool sourceParentIsArrayKey, MergeOptions options)
		{
			// The index counts every entry, including non-dictionaries, so it matches positions in
			// the target list.
			var sourceIndex = -1;
			foreach (var sourceSubkey in sourceList)
			{
				sourceIndex++;

				if (sourceSubkey is Dictionary<string, object> sourceSubkeyDictionary)
				{
					Dictionary<string, object> targetSubkeyDictionary = null;
					if (sourceSubkeyDictionary.TryGetValue("pfm_name", out var name) && name is string currentPfmName)
					{
						targetSubkeyDictionary = targetList.OfType<Dictionary<string, object>>().FirstOrDefault((targetSubkey) => {
							if (targetSubkey.TryGetValue("pfm_name", out var targetName) && targetName is string targetNameString)
							{
								return targetNameString == currentPfmName;
							}
							return false;
						});
					}
					else
					{
						if (sourceParentIsArrayKey
							&& sourceList.Count() == targetList.Count()
							&& targetList.Count() > sourceIndex)
						{
							targetSubkeyDictionary = targetList[sourceIndex] as Dictionary<string, object>;
						}
						else
						{
							continue;
						}
					}

					if (targetSubkeyDictionary != null)
					{
						MergeSourceSubkeyToTarget(targetSubkeyDictionary, sourceSubkeyDictionary, sourcePlatforms, options);
					}
					else if (!options.HasFlag(MergeOptions.SkipNewSubkeys))
					{
						// This copy is shallow, so nested lists and dictionaries stay shared with
						// the source.
						var sourceCopy = new Dictionary<string, object>(sourceSubkeyDictionary);

						// Only a copy without its own pfm_platforms is tagged. The tagging then
						// recurses into its children with each child's resolved set.
						if (!sourceCopy.ContainsKey("pfm_platforms")) {
							AddPlatformsToSubkeysRecursively(new List<object> { sourceCopy }, sourcePlatforms);
						}

						targetList.Add(sourceCopy);
					}
				}
			}
		}

		private static void MergeSourceSubkeyToTarget(Dictionary<string, object> targetSubkey, Dictionary<string, object> sourceSubkey, HashSet<string> sourceParentPlatforms, MergeOptions options)
		{
			// An array-typed source lets its unnamed children be paired with the target's children
			// by position.
			var sourceParentIsArrayKey = sourceSubkey.TryGetValue("pfm_type", out var type) && type is string typeString && typeString == "array";
			// Platforms are resolved before the loop, so pfm_n_platforms is already removed and
			// pfm_platforms is normalized when the pfm_subkeys case reads them.
			var sourcePlatforms = AddPlatformsToSubkeyOrNormalizeExisting(sourceSubkey, sourceParentPlatforms);

			foreach (var pair in sourceSubkey)
			{
				switch (pair.Key)
				{
					case "pfm_subkeys":
						if (!(pair.Value is List<object> sourceSubkeysList))
						{
							break;
						}
						HashSet<string> currentPlatforms = null;
						if (sourceSubkey.TryGetValue("pfm_platforms", out var platforms) && platforms is List<object> platformsList) {
							currentPlatforms = new HashSet<string>(platformsList.OfType<string>());
						} else {
							currentPlatforms = sourceParentPlatforms;
						}
						// A target with a missing or empty subkey list takes a platform-tagged
						// copy of the source list instead of a merge.
						if (targetSubkey.TryGetValue("pfm_subkeys", out var targetList) && targetList is List<object> targetSubkeysList && targetSubkeysList.Count() > 0)
						{
							MergeSourceSubkeysListToTarget(targetSubkeysList, sourceSubkeysList, currentPlatforms, sourceParentIsArrayKey, options);
						}
						else
						{
							if (!options.HasFlag(MergeOptions.SkipNewSubkeys)) {
								var subkeysListCopy = sourceSubkeysList.ToList();
								AddPlatformsToSubkeysRecursively(subkeysListCopy, currentPlatforms);
								targetSubkey[pair.Key] = subkeysListCopy;
							}
						}
						break;
					// With MergingReferenceDescriptions, an incoming description replaces the
					// target's description and drops its pfm_description_reference marker.
					case "pfm_description":
						// Blank ones can be reloaded from reference when exporting if necessary.
						if (options.HasFlag(MergeOptions.MergingReferenceDescriptions) && targetSubkey.ContainsKey("pfm_description_reference"))
						{
							targetSubkey.Remove("pfm_description_reference");
						}
						targetSubkey[pair.Key] = pair.Value;
						break;
					case "pfm_platforms":
						// Old source platforms will be replaced by pruning and readding target key at end.
						break;
					case "pfm_n_platforms":
						// We take care of this in AddPlatformsToSubkeyOrNormalizeExisting.
						break;
					default:
						targetSubkey[pair.Key] = pair.Value;
						break;
				}
			}

			// The target ends with the union of its own platforms and the source's; for example,
			// [macos] plus a resolved {ios} gives [macos, ios]. An empty union leaves the target's
			// key untouched.
			HashSet<string> destinationPlatforms;
			if (targetSubkey.TryGetValue("pfm_platforms", out var targetPlatformsValue) && targetPlatformsValue is List<object> targetPlatformsList)
			{
				destinationPlatforms = new HashSet<string>(targetPlatformsList.OfType<string>());
			}
			else
			{
				destinationPlatforms = new HashSet<string>();
			}
			destinationPlatforms.UnionWith(sourcePlatforms);

			if (destinationPlatforms.Count > 0)
			{
				targetSubkey["pfm_platforms"] = destinationPlatforms.OfType<object>().ToList();
			}
		}

		private static void AddPlatformsToSubkeysRecursively(List<object> subkeys, HashSet<string> currentPlatforms)
		{
			foreach (var subkey in subkeys.OfType<Dictionary<string, object>>())
			{
				var subkeyPlatforms = AddPlatformsToSubkeyOrNormalizeExisting(subkey, currentPlatforms);

				if (subkey.TryGetValue("pfm_subkeys", out var subSubkeys))
				{
					var subSubkeysList = subSubkeys as List<object>;
					if (subSubkeysList != null) {
						AddPlatformsToSubkeysRecursively(subSubkeysList, subkeyPlatforms);
					}
				}
			}
		}

		/// <summary>
		/// pfm_n_platforms subtracts from the parent's set, but a pfm_platforms list restarts from
		/// the parent's set and intersects it, overriding the exclusion. For example, with parent
		/// {macos, ios, tvos}, n_platforms [tvos] gives {macos, ios}; adding pfm_platforms [ios,
		/// watchos] gives {ios}.
		/// </summary>
		private static HashSet<string> AddPlatformsToSubkeyOrNormalizeExisting(Dictionary<string, object> subkey, HashSet<string> parentPlatforms)
		{
			HashSet<string> subkeyPlatforms = null;
			if (subkey.TryGetValue("pfm_n_platforms", out var notPlatforms))
			{
				var notPlatformsList = notPlatforms as List<object>;
				if (notPlatformsList != null) {
					subkeyPlatforms = new HashSet<string>(parentPlatforms);
					subkeyPlatforms.ExceptWith(new HashSet<string>(notPlatformsList.OfType<string>()));
					subkey.Remove("pfm_n_platforms");
				}
			}
			if (subkey.TryGetValue("pfm_platforms", out var platforms))
			{
				var platformsList = platforms as List<object>;
				if (platformsList != null) {
					subkeyPlatforms = new HashSet<string>(parentPlatforms);
					subkeyPlatforms.IntersectWith(new HashSet<string>(platformsList.OfType<string>()));
				}
			}
			if (subkeyPlatforms == null) {
				// With neither key present, the parent's set instance itself is returned and
				// written back.
				subkeyPlatforms = parentPlatforms;
			}
			var subkeyPlatformsList = subkeyPlatforms.OfType<object>().ToList();
			if (subkeyPlatformsList.Count > 0) { // Could be all zero after applying custom change during expansion
				subkey["pfm_platforms"] = subkeyPlatformsList;
			}
			return subkeyPlatforms;
		}

		/// <summary>
		/// A subkey's pfm_platforms is removed when it equals its parent's effective set. Its
		/// children are still compared against the subkey's listed set, even after removal. For
		/// example, with top level {macos, ios}, a subkey listing [macos, ios] loses its list, and
		/// its child listing [macos] keeps its own.
		/// </summary>
		private static void PrunePlatformsOnSubkeys(List<object> subkeys, HashSet<string> parentPlatforms)
		{
			foreach (var subkey in subkeys.OfType<Dictionary<string, object>>())
			{
				HashSet<string> currentSubkeysPlatforms = null;
				if (subkey.TryGetValue("pfm_platforms", out var platforms))
				{
					var platformsList = platforms as List<object>;
					if (platformsList != null) {
						currentSubkeysPlatforms = new HashSet<string>(platformsList.OfType<string>());
						if (parentPlatforms != null && parentPlatforms.SetEquals(currentSubkeysPlatforms))
						{
							subkey.Remove("pfm_platforms");
						}
					}
				}

				if (subkey.TryGetValue("pfm_subkeys", out var subkeysValue) && subkeysValue is List<object> subkeysList)
				{
					PrunePlatformsOnSubkeys(subkeysList, currentSubkeysPlatforms ?? parentPlatforms);
				}
			}
		}

		/// <summary>
		/// SkipNewSubkeys limits merging to subkeys already in the target;
		/// MergingReferenceDescriptions drops description-reference markers when descriptions merge
		/// in.
		/// </summary>
		[Flags]
		public enum MergeOptions
		{
			None = 0,
			SkipNewSubkeys = 1,
			MergingReferenceDescriptions = 2,
		}
	}
}
