/*
 * Converts a property-list style manifest, held as nested string-keyed dictionaries and object
 * lists, into a variant whose keys are renamed, filtered and regrouped. ConvertToIMazing walks the
 * top-level keys first and records the manifest's platform list in a CascadingManifestSettings
 * value. Only then does it convert pfm_subkeys, because the subkey pass needs those platforms.
 * Subkeys that carry pfm_segments are split off and turned into named key groups through
 * CombineSegments and PruneGroups. The remaining subkeys go through ConvertSubkeysToIMazing, which
 * recurses into nested pfm_subkeys with the same settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NORSANEX.Manifests
{
    /// <summary>
    /// Static conversion helpers only; no state is kept between calls.
    /// </summary>
    public class ThirdPartyManifest
    {
        /// <summary>
        /// Returns true as soon as at least one top-level key of the manifest appears in
        /// GlobalConstants.ThirdPartyExtendedPFMMarkers, and false for an empty manifest. Keys
        /// inside pfm_subkeys are not checked.
        /// </summary>
        public static bool ContainsThirdPartyExtendedMarkers(Dictionary<string, object> manifest)
        {
            var manifestKeys = manifest.Keys.ToList();
            if (manifestKeys != null)
            {
                // Any count above zero means at least one marker key is present.
                var thirdPartyMarkers = manifestKeys.Where(key => GlobalConstants.ThirdPartyExtendedPFMMarkers.Contains(key)).Count();
                if (thirdPartyMarkers > 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Builds a new dictionary and does not write to the input manifest; the subkey list is
        /// copied before segmented entries are taken out of it. Each top-level key is renamed,
        /// rewritten, kept under its own name when a vocabulary set lists it, or dropped. Typed
        /// keys whose value has the wrong type are dropped rather than passed on.
        /// </summary>
        public static Dictionary<string, object> ConvertToIMazing(Dictionary<string, object> manifest)
        {
            var iMazingManifest = new Dictionary<string, object>();
            // Stays null unless pfm_platforms holds a list; in that case the subkey pass falls
            // back to CascadingManifestSettings.NewWithAllPlatforms.
            CascadingManifestSettings? cascadingManifestSettings = null;

            // Convert top level keys
            foreach (var kvp in manifest)
            {
                var key = kvp.Key;
                var value = kvp.Value;

                switch (key)
                {
                    // This key and the icon, version, deprecation and supervision keys below are
                    // copied under new names with no type check on the value.
                    case "pfm_unique":
                        {
                            iMazingManifest["pfm_imazing_single_payload"] = value;
                            break;
                        }
                    case "pfm_icon":
                        {
                            iMazingManifest["pfm_imazing_icon"] = value;
                            break;
                        }
                    case "pfm_platforms":
                        {
                            if (!(value is List<object> valuePlatformsArray)) break;
                            // Non-string entries are dropped, and the rest are lowercased and
                            // sorted, so ["macOS", "iOS"] becomes ["ios", "macos"].
                            var valuePlatformsArrayLowercase = valuePlatformsArray.OfType<string>().Select(valueString => valueString.ToLower()).ToList();
                            var valuePlatformsArrayOrdered = valuePlatformsArrayLowercase.OrderBy(platform => platform).ToList();
                            iMazingManifest["pfm_imazing_platforms"] = valuePlatformsArrayOrdered;
                            // The same lowercased set is kept so that subkeys using
                            // pfm_n_platforms can be resolved against it later.
                            cascadingManifestSettings = new CascadingManifestSettings { supportedPlatforms = new HashSet<string>(valuePlatformsArrayOrdered) };
                            break;
                        }
                    case "pfm_macos_min":
                        {
                            iMazingManifest["pfm_imazing_macos_introduction"] = value;
                            break;
                        }
                    case "pfm_macos_deprecated":
                        {
                            iMazingManifest["pfm_imazing_macos_deprecation"] = value;
                            break;
                        }
                    case "pfm_ios_min":
                        {
                            iMazingManifest["pfm_imazing_ios_introduction"] = value;
                            break;
                        }
                    case "pfm_ios_deprecated":
                        {
                            iMazingManifest["pfm_imazing_ios_deprecation"] = value;
                            break;
                        }
                    case "pfm_tvos_min":
                        {
                            iMazingManifest["pfm_imazing_tvos_introduction"] = value;
                            break;
                        }
                    case "pfm_tvos_deprecated":
                        {
                            iMazingManifest["pfm_imazing_tvos_deprecation"] = value;
                            break;
                        }
                    case "pfm_supervised":
                        {
                            iMazingManifest["pfm_imazing_supervision_required"] = value;
                            break;
                        }
                    case "pfm_domain":
                        {
                            // Only the exact
                            // GlobalConstants.GeneralConfigurationThirdPartyDomainString is
                            // swapped for GeneralConfigurationDomainString; any other value,
                            // string or not, is copied unchanged.
                            if (value is string valueString && valueString == GlobalConstants.GeneralConfigurationThirdPartyDomainString)
                            {
                                iMazingManifest["pfm_domain"] = GlobalConstants.GeneralConfigurationDomainString;
                            }
                            else
                            {
                                iMazingManifest["pfm_domain"] = value;
                            }
                            break;
                        }
                    case "pfm_format_version":
                        {
                            // The source value is ignored, and the output always declares format
                            // version 1, stored as a long.
                            iMazingManifest[key] = 1L;
                            break;
                        }
                    case "pfm_last_modified":
                        {
                            // A last-modified value that is not a DateTime is dropped, as are
                            // non-string documentation URLs and notes below.
                            if (!(value is DateTime valueDate)) break;
                            iMazingManifest["pfm_imazing_last_modification"] = valueDate;
                            break;
                        }
                    case "pfm_documentation_url":
                        {
                            if (!(value is string valueString)) break;
                            iMazingManifest["pfm_imazing_documentation_url"] = valueString;
                            break;
                        }
                    case "pfm_note":
                        {
                            if (!(value is string valueString)) break;
                            iMazingManifest["pfm_imazing_note"] = valueString;
                            break;
                        }
                    case "pfm_subkeys":
                        {
                            // Skipped here because subkey conversion needs the platform settings,
                            // which may come from a key later in this loop; subkeys are converted
                            // after the loop ends.
                            break;
                        }
                    default:
                        {
                            // Unmapped keys are kept under their own name only when listed in one
                            // of the two payload vocabulary sets; all others are dropped.
                            if (GlobalConstants.ApplePFMPayloadVocabulary.Contains(key) || GlobalConstants.iMazingExtendedPFMPayloadVocabulary.Contains(key))
                            {
                                iMazingManifest[key] = value;
                            }
                            break;
                        }
                }
            }

            // Convert subkeys if needed
            if (manifest.TryGetValue("pfm_subkeys", out var subkeys))
            {
                // A pfm_subkeys value that is not a list produces no pfm_subkeys in the output.
                if (subkeys is List<object> subkeysOriginalList)
                {
                    // Copied so that removing segmented entries below leaves the caller's list
                    // intact. Non-dictionary items stay in the copy and are skipped later by
                    // ConvertSubkeysToIMazing.
                    var subkeysList = subkeysOriginalList.ToList();
                    var subkeysListDictionaryOnly = subkeysList.OfType<Dictionary<string, object>>().ToList();

                    // Convert and add segmented subkeys
                    {
                        // A subkey with pfm_segments is a segmented control. It becomes key groups
                        // instead of a regular subkey and is removed from the list before the rest
                        // is converted.
                        var segmentedSubkeys = subkeysListDictionaryOnly.Where(subkey => subkey.ContainsKey("pfm_segments")).ToList();
                        if (segmentedSubkeys.Count() > 0)
                        {
                            foreach (var segmentedSubkey in segmentedSubkeys)
                            {
                                subkeysList.Remove(segmentedSubkey);
                            }
                            var imazingGroups = ConvertSegmentedSubkeys(segmentedSubkeys.OfType<object>().ToList());
                            // The group map and order list are written only when at least one
                            // group survives pruning. The order list holds group names in display
                            // order, since the map itself carries no order.
                            if (imazingGroups.Item1.Count() > 0)
                            {
                                iMazingManifest["pfm_imazing_groups"] = imazingGroups.Item1;
                                if (imazingGroups.Item2.Count() > 0)
                                {
                                    iMazingManifest["pfm_imazing_groups_order"] = imazingGroups.Item2;
                                }
                            }
                        }
                    }

                    // Convert and add not segmented subkeys
                    {
                        var notSegmentedSubkeys = subkeysList;
                        {
                            // Subkeys are converted even when the manifest has no platform list.
                            // In that case the all-platform settings are used, so pfm_n_platforms
                            // can still subtract from a full set.
                            if (cascadingManifestSettings != null)
                            {
                                var iMazingSubkeys = ConvertSubkeysToIMazing(notSegmentedSubkeys, cascadingManifestSettings.Value);
                                iMazingManifest["pfm_subkeys"] = iMazingSubkeys;
                            }
                            else
                            {
                                var iMazingSubkeys = ConvertSubkeysToIMazing(notSegmentedSubkeys, CascadingManifestSettings.NewWithAllPlatforms());
                                iMazingManifest["pfm_subkeys"] = iMazingSubkeys;
                            }
                        }
                    }
                }
            }

            return iMazingManifest;
        }

        /// <summary>
        /// Converts each dictionary in the list into a fresh dictionary, skips items that are not
        /// dictionaries, and returns the results in input order. Each source key has its own case,
        /// but several cases read sibling keys from the same subkey (pfm_type, pfm_range_list,
        /// pfm_value_processor, pfm_platforms, pfm_require), so the result does not depend on key
        /// order. Nested pfm_subkeys are converted recursively after the key loop with the same
        /// cascading settings.
        /// </summary>
        private static List<object> ConvertSubkeysToIMazing(List<object> subkeys, CascadingManifestSettings cascadingManifestSettings)
        {
            var convertedSubkeys = new List<object>();

            foreach (var subkeyObject in subkeys)
            {
                if (!(subkeyObject is Dictionary<string, object> subkey)) continue;
                var convertedSubkey = new Dictionary<string, object>();

                // Process each key-value pair and apply relevant conversions
                foreach (var kvp in subkey)
                {
                    var subkeyKey = kvp.Key;
                    switch (subkeyKey)
                    {
                        case "pfm_subkeys":
                            {
                                // Do nothing - this is handled outside of this subkeys conversion loop.
                                break;
                            }
                        case "pfm_value_processor":
                            {
                                // Do nothing - this is combined into the type adapter when handling pfm_type_input.
                                break;
                            }
                        case "pfm_note":
                            {
                                // Note, URL, placeholder and OS version keys of a subkey are kept
                                // only when their value is a string, and are renamed.
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_note"] = valueString;
                                break;
                            }
                        case "pfm_allowed_file_types":
                            {
                                // Extract file extensions from UTIs
                                if (!(kvp.Value is List<object> fileTypesUTIs)) break;
                                // Each UTI is looked up through UTIHelper.GetFileExtensions, and
                                // UTIs with no result add nothing. If no extension is found at
                                // all, the key is left out.
                                var fileExtensions = new List<string>();
                                foreach (var fileTypeUTI in fileTypesUTIs.OfType<string>().ToList())
                                {
                                    var extractedFileExtensions = UTIHelper.GetFileExtensions(fileTypeUTI);
                                    if (extractedFileExtensions != null)
                                    {
                                        fileExtensions.AddRange(extractedFileExtensions);
                                    }
                                }
                                if (fileExtensions.Count() <= 0) break;
                                convertedSubkey["pfm_imazing_allowed_file_extensions"] = fileExtensions;
                                break;
                            }
                        case "pfm_documentation_url":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_documentation_url"] = valueString;
                                break;
                            }
                        case "pfm_excluded":
                            {
                                // pfm_excluded must be a bool and is carried over under its new
                                // name; pfm_supervised below follows the same rule.
                                if (!(kvp.Value is bool valueBool)) break;
                                convertedSubkey["pfm_imazing_ghost_key"] = valueBool;
                                break;
                            }
                        case "pfm_range_list_titles":
                            {
                                // Titles become a value-to-title map only when pfm_type is a
                                // string, pfm_range_list is a list of the same length as the
                                // titles, and custom values are not allowed; otherwise the titles
                                // are dropped.
                                if (!subkey.TryGetValue("pfm_type", out var pfmType)) break;
                                if (!(pfmType is string pfmTypeString)) break;
                                if (!subkey.TryGetValue("pfm_range_list", out var rangeListValue)) break;
                                if (subkey.TryGetValue("pfm_range_list_allow_custom_value", out var allowCustomValue) && allowCustomValue is true) break;
                                if (!(rangeListValue is List<object> rangeList)) break;

                                if (!(kvp.Value is List<object> valueTitles)) break;
                                if (valueTitles.Count() != rangeList.Count()) break;

                                {
                                    var prettyRangeList = new Dictionary<string, object>();
                                    // index pairs each range value with the title at the same
                                    // position, so it advances even when a value is skipped.
                                    int index = 0;
                                    foreach (var rangeListItem in rangeList)
                                    {
                                        {
                                            // Range values are keyed by their text form: pfm_type
                                            // integer with range [0, 1] and titles ["Off", "On"]
                                            // gives {"0": "Off", "1": "On"}. A value whose runtime
                                            // type does not match pfm_type yields null and is
                                            // skipped; for integer only a boxed long matches, and
                                            // for real only a boxed double. Any pfm_type other
                                            // than string, integer or real is also skipped.
                                            string prettyKey = null;
                                            switch (pfmTypeString)
                                            {
                                                case "string":
                                                    prettyKey = (rangeListItem as string);
                                                    break;
                                                case "integer":
                                                    prettyKey = (rangeListItem as long?)?.ToString();
                                                    break;
                                                case "real":
                                                    prettyKey = (rangeListItem as double?)?.ToString();
                                                    break;
                                                default:
                                                    break;
                                            }
                                            if (prettyKey != null)
                                            {
                                                // Duplicate range values share one entry, and the
                                                // later title wins.
                                                prettyRangeList[prettyKey] = valueTitles[index];
                                            }
                                        }
                                        index++;
                                    }
                                    // An empty map, for example when every value was skipped, is
                                    // not written.
                                    if (prettyRangeList.Count() <= 0) break;
                                    convertedSubkey["pfm_imazing_pretty_range_list"] = prettyRangeList;
                                }

                                break;
                            }
                        case "pfm_value_placeholder":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_value_placeholder"] = valueString;
                                break;
                            }
                        case "pfm_platforms":
                            {
                                if (!(kvp.Value is List<object> valueArray)) break;
                                // Explicit subkey platforms are copied as given, without
                                // lowercasing or sorting.
                                convertedSubkey["pfm_imazing_platforms"] = valueArray;
                                break;
                            }
                        case "pfm_n_platforms":
                            {
                                // pfm_n_platforms lists excluded platforms and is ignored when the
                                // subkey already has an explicit pfm_platforms list.
                                if (subkey.ContainsKey("pfm_platforms")) break;
                                if (!(kvp.Value is List<object> valuePlatformsArray)) break;
                                // Entries are lowercased to match the top-level set, and
                                // duplicates collapse.
                                var valuePlatformsArrayCompressed = new HashSet<string>(valuePlatformsArray.OfType<string>().Select(valueString => valueString.ToLower()));
                                if (!valuePlatformsArrayCompressed.Any()) break;

                                // The result is the supported set minus the excluded ones: with
                                // manifest platforms {"ios", "macos"} and pfm_n_platforms ["iOS"],
                                // the subkey gets ["macos"]. A new set is built so the shared
                                // settings are not changed for other subkeys.
                                var supportedPlatforms = new HashSet<string>(cascadingManifestSettings.supportedPlatforms);
                                supportedPlatforms.ExceptWith(valuePlatformsArrayCompressed);
                                convertedSubkey["pfm_imazing_platforms"] = supportedPlatforms.ToList();
                                break;
                            }
                        case "pfm_macos_min":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_macos_introduction"] = valueString;
                                break;
                            }
                        case "pfm_macos_deprecated":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_macos_deprecation"] = valueString;
                                break;
                            }
                        case "pfm_ios_min":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_ios_introduction"] = valueString;
                                break;
                            }
                        case "pfm_ios_deprecated":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_ios_deprecation"] = valueString;
                                break;
                            }
                        case "pfm_tvos_min":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_tvos_introduction"] = valueString;
                                break;
                            }
                        case "pfm_tvos_deprecated":
                            {
                                if (!(kvp.Value is string valueString)) break;
                                convertedSubkey["pfm_imazing_tvos_deprecation"] = valueString;
                                break;
                            }
                        case "pfm_supervised":
                            {
                                if (!(kvp.Value is bool valueBool)) break;
                                convertedSubkey["pfm_imazing_supervision_required"] = valueBool;
                                break;
                            }
                        case "pfm_type_input":
                            {
                                // Combine pfm_type and pfm_value_processor values if needed into a new type adapter
                                if (!(kvp.Value is string valueString)) break;
                                // pfm_type_input is converted only together with the subkey's
                                // pfm_type and optional pfm_value_processor; a processor that is
                                // not a string counts as none.
                                if (!subkey.TryGetValue("pfm_type", out var pfmType)) break;
                                if (!(pfmType is string pfmTypeString)) break;

                                string valueProcessor = null;
                                if (subkey.TryGetValue("pfm_value_processor", out var valueProcessorObject))
                                {
                                    if (valueProcessorObject is string valueProcessorString)
                                    {
                                        valueProcessor = valueProcessorString;
                                    }
                                }

                                // A boolean input is accepted only over an integer type with no
                                // processor. Combinations not handled here add no control type at
                                // all.
                                if (valueString == "boolean")
                                {
                                    if (pfmTypeString == "integer" && valueProcessor == null)
                                    {
                                        convertedSubkey["pfm_imazing_control_type"] = valueString;
                                    }
                                    else
                                    {
                                        // Unsupported
                                    }
                                }
                                else if (valueString == "string")
                                {
                                    if (pfmTypeString == "data")
                                    {
                                        // For data, a missing processor or base642data maps to a
                                        // plain string control, while hex2data also adds a
                                        // data-to-hex-string adapter; other processors produce
                                        // nothing.
                                        if (valueProcessor == null || valueProcessor == "base642data")
                                        {
                                            convertedSubkey["pfm_imazing_control_type"] = valueString;
                                        }
                                        else if (valueProcessor == "hex2data")
                                        {
                                            convertedSubkey["pfm_imazing_control_type"] = valueString;
                                            convertedSubkey["pfm_imazing_type_adapter"] = "data-to-hex-string";
                                        }
                                    }
                                }
                                else
                                {
                                    // Unsupported
                                }
                                break;
                            }
                        case "pfm_description_reference":
                            {
                                // The reference text fills pfm_description only when the subkey
                                // has no pfm_description of its own.
                                if (subkey.ContainsKey("pfm_description")) break;
                                convertedSubkey["pfm_description"] = kvp.Value;
                                break;
                            }
                        case "pfm_range_list":
                            {
                                // When custom values are allowed, the list becomes suggestions
                                // rather than a fixed range list; a missing or non-bool flag keeps
                                // it as pfm_range_list.
                                if (subkey.TryGetValue("pfm_range_list_allow_custom_value", out var allowCustomValueValue) && allowCustomValueValue is bool allowCustomValueBool)
                                {
                                    if (allowCustomValueBool)
                                    {
                                        convertedSubkey["pfm_imazing_suggestions"] = kvp.Value;
                                        break;
                                    }
                                }
                                convertedSubkey[kvp.Key] = kvp.Value;
                                break;
                            }
                        case "pfm_require":
                            {
                                if (!(kvp.Value is string pfmRequireString)) break;
                                // "always-nested" is narrowed to "always", "always" and "push"
                                // pass through unchanged, and any other value is dropped.
                                if (pfmRequireString == "always-nested")
                                {
                                    convertedSubkey["pfm_require"] = "always";
                                }
                                else if (new[] { "always", "push" }.Contains(pfmRequireString))
                                {
                                    convertedSubkey["pfm_require"] = pfmRequireString;
                                }
                                break;
                            }
                        case "pfm_required":
                            {
                                if (!(kvp.Value is bool valueBool)) break;
                                // A true pfm_required becomes pfm_require "always" only when the
                                // subkey has no pfm_require, so an explicit pfm_require is left to
                                // its own case; false adds nothing.
                                if (valueBool)
                                {
                                    if (subkey.ContainsKey("pfm_require")) break;
                                    convertedSubkey["pfm_require"] = "always";
                                }
                                break;
                            }
                        default:
                            {
                                // Other keys are copied only if listed in one of the two key
                                // vocabulary sets.
                                if (GlobalConstants.ApplePFMKeyVocabulary.Contains(subkeyKey) || GlobalConstants.iMazingExtendedPFMKeyVocabulary.Contains(subkeyKey))
                                {
                                    convertedSubkey[subkeyKey] = kvp.Value;
                                }

                                break;
                            }
                    }
                }

                // Convert nested subkeys if applicable
                if (subkey.TryGetValue("pfm_subkeys", out var nestedSubkeys))
                {
                    // Nested subkeys get the same cascading settings, so pfm_n_platforms at any
                    // depth is resolved against the manifest's top-level platform list.
                    if (nestedSubkeys is List<object> nestedSubkeysList)
                    {
                        convertedSubkey["pfm_subkeys"] = ConvertSubkeysToIMazing(nestedSubkeysList, cascadingManifestSettings);
                    }
                }

                convertedSubkeys.Add(convertedSubkey);
            }

            return convertedSubkeys;
        }

        /// <summary>
        /// Returns the groups as a map from name to key list, plus the group names in their pruned
        /// order. Segments are first flattened into SegmentGroup objects in control and segment
        /// order. PruneGroups then folds nested controls into their parents and drops empty groups.
        /// </summary>
        private static Tuple<Dictionary<string, object>, List<string>> ConvertSegmentedSubkeys(List<object> segmentsKeys)
        {
            var combinedSegments = CombineSegments(segmentsKeys);
            var prunedGroups = PruneGroups(combinedSegments);

            var manifestGroups = new Dictionary<string, object>();
            foreach (var group in prunedGroups)
            {
                // Each map value is the key-name list held by the SegmentGroup object itself.
                manifestGroups[group.GroupName] = group.GroupKeys;
            }

            return new Tuple<Dictionary<string, object>, List<string>>(manifestGroups, prunedGroups.Select(group => group.GroupName).ToList());
        }

        /// <summary>
        /// Creates one SegmentGroup per segment of every dictionary that has a pfm_segments
        /// dictionary, and skips entries without one. Each group takes the segment name, the string
        /// items of that segment's list, and the control's pfm_name. When pfm_name is missing or
        /// not a string, an empty string is used instead.
        /// </summary>
        private static List<SegmentGroup> CombineSegments(List<object> segmentsKeys)
        {
            var combinedSegments = new List<SegmentGroup>();

            // Combine all of the segments to their associated manifest groups
            foreach (var segmentKeyObject in segmentsKeys.OfType<Dictionary<string, object>>())
            {
                if (!segmentKeyObject.TryGetValue("pfm_segments", out var segmentsObject)) continue;
                if (!(segmentsObject is Dictionary<string, object> segments)) continue;

                List<string> segmentKeys;
                // Segment order follows pfm_range_list_titles when it is a list, and otherwise the
                // sorted segment names. A title with no matching segment, or whose segment is not
                // a list, produces no group.
                if (segmentKeyObject.TryGetValue("pfm_range_list_titles", out var segmentTitles))
                {
                    if (segmentTitles is List<object> segmentTitlesList)
                    {
                        segmentKeys = segmentTitlesList.OfType<string>().ToList();
                    }
                    else
                    {
                        segmentKeys = segments.Keys.OrderBy(static key => key).ToList();
                    }
                }
                else
                {
                    segmentKeys = segments.Keys.OrderBy(static key => key).ToList();
                }

                string segmentedControlName;
                if (segmentKeyObject.TryGetValue("pfm_name", out var segmentedControlNameObject))
                {
                    if (segmentedControlNameObject is string segmentedControlNameString)
                    {
                        segmentedControlName = segmentedControlNameString;
                    }
                    else
                    {
                        segmentedControlName = "";
                    }
                }
                else
                {
                    segmentedControlName = "";
                }

                foreach (var segmentKey in segmentKeys)
                {
                    if (segments.TryGetValue(segmentKey, out var segmentSubkeys))
                    {
                        if (segmentSubkeys is List<object> segmentSubkeysList)
                        {
                            // Non-string items in a segment's list are dropped.
                            var segmentSubkeysStringList = segmentSubkeysList.OfType<string>().ToList();
                            var segmentGroup = new SegmentGroup { GroupName = segmentKey, GroupKeys = segmentSubkeysStringList, OriginalControlName = segmentedControlName };
                            combinedSegments.Add(segmentGroup);
                        }
                    }
                }
            }

            return combinedSegments;
        }

        /// <summary>
        /// Nests segmented controls that appear inside another control's segment. It works on
        /// SegmentGroup objects shared with the input list, so renames and key removals also show
        /// through the caller's groups. Only the ordering is kept in a separate copy, prunedGroups.
        /// </summary>
        private static List<SegmentGroup> PruneGroups(List<SegmentGroup> groups)
        {
            // Parent-child relationships
            // - Child groups become empty of its keys
            // - Child keys get moved to the right key
            // - Children need to be re-indexed to right after where there parent is
            // - Child's name gets parent name prepended
            // Cross-references
            // - Links are moved into their appropriate groups
            // - Groups are removed

            var prunedGroups = groups.ToList();

            // Handle groups parent-child and cross-reference relationships
            var linksToMove = new List<Tuple<SegmentGroup, string>>();
            // Children are visited last to first, and each is inserted right after its parent, so
            // siblings keep their original order. For example, control A has segment X with keys
            // [k1, "B", k3, k4], and control B has segments P [k3] and Q [k4]. Q is handled first
            // and placed after X as "X Q". P is then inserted before it as "X P", giving X, X P, X
            // Q.
            foreach (var childGroupCandidate in groups.AsEnumerable().Reverse())
            {
                foreach (var parentGroupCandidate in groups)
                {

                    // Reference comparison keeps a group from being treated as its own parent.
                    if (parentGroupCandidate == childGroupCandidate) continue;

                    // Is child group child group
                    if (parentGroupCandidate.GroupKeys.Contains(childGroupCandidate.OriginalControlName))
                    {
                        // Child group lives within parent group
                        // Queue links to move to their destination anchors
                        linksToMove.Add(new Tuple<SegmentGroup, string>(parentGroupCandidate, childGroupCandidate.OriginalControlName));

                        // Remove links that are owned by the child group
                        foreach (var childGroupLink in childGroupCandidate.GroupKeys)
                        {
                            // Keys listed by the child are taken out of the parent, so the parent
                            // no longer lists keys the child owns; in the example X loses k4 and
                            // then k3.
                            if (parentGroupCandidate.GroupKeys.Contains(childGroupLink))
                            {
                                parentGroupCandidate.GroupKeys.Remove(childGroupLink);
                            }
                        }

                        // Prepend child group name with parent group name
                        if (!childGroupCandidate.GroupName.StartsWith(parentGroupCandidate.GroupName + " ")
                            && childGroupCandidate.GroupName != parentGroupCandidate.GroupName)
                        {
                            // The prefix check stops a name from being prefixed twice when a group
                            // is matched again, and a child named exactly like its parent keeps
                            // its name.
                            childGroupCandidate.GroupName = parentGroupCandidate.GroupName + " " + childGroupCandidate.GroupName;
                        }

                        // Reposition the child group right after the parent group in the groups list
                        {
                            // Remove it from its current location in the groups list
                            prunedGroups.Remove(childGroupCandidate);

                            // Add it in its new location with the groups list
                            var parentGroupIndex = prunedGroups.IndexOf(parentGroupCandidate);
                            // The index is looked up after the removal, so it is right whether the
                            // child sat before or after the parent.
                            prunedGroups.Insert(parentGroupIndex + 1, childGroupCandidate);
                        }
                    }
                }
            }

            // Control names are removed only now, after every child has been matched. Removing
            // them inside the loop would stop later sibling groups of the same control from
            // finding their parent. In the example this leaves X with [k1].
            foreach (var linkToMove in linksToMove)
            {
                // Remove links in target groups that will be owned by another group
                if (linkToMove.Item1.GroupKeys.Contains(linkToMove.Item2))
                {
                    linkToMove.Item1.GroupKeys.Remove(linkToMove.Item2);
                }
            }

            // Remove empty groups from manifest
            prunedGroups = prunedGroups.Where(group => group.GroupKeys.Count() > 0).ToList();

            // Groups left without keys, such as a parent whose keys all moved to children, are
            // dropped from the result.
            return prunedGroups;
        }
    }
}
