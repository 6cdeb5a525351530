/*
 * Folds a domain's support plist into a main manifest dictionary. Merge reads the string
 * pfm_domain, and GetSupportFileUriForDomain builds the support filename and takes it from the
 * first search directory that has it. GetSupportFileForDomain parses that file, and
 * MergeMainPlistAndSupport overlays its keys onto a copy of the main manifest. Subkey lists are
 * merged entry by entry by recursing into the same method. Entries are paired by pfm_name or, for
 * array manifests, by position. Dates keep the later value, and listed omit keys are removed last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PlistCS;

namespace NORSANEX.Manifests
{
    // Merge any settings from the domain's "manifest-support.plist" file (in the given search directories) into the main manifest
    public class SupportMerger
    {
        /// <summary>
        /// The private constructor stops instances being made; callers use only the static Merge.
        /// </summary>
        private SupportMerger()
        {
        }

        /// <summary>
        /// Returns null when pfm_domain is missing or not a string. Returns the same mainManifest
        /// instance when no support file is found or its root is not a dictionary. Otherwise
        /// returns a new merged dictionary.
        /// </summary>
        public static Dictionary<String, Object> Merge(Dictionary<String, Object> mainManifest, List<Uri> supportSearchDirectoryUris)
        {
            Object rawDomain;
            String domain;
            if (mainManifest.TryGetValue("pfm_domain", out rawDomain))
            {
                domain = rawDomain as String;
                if (null == domain)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            Dictionary<String, Object> supportPlist = GetSupportFileForDomain(domain, supportSearchDirectoryUris);
            if (null == supportPlist)
            {
                return mainManifest;
            }

            Dictionary<String, Object> mergedPlist = MergeMainPlistAndSupport(mainManifest, supportPlist);
            return mergedPlist;
        }

        private static Dictionary<string, object> MergeMainPlistAndSupport(Dictionary<string, object> mainPlist, Dictionary<string, object> supportPlist)
        {
            // This is a shallow copy, so writes to finalPlist leave mainPlist untouched, but
            // nested values not replaced below stay shared with mainPlist.
            Dictionary<String, Object> finalPlist = new Dictionary<string, object>(mainPlist);

            Object rawPfmtype;
            // This is true only when pfm_type is exactly the string "array", and it turns on
            // positional pairing of unnamed subkeys below.
            bool mainIsArray = mainPlist.TryGetValue("pfm_type", out rawPfmtype) && (rawPfmtype as string == "array");

            foreach (KeyValuePair<String, Object> keypair in supportPlist)
            {
                switch (keypair.Key)
                {
                    case "pfm_subkeys":
                        {
                            // A support subkeys value that is not a list is skipped, leaving the
                            // main manifest's value in place.
                            List<Object> supportSubkeys = keypair.Value as List<Object>;
                            if (null == supportSubkeys)
                            {
                                continue;
                            }

                            Object rawMainSubkeys;
                            List<Object> mainSubkeysAsObjects;
                            // When main has no usable subkeys list, the support list is taken
                            // whole, without the omit-flag or pfm_type filtering applied below.
                            if (!mainPlist.TryGetValue(keypair.Key, out rawMainSubkeys) || null == (mainSubkeysAsObjects = rawMainSubkeys as List<Object>))
                            {
                                finalPlist[keypair.Key] = supportSubkeys;
                                continue;
                            }

                            // Only dictionary entries of the main list survive, and every other
                            // entry type is dropped from the merged list.
                            List<Dictionary<String, Object>> mainSubkeysInMainPlist = mainSubkeysAsObjects.OfType<Dictionary<String, Object>>().ToList();
                            List<Object> mergedSubkeys = mainSubkeysInMainPlist.OfType<Object>().ToList();

                            // The index counts only dictionary entries of the support list,
                            // matching positions in the filtered main list.
                            int subkeysIndex = -1;
                            foreach (var supportSubkeyInSupportPlist in supportSubkeys.OfType<Dictionary<String, Object>>())
                            {
                                ++subkeysIndex;

                                Dictionary<string, Object> mainSubkeyInModifiedMainPlist = null;

                                Object rawSupportPfmName;
                                if (supportSubkeyInSupportPlist.TryGetValue("pfm_name", out rawSupportPfmName))
                                {
                                    String currentPfmName = rawSupportPfmName as String;
                                    if (null != currentPfmName)
                                    {
                                        // The first main subkey whose string pfm_name equals the
                                        // support entry's pfm_name is paired with it.
                                        mainSubkeyInModifiedMainPlist = mainSubkeysInMainPlist.Where(subkey =>
                                        {
                                            Object rawMainPfmName;
                                            if (subkey.TryGetValue("pfm_name", out rawMainPfmName))
                                            {
                                                String mainPfmName = rawMainPfmName as String;
                                                if (null != mainPfmName)
                                                {
                                                    return (mainPfmName == currentPfmName);
                                                }
                                            }

                                            return false;
                                        }).FirstOrDefault();
                                    }
                                }

                                if (null == mainSubkeyInModifiedMainPlist)
                                {
                                    // Positional pairing is used only when the support entry has
                                    // no pfm_name key at all. A named entry with no match never
                                    // falls back to position. For example, the second unnamed
                                    // support dictionary pairs with mainSubkeysInMainPlist[1] if
                                    // main has at least two.
                                    if (mainIsArray && !supportSubkeyInSupportPlist.ContainsKey("pfm_name"))
                                    {
                                        if (mainSubkeysInMainPlist.Count > subkeysIndex)
                                        {
                                            mainSubkeyInModifiedMainPlist = mainSubkeysInMainPlist[subkeysIndex];
                                        }
                                    }
                                }

                                // Contains compares by reference, and a main subkey merged earlier
                                // has been replaced by a new dictionary. So a second support entry
                                // pairing with the same main subkey goes to the else branch
                                // instead.
                                if (null != mainSubkeyInModifiedMainPlist && mergedSubkeys.Contains(mainSubkeyInModifiedMainPlist))
                                {
                                    int position = mergedSubkeys.IndexOf(mainSubkeyInModifiedMainPlist);
                                    // The entry is removed before the omit check, so an omitted
                                    // match vanishes from the result, while a kept one is
                                    // re-inserted at the same position to preserve order.
                                    mergedSubkeys.Remove(mainSubkeyInModifiedMainPlist);

                                    Object rawPfmImazingOmit;
                                    if (supportSubkeyInSupportPlist.TryGetValue("pfm_imazing_omit", out rawPfmImazingOmit))
                                    {
                                        if ((rawPfmImazingOmit is bool) && (bool)rawPfmImazingOmit)
                                        {
                                            continue;
                                        }
                                    }

                                    // The recursion applies the same rules to the pair, including
                                    // nested subkeys, date and omit-key handling.
                                    Dictionary<string, object> mergedSubkey = MergeMainPlistAndSupport(mainSubkeyInModifiedMainPlist, supportSubkeyInSupportPlist);
                                    mergedSubkeys.Insert(position, mergedSubkey);
                                }
                                else
                                {
                                    Object rawPfmImazingOmit;
                                    if (supportSubkeyInSupportPlist.TryGetValue("pfm_imazing_omit", out rawPfmImazingOmit))
                                    {
                                        if ((rawPfmImazingOmit is bool) && (bool)rawPfmImazingOmit)
                                        {
                                            // An unmatched entry flagged to omit is simply not
                                            // added.
                                            continue;
                                        }
                                    }

                                    // An unmatched entry is appended at the end only if it has
                                    // pfm_type and either a pfm_name or an array parent. The
                                    // support dictionary itself is added, not a copy.
                                    if (supportSubkeyInSupportPlist.ContainsKey("pfm_type"))
                                    {
                                        if (supportSubkeyInSupportPlist.ContainsKey("pfm_name") || mainIsArray)
                                        {
                                            mergedSubkeys.Add(supportSubkeyInSupportPlist);
                                        }
                                    }
                                }
                            }

                            // The merged list replaces main's list, in main order first, then the
                            // appended support entries.
                            finalPlist[keypair.Key] = mergedSubkeys;
                            continue;
                        }

                    case "pfm_imazing_last_modification":
                        {
                            Object rawSupportLastMod = keypair.Value;
                            // A non-DateTime support value is ignored and main's value is kept.
                            if (!(rawSupportLastMod is DateTime))
                            {
                                continue;
                            }

                            DateTime supportLastMod = (DateTime)rawSupportLastMod;

                            Object rawFinalLastMod;
                            if (finalPlist.TryGetValue("pfm_imazing_last_modification", out rawFinalLastMod))
                            {
                                if (rawFinalLastMod is DateTime)
                                {
                                    DateTime finalLastMod = (DateTime)rawFinalLastMod;
                                    // The later of the two dates wins, compared by ticks: main 100
                                    // and support 250 give 250. The result is built from ticks
                                    // alone, so its Kind is Unspecified.
                                    finalPlist[keypair.Key] = new DateTime(Math.Max(finalLastMod.Ticks, supportLastMod.Ticks));
                                    continue;
                                }
                            }

                            // When main has no date, or a non-date value, the support value is
                            // taken as is.
                            finalPlist[keypair.Key] = keypair.Value;
                            continue;
                        }


                    // The omit-keys list is not copied into the result and is applied after the
                    // loop.
                    case "pfm_imazing_omit_keys":
                        continue;

                    default:
                        // Any other support key overrides main's value or adds a new key.
                        finalPlist[keypair.Key] = keypair.Value;
                        continue;
                }
            }

            // Lastly remove any keys specified as "omit" by the support manifest
            Object rawOmitKeysList;
            // This runs after the overlay, so a listed key is removed whether it came from main or
            // support. Non-string list entries are ignored.
            if (supportPlist.TryGetValue("pfm_imazing_omit_keys", out rawOmitKeysList))
            {
                List<Object> keysOmitList = rawOmitKeysList as List<Object>;
                if (null != keysOmitList)
                {
                    foreach (string omitKey in keysOmitList.OfType<String>())
                    {
                        if (finalPlist.ContainsKey(omitKey))
                        {
                            finalPlist.Remove(omitKey);
                        }
                    }
                }
            }

            return finalPlist;
        }

        private static Dictionary<string, object> GetSupportFileForDomain(String domain, List<Uri> supportSearchDirectoryUris)
        {
            Uri supportUri = GetSupportFileUriForDomain(domain, supportSearchDirectoryUris);
            if (null == supportUri)
            {
                return null;
            }

            if (!File.Exists(supportUri.LocalPath))
            {
                return null;
            }

            // A file whose root is not a dictionary yields null through the as cast, which Merge
            // treats as no support file.
            Object rawDictionary = Plist.readPlist(supportUri.LocalPath);
            return rawDictionary as Dictionary<string, object>;
        }


        private static Uri GetSupportFileUriForDomain(string domain, List<Uri> supportSearchDirectoryUris)
        {
            // The leading space gives names like "com.example.app manifest-support.plist".
            String fileSuffix = " manifest-support.plist";
            String supportFilename;

            // The general configuration domain uses a separate filename constant in place of the
            // domain string.
            if (GlobalConstants.GeneralConfigurationDomainString == domain)
            {
                supportFilename = GlobalConstants.GeneralConfigurationFileNameDomainString + fileSuffix;
            }
            else
            {
                supportFilename = domain + fileSuffix;
            }

            foreach (Uri baseUri in supportSearchDirectoryUris)
            {
                // Relative resolution keeps the directory only if baseUri ends with a slash;
                // otherwise its last segment is replaced by the filename. The first directory in
                // list order that contains the file wins.
                Uri actualSupportUri = new Uri(baseUri, supportFilename);

                if (File.Exists(actualSupportUri.LocalPath))
                {
                    return actualSupportUri;
                }
            }

            return null;
        }
    }
}
