using System;
using System.Collections.Generic;
using System.Linq;
using PlistCS;

namespace NORSANEX.Manifests {

    /**
     This class should standardize manifests into one form, the same as all manifests seem to be stored and accessed
     in the iMazing Profile Editor.
     */
    public class DomainMerger {

        /// <summary>
        /// All members are static, so no instance is ever created.
        /// </summary>
        private DomainMerger() {
        }

        // this is same as LoadManifests then MergeManifests
        public static Dictionary<string, object> MergeManifests(List<Uri> uris) {

            var manifestsToMerge = LoadManifests(uris);
            // Files whose root is not a dictionary are skipped. When none is left, the result is
            // null rather than an empty manifest.
            if (manifestsToMerge.Count() == 0) {
                return null;
            }

            return MergeManifests(manifestsToMerge);
        }

        /// <summary>
        /// Later manifests override earlier ones key by key. pfm_last_modified keeps the latest
        /// date, pfm_platforms is unioned, and pfm_subkeys are merged by pfm_name. For example,
        /// manifests listing ["ios"] and ["macos"] give a domain that lists both.
        /// </summary>
        public static Dictionary<string, object> MergeManifests(List<Dictionary<string, object>> manifestsToMerge) {

            var mainDictionary = new Dictionary<string, object>();
            var mainPlatformsSet = new HashSet<string>();
            var mainSubkeys = new List<object>();

            foreach (var manifestToMerge in manifestsToMerge) {

                // A missing or non-list pfm_platforms counts as an empty set. Subkeys from that
                // manifest then inherit no platforms.
                var sourcePlatforms = manifestToMerge.TryGetValue("pfm_platforms", out var supportValue) && (supportValue is List<object> platformsOnDomain) ?
                    new HashSet<string>(platformsOnDomain.OfType<string>()) :
                    new HashSet<string>();

                mainPlatformsSet.UnionWith(sourcePlatforms);

                foreach (var entry in manifestToMerge) {
                    if (entry.Key == "pfm_subkeys" && (entry.Value is List<object> sourceSubkeys)) {
                        MergeSourceSubkeysListToTarget(mainSubkeys, sourceSubkeys, sourcePlatforms);
                    } else if (entry.Key == "pfm_platforms") {
                        // we already handled this platform value above
                        continue;
                    } else if (entry.Key == "pfm_last_modified" && entry.Value is DateTime) {
                        var latestDate = (DateTime)entry.Value;
                        if (mainDictionary.TryGetValue("pfm_last_modified", out var existingDate) && (existingDate is DateTime dateTimeValue)) {
                            // Keeps whichever of the two dates is later, whatever the order of the
                            // manifests.
                            mainDictionary[entry.Key] = new DateTime(Math.Max(dateTimeValue.Ticks, latestDate.Ticks));
                        } else {
                            mainDictionary[entry.Key] = entry.Value;
                        }
                    } else {
                        // copy the value, possibly overwriting previous values for non-existing keywords
                        mainDictionary[entry.Key] = entry.Value;
                    }
                }
            }

            // now remove subkey platforms that are the same as the platforms of the domain
            PrunePlatformsOnSubkeys(mainSubkeys, mainPlatformsSet);

            // we still have a platform list that should be the source of truth now so the individual subkeys can get sub-setted
            mainDictionary["pfm_platforms"] = mainPlatformsSet.OfType<object>().ToList();

            // and set the merged subkeys
            mainDictionary["pfm_subkeys"] = mainSubkeys;

            return mainDictionary;
        }

        private static List<Dictionary<string, object>> LoadManifests(List<Uri> uris) {
            // Load and parse all files
            List<Dictionary<string, object>> manifests = new List<Dictionary<string, object>>();
            foreach (var location in uris) {
                try {
                    // Any read or parse error stops the whole load and comes out as
                    // ErrorOpenningPlist. The underlying exception is not kept.
                    if (Plist.readPlist(location.LocalPath) is Dictionary<string, object> manifest) {
                        manifests.Add(manifest);
                    }
                } catch {
                    throw new ErrorOpenningPlist();
                }
            }

            return manifests;
        }

