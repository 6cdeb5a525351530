/*
 * Holds standardization options as a value type, converts them to and from a plist-style
 * dictionary, and compares them by value. ToPropertyList always writes the three booleans, and it
 * writes lists and paths only when they are non-null, turning URIs into unescaped path strings.
 * FromPropertyList tolerates missing or mistyped entries by falling back to false or null. A null
 * list and an empty list stay distinct through the round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlistCS;

namespace NORSANEX.Manifests {
    public struct StandardizationSettings : System.IEquatable<StandardizationSettings> {
        public bool HidePayloadTopLevelKeys;
        public bool NoteSupervision;
        public System.Collections.Generic.List<string> SortOrder;
        public bool ScrubThirdPartyPlaceholders;
        public System.Collections.Generic.List<System.Uri> IconSearchDirectories;    // May be not set and default to parents sources
        public System.Uri SupportSearchDirectory;

        public Dictionary<string, object> ToPropertyList() {

            var dictionary = new Dictionary<string, object>();
            dictionary["HidePayloadTopLevelKeys"] = this.HidePayloadTopLevelKeys;
            dictionary["NoteSupervision"] = this.NoteSupervision;
            dictionary["ScrubThirdPartyPlaceholders"] = this.ScrubThirdPartyPlaceholders;

            var sortOrderObject = this.SortOrder;
            if (sortOrderObject != null) {
                // Written as List<object>, the same shape FromPropertyList expects back.
                dictionary["SortOrder"] = sortOrderObject.OfType<object>().ToList();
            }

            var iconDirectoryArray = this.IconSearchDirectories;
            if (iconDirectoryArray != null) {
                dictionary["IconSearchDirectories"] = iconDirectoryArray
                        .Select(uri => System.Uri.UnescapeDataString(uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString))
                        .OfType<object>().ToList();
            }
            var supportSearchDirectory = this.SupportSearchDirectory;
            if (supportSearchDirectory != null) {
                dictionary["SupportSearchDirectory"] = System.Uri.UnescapeDataString(supportSearchDirectory.IsAbsoluteUri ? supportSearchDirectory.AbsolutePath : supportSearchDirectory.OriginalString);
            }

            return dictionary;
        }
        public static StandardizationSettings FromPropertyList(Dictionary<string, object> propertyList) {

            // Load IconSearchDirectories
            var iconDirectories = TryGetProperty<List<object>>(propertyList, "IconSearchDirectories");
            // Each string is tried as absolute first, then as relative-or-absolute. Non-string
            // entries are dropped, and an entry that fails both parses becomes null and is
            // filtered out by OfType<Uri>. A missing key gives null, while an empty array gives an
            // empty list.
            var urlsForIconSearchDirectories = iconDirectories == null ?
                null :
                iconDirectories.OfType<string>().Select((path) => { return System.Uri.TryCreate(path, System.UriKind.Absolute, out var iconSearchDirectory) || System.Uri.TryCreate(path, System.UriKind.RelativeOrAbsolute, out iconSearchDirectory) ? iconSearchDirectory : null; })
                    .OfType<System.Uri>()
                    .ToList();

            // Read SupportSearchDirectory
            var supportDirectoryPath = TryGetProperty<string>(propertyList, "SupportSearchDirectory");
            // Null when the key is missing, is not a string, or parses neither way.
            var supportSearchDirectory = supportDirectoryPath != null && (System.Uri.TryCreate(supportDirectoryPath, System.UriKind.Absolute, out var parsedSupportSearchDirectory) || System.Uri.TryCreate(supportDirectoryPath, System.UriKind.RelativeOrAbsolute, out parsedSupportSearchDirectory)) ?
                parsedSupportSearchDirectory :
                null;

            // A missing or non-bool flag reads as false, and SortOrder keeps only its string
            // entries.
            return new StandardizationSettings {
                HidePayloadTopLevelKeys = TryGetProperty<bool>(propertyList, "HidePayloadTopLevelKeys"),
                NoteSupervision = TryGetProperty<bool>(propertyList, "NoteSupervision"),
                SortOrder = TryGetProperty<List<object>>(propertyList, "SortOrder")?.OfType<string>().ToList(),
                ScrubThirdPartyPlaceholders = TryGetProperty<bool>(propertyList, "ScrubThirdPartyPlaceholders"),
                IconSearchDirectories = urlsForIconSearchDirectories,
                SupportSearchDirectory = supportSearchDirectory
            };
        }

        /// <summary>
        /// The lists match when both are null or hold equal elements in the same order.
        /// SupportSearchDirectory is compared with Uri's == operator, which compares values, not
        /// references.
        /// </summary>
        public bool Equals(StandardizationSettings other) {
            return this.HidePayloadTopLevelKeys == other.HidePayloadTopLevelKeys &&
                this.NoteSupervision == other.NoteSupervision &&
                (this.SortOrder == other.SortOrder || (this.SortOrder != null && other.SortOrder != null && this.SortOrder.SequenceEqual(other.SortOrder))) &&
                this.ScrubThirdPartyPlaceholders == other.ScrubThirdPartyPlaceholders &&
                (this.IconSearchDirectories == other.IconSearchDirectories || (this.IconSearchDirectories != null && other.IconSearchDirectories != null && this.IconSearchDirectories.SequenceEqual(other.IconSearchDirectories))) &&
                this.SupportSearchDirectory == other.SupportSearchDirectory;
        }

        /// <summary>
        /// Returns default(T) when the key is absent or holds another type; for example,
        /// NoteSupervision stored as the string "true" reads as false.
        /// </summary>
        private static T TryGetProperty<T>(Dictionary<string, object> propertyList, string propertyName) {
            if (propertyList.TryGetValue(propertyName, out var propertyValue) && (propertyValue is T)) {
                return (T)propertyValue;
            }

            return default(T);
        }
    }
}
