/*
 * Holds the options that control manifest standardization and converts them to and from a
 * plist-style dictionary, with value equality so two sets of settings can be compared. Optional
 * members are written only when set and read back as null when absent or unusable. Directory Uris
 * are stored as unescaped path strings and parsed back into Uris on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORSANEX.Manifests.Extensions;

namespace NORSANEX.Manifests {
    public struct StandardizationSettings : IEquatable<StandardizationSettings> {
        public bool HidePayloadTopLevelKeys;
        public bool NoteSupervision;

        public List<string> SortOrder;
        public bool ScrubThirdPartyPlaceholders;

        public List<Uri> IconSearchDirectories;
        public Uri SupportSearchDirectory;
        public string SupportVersion;

        /// <summary>
        /// The three flags are always written and the other members only when non-null, so a
        /// missing key stands for null, not an empty value.
        /// </summary>
        public Dictionary<string, object> ToPropertyList() {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            dictionary["HidePayloadTopLevelKeys"] = HidePayloadTopLevelKeys;
            dictionary["NoteSupervision"] = NoteSupervision;
            dictionary["ScrubThirdPartyPlaceholders"] = ScrubThirdPartyPlaceholders;

            if (SortOrder is List<string> sortOrder) {
                // OfType<object> turns the string list into a List<object>, the form
                // FromPropertyList expects.
                dictionary["SortOrder"] = sortOrder.OfType<object>().ToList();
            }
            if (IconSearchDirectories is List<Uri> iconSearchDirectories) {
                dictionary["IconSearchDirectories"] = iconSearchDirectories.Select(uri => Uri.UnescapeDataString(uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString)).OfType<object>().ToList();
            }
            if (SupportSearchDirectory is Uri supportSearchDirectory) {
                dictionary["SupportSearchDirectory"] = Uri.UnescapeDataString(supportSearchDirectory.IsAbsoluteUri ? supportSearchDirectory.AbsolutePath : supportSearchDirectory.OriginalString);
            }
            if (SupportVersion is string supportVersion) {
                dictionary["SupportVersion"] = supportVersion;
            }

            return dictionary;
        }

        public static StandardizationSettings FromPropertyList(Dictionary<string, object> propertyList) {
            // Non-string entries are dropped first; each string is then tried as an absolute Uri
            // and then as relative-or-absolute, and strings neither attempt accepts map to null
            // and are removed by OfType<Uri>.
            List<Uri> searchDirectories = propertyList.TryGetProperty<List<object>>("IconSearchDirectories")?.OfType<string>().Select(
                (path) => {
                    if (Uri.TryCreate(path, UriKind.Absolute, out Uri directoryUri) || Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out directoryUri)) {
                        return directoryUri;
                    }

                    return null;
                }
            ).OfType<Uri>().ToList();
            // Uses the same two-step parse for a single value; a missing or unparsable string
            // gives null.
            Uri supportSearchDirectory = propertyList.TryGetProperty<string>("SupportSearchDirectory") is string supportSearchDirectoryString && (Uri.TryCreate(supportSearchDirectoryString, UriKind.Absolute, out Uri supportSearchDirectoryUri) || Uri.TryCreate(supportSearchDirectoryString, UriKind.RelativeOrAbsolute, out supportSearchDirectoryUri)) ? supportSearchDirectoryUri : null;


            // SortOrder keeps only the string entries of the stored list, and is null when the
            // list is absent.
            return new StandardizationSettings() {
                HidePayloadTopLevelKeys = propertyList.TryGetProperty<bool>("HidePayloadTopLevelKeys"),
                NoteSupervision = propertyList.TryGetProperty<bool>("NoteSupervision"),
                SortOrder = propertyList.TryGetProperty<List<object>>("SortOrder")?.OfType<string>()?.ToList(),
                ScrubThirdPartyPlaceholders = propertyList.TryGetProperty<bool>("ScrubThirdPartyPlaceholders"),
                IconSearchDirectories = searchDirectories,
                SupportSearchDirectory = supportSearchDirectory,
                SupportVersion = propertyList.TryGetProperty<string>("SupportVersion")
            };
        }

        /// <summary>
        /// Uri == compares Uri values rather than references, the lists go through
        /// Utilities.SequencesEqualOrBothNull, and strings compare by content.
        /// </summary>
        public bool Equals(StandardizationSettings other) {
            return
                HidePayloadTopLevelKeys == other.HidePayloadTopLevelKeys &&
                NoteSupervision == other.NoteSupervision &&
                Utilities.SequencesEqualOrBothNull(SortOrder, other.SortOrder) &&
                ScrubThirdPartyPlaceholders == other.ScrubThirdPartyPlaceholders &&
                Utilities.SequencesEqualOrBothNull(IconSearchDirectories, other.IconSearchDirectories) &&
                SupportSearchDirectory == other.SupportSearchDirectory &&
                SupportVersion == other.SupportVersion;
        }
    }
}