        /**
        Emits a dictionary that has a set of subkeys that are all supported by the outside boundaries.

        Each subkey will inherit the platforms of the source outside key and then cut off whatever is not supported
        by the inside subkey list.
        */
        static void MergeSourceSubkeysListToTarget(List<object> targetList, List<object> sourceList, HashSet<string> sourcePlatforms, bool sourceParentIsArrayKey = false) {
            // The index counts every entry, skipped ones included, so positional matching lines up
            // with the target list.
            var index = -1;
            foreach (var subkeyToMerge in sourceList) {
                index += 1;

                if (!(subkeyToMerge is Dictionary<string, object> subkeyToMergeDictionary)) {
                    continue;
                }

                // find an existing subkey that matches name
                Dictionary<string, object> existingTargetSubkey = null;
                if (subkeyToMergeDictionary.TryGetValue("pfm_name", out var currentPfmNameHolder) &&
                (currentPfmNameHolder is string currentPfmName)) {
                    existingTargetSubkey = targetList
                        .OfType<Dictionary<string, object>>()
                        .FirstOrDefault(targetSubkey => {
                            if (!targetSubkey.TryGetValue("pfm_name", out var targetSubkeyHolder)) {
                                return false;
                            }
                            return !(targetSubkeyHolder is string targetPfmName) ? false : targetPfmName == currentPfmName;
                        });
                } else if (sourceParentIsArrayKey && sourceList.Count() == targetList.Count() && targetList.Count() > index) {
                    // A non-dictionary entry at that position yields null, and the source subkey
                    // is then added as new.
                    existingTargetSubkey = targetList[index] as Dictionary<string, object>;
                } else {
                    continue;
                }

                if (existingTargetSubkey != null) {
                    // merge individual subkeys into one
                    MergeSourceSubkeyToTarget(existingTargetSubkey, subkeyToMergeDictionary, sourcePlatforms);
                } else {
                    // create a copy that does not have the pfm_platform key set, which can then be standardized
                    // based on inheritance
                    var subkeyToMergeCopy = new Dictionary<string, object>(subkeyToMergeDictionary);

                    // A subkey that already lists platforms keeps that list unchanged, and its
                    // children get none added here.
                    if (!subkeyToMergeCopy.ContainsKey("pfm_platforms")) {
                        AddPlatformsToSubkeysRecursively(new List<object> { subkeyToMergeCopy }, sourcePlatforms);
                    }

                    // just copy it into the target as it is new
                    targetList.Add(subkeyToMergeCopy);
                }
            }
        }

        /**
        Merges the subkeys of the source subkey into the target sub key and unions the supported platforms of both.
        */
        static void MergeSourceSubkeyToTarget(Dictionary<string, object> targetSubkey, Dictionary<string, object> sourceSubkey, HashSet<string> sourceParentPlatforms) {

            // The array flag is passed down so the unnamed children of an array can be matched by
            // position.
            var isArrayKey = sourceSubkey.TryGetValue("pfm_type", out var subkeyPfmType) && (subkeyPfmType is string sourceType) ?
                sourceType == "array" :
                false;

            // this valus may come without an extra n_platforms key set and needs to be standardized in the outcome
            var sourceSubkeyPlatform = AddPlatformsToSubkeyOrNormalizeExisting(sourceSubkey, sourceParentPlatforms);

            foreach (var entry in sourceSubkey) {
                switch (entry.Key) {
                    case "pfm_subkeys":
                        // handle recursively
                        if (!(entry.Value is List<object> sourceList)) {
                            break;
                        }

                        // Recurse only into a non-empty target list. When the target list is
                        // missing, empty or not a list, the source children replace it.
                        if (targetSubkey.TryGetValue("pfm_subkeys", out var targetListHolder)) {
                            if (targetListHolder is List<object> targetList) {
                                if (targetList.Count() > 0) {
                                    MergeSourceSubkeysListToTarget(targetList, sourceList, sourceSubkeyPlatform, isArrayKey);
                                    break;
                                }
                            }
                        }

                        // This is a new list, but it holds the same dictionaries, which get
                        // platforms added in place.
                        var subkeys = sourceList.ToList();
                        AddPlatformsToSubkeysRecursively(subkeys, sourceSubkeyPlatform);

                        targetSubkey[entry.Key] = subkeys;
                        break;
                    case "pfm_platforms":
                        // it has been handled in the various function calls already
                        break;
                    case "pfm_n_platforms":
                        // it has been handled in the various function calls already
                        break;
                    default:
                        // For any other key the source value wins.
                        targetSubkey[entry.Key] = entry.Value;
                        break;
                }
            }

            // we have already done "overrides" at this point, so unioned together the platforms only for the full superset list fo the
            // sorted platforms per subkey
            HashSet<string> subkeySourcePlatform;
            // Unions the target's existing platforms with the source's computed ones: ["ios"] plus
            // ["macos"] gives both. HashSet order is not defined, so the list order can vary.
            if (targetSubkey.TryGetValue("pfm_platforms", out var targetPlatformHolder)) {
                subkeySourcePlatform = (targetPlatformHolder is List<object> targetPlatform) ?
                    new HashSet<string>(targetPlatform.OfType<string>()) :
                    new HashSet<string>();
            } else {
                subkeySourcePlatform = new HashSet<string>();
            }

            subkeySourcePlatform.UnionWith(sourceSubkeyPlatform);
            targetSubkey["pfm_platforms"] = subkeySourcePlatform.OfType<object>().ToList();
        }

        /**
        Adds pfm_platforms lists to the parent keys to indicate the platforms they are supported in
        */
        static void AddPlatformsToSubkeysRecursively(List<object> subkeys, HashSet<string> currentPlatforms) {
            foreach (var rawSubKey in subkeys.OfType<Dictionary<string, object>>()) {
                // as soon as we add an alternative set to the parent key, we will forward the new restricted set
                // to the nested keys
                var options = AddPlatformsToSubkeyOrNormalizeExisting(rawSubKey, currentPlatforms);

                // Recursive decent into child subkeys
                if (rawSubKey.TryGetValue("pfm_subkeys", out var childSubKeysHolder) &&
                    (childSubKeysHolder is List<object> childSubKeys)) {
                    AddPlatformsToSubkeysRecursively(childSubKeys, options);
                }
            }
        }

        /**
         Mutates the passed in subkey dictionary by adding or normalizing the pfm_platforms and n_platforms key to a
         list that is supported.
         
         - returns: The normalized platforms the subkey is supported on
         */
        static HashSet<string> AddPlatformsToSubkeyOrNormalizeExisting(Dictionary<string, object> subkey, HashSet<string> parentPlatforms) {

            HashSet<string> computedPlatforms = null;
            if (subkey.TryGetValue("pfm_n_platforms", out var excludingPlatformsHolder)) {
                if (excludingPlatformsHolder is List<object> excludingPlatforms) {
                    computedPlatforms = new HashSet<string>(parentPlatforms);
                    computedPlatforms.ExceptWith(new HashSet<string>(excludingPlatforms.OfType<string>()));
                    // The exclusion key is removed only when it is a list; a value of any other
                    // type stays.
                    subkey.Remove("pfm_n_platforms");
                }
            }
            if (subkey.TryGetValue("pfm_platforms", out var supportedPlatformsHolder)) {
                if (supportedPlatformsHolder is List<object> supportedPlatforms) {
                    computedPlatforms = new HashSet<string>(parentPlatforms);
                    computedPlatforms.IntersectWith(new HashSet<string>(supportedPlatforms.OfType<string>()));
                }
            }

            if (computedPlatforms is null) {
                // With neither key present, the parent's own set instance is returned, so callers
                // must not modify the result.
                computedPlatforms = parentPlatforms;
            }

            subkey["pfm_platforms"] = computedPlatforms.OfType<object>().ToList();
            
            return computedPlatforms;
        }

        /**
        Mutates the passed in subkey list by removing the platforms of subkeys that are the same as the platforms
        of their parent
        */
        static void PrunePlatformsOnSubkeys(List<object> subkeys, HashSet<string> parentPlatforms) {
            foreach (var subkey in subkeys.OfType<Dictionary<string, object>>()) {

                HashSet<string> currentPlatforms = null;
                if (subkey.TryGetValue("pfm_platforms", out var platformsHolder)) {

                    if (platformsHolder is List<object> platformsHolderAsArray) {
                        currentPlatforms = new HashSet<string>(platformsHolderAsArray.OfType<string>());
                        // For example, with domain {ios, macos}, a subkey listing [macos, ios]
                        // loses its list, while one listing [ios] keeps it.
                        if (parentPlatforms.SetEquals(currentPlatforms)) {
                            subkey.Remove("pfm_platforms");
                        }
                    }
                } 

                if (subkey.TryGetValue("pfm_subkeys", out var childSubkeysHolder)) {

                    if (childSubkeysHolder is List<object> childSubkeys) {
                        PrunePlatformsOnSubkeys(childSubkeys, currentPlatforms ?? parentPlatforms);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Carries only a fixed message.
    /// </summary>
    class ErrorOpenningPlist : Exception {

        private static readonly string DefaultMessage = "Error openning Plist";

        public ErrorOpenningPlist() : base(DefaultMessage) { }
    }
}
