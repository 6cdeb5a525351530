using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace NORSANEX.Manifests {

    /// <summary>
    /// Applies presentation settings to an already merged manifest; the public fields are set by
    /// the caller before processing.
    /// </summary>
    public class GenericSupport {

        public List<Uri> IconSearchDirectoryUris;
        public bool NoteSupervision = false;

        public bool ScrubThirdPartyPlaceholders = false;
        public bool HidePayloadTopLevelKeys;

        /// <summary>
        /// Write-only in effect, because the getter always returns null. Comma-separated domains in
        /// one entry share a priority, and each entry adds 10: ["a, b", "c"] gives a=0, b=0, c=10.
        /// A repeated domain takes its last priority, and null gives an empty map.
        /// </summary>
        public List<string> SortOrder {
            private get {
                return null;
            }
            set {
                int currentIndex = 0;
                var newSortOrder = new Dictionary<string, int>();
                if (value != null) {
                    foreach (var entry in value) {
                        foreach (var domain in entry.Split(',')) {
                            newSortOrder[domain.Trim()] = currentIndex;
                        }

                        currentIndex = currentIndex + 10;
                    }
                }

                this.sortOrder = newSortOrder;
            }
        }

        private Dictionary<string, int> sortOrder;

        public GenericSupport() {
        }

        public void ProcessPreSupportMerge(Dictionary<string, object> manifest, GlobalConstants.ManifestCategory? manifestCategory) {
            // An existing category is never overwritten.
            if (manifestCategory != null && !manifest.ContainsKey("pfm_imazing_category")) {
                manifest["pfm_imazing_category"] = GlobalConstants.ManifestCategoryIdentifiers[(GlobalConstants.ManifestCategory)manifestCategory];
            }
        }

        /**
         This function handles extensions that we know best, such as Icon handling
         What it does:

         - Searching and adding icons based on found files in "IconSearchDirectory"
         "$IconSearchDirectory/$domain.png"
         - Hides the top level Payload keys when HidePayloadTopLevelKeys & pfm_subkeys is set
         - Sets the sort priority of the pfm_domain from the provided sort order (low to high). All priorities are 10 based
         */
        public void ProcessPostSupportMerge(Dictionary<string, object> manifest) {
            // Attempt to add the icon
            var domainAttributeExists = manifest.TryGetValue("pfm_domain", out var domainAttributeHolder);
            // Without a string pfm_domain nothing else happens: no icon, no sort priority, no
            // hiding and no subkey processing.
            var domain = (domainAttributeExists && domainAttributeHolder is string validDomain) ?
                validDomain :
                null;
            
            if (domain == null) {
                return;
            }

            if (this.IconSearchDirectoryUris != null) {
                var iconData = GetIconForDomain(domain);
                if (iconData != null) {
                    manifest["pfm_imazing_icon"] = iconData;
                }
            }

            // Add sortOrder if something's available
            if (this.sortOrder != null && this.sortOrder.TryGetValue(domain, out var sortOrder)) {
                // Stored as long, the integer type plist values are matched against elsewhere (for
                // example the index version).
                manifest["pfm_imazing_sort_priority"] = (long)sortOrder;
            }

            // we may be able to prune the top level keys from the subpayload, the question will be if we
            // want to do this in a different way/at a different time
            if (manifest.TryGetValue("pfm_subkeys", out var subkeysHolder)) {

                if (subkeysHolder is List<object> subkeysHolderArray) {

                    var subkeysArray = subkeysHolderArray.OfType<Dictionary<string, object>>().ToList();
                    // domain is already non-null here, so this only excludes an empty domain.
                    if (this.HidePayloadTopLevelKeys && !string.IsNullOrEmpty(domain)) {

                        // Handle non visible keys
                        var keys = subkeysArray
                            .Where((subkey) => {
                                return subkey.ContainsKey("pfm_name") && GlobalConstants.TopLevelKeys.Contains<object>(subkey["pfm_name"]);
                            });

                        foreach (var knownpayloadKey in keys) {
                            // shouldBeVisible stays true, and the key gets hidden, unless
                            // pfm_imazing_user_visible is already the bool true. An absent, false
                            // or non-bool value ends up as false.
                            var shouldBeVisible = true;
                            if (knownpayloadKey.TryGetValue("pfm_imazing_user_visible", out var userVisibilityAttribute)) {
                                if (userVisibilityAttribute is bool userVisible) {
                                    if (userVisible) {
                                        shouldBeVisible = false;
                                    }
                                }
                            }

                            // No visiblity attribute so make it hidden
                            if (shouldBeVisible) {
                                knownpayloadKey["pfm_imazing_user_visible"] = false;
                            }
                        }
                    }
                    
                    // This runs whether or not hiding is enabled. ToList drops non-dictionary
                    // entries but keeps the same dictionary instances, so edits reach the
                    // manifest.
                    ProcessSubkeys(subkeysArray);
                }
            }
        }

        private void ProcessSubkeys(List<Dictionary<string, object>> keys) {
            foreach (var subkey in keys) {

                // Add supervision type
                if (this.NoteSupervision &&
                    subkey.TryGetValue("pfm_imazing_supervision_required", out var supervisionRequiredValue) &&
                    supervisionRequiredValue is bool supervisionRequired) {
                    // Only boolean keys with a string title get the suffix. Running this twice on
                    // the same manifest appends it twice.
                    if (supervisionRequired && subkey.TryGetValue("pfm_type", out var typeValue)) {
                        if (typeValue is string typeString && typeString == "boolean" &&
                            subkey.TryGetValue("pfm_title", out var titleValue)) {
                            if (titleValue is string titleName) {
                                subkey["pfm_title"] = titleName + " (supervised only)";
                            }
                        }
                    }
                }

                // Switch out unknown / non-standard / deprecated placeholders / val uses
                // Special one off cases we know about.
                if (this.ScrubThirdPartyPlaceholders && subkey.TryGetValue("pfm_imazing_value_placeholder", out var oldPlaceholderValue)) {
                    if (oldPlaceholderValue is string placeholderString) {
                        if (placeholderString == "com.github.exampleuser.ProfileCreator") {
                            subkey["pfm_imazing_value_placeholder"] = "com.domainname.applicationname";
                        } else if (placeholderString == "Y7QFC8672N") {
                            subkey["pfm_imazing_value_placeholder"] = "A1B2C3D4E5";
                        }
                    }
                }

                // now handle nested keys
                if (subkey.TryGetValue("pfm_subkeys", out var subkeys)) {
                    if (subkeys is List<object> subkeysArray) {

                        ProcessSubkeys(subkeysArray.OfType<Dictionary<string, object>>().ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Directories are searched in list order and the first "&lt;domain&gt;.png" found wins.
        /// Each directory Uri needs a trailing slash, otherwise combining replaces its last
        /// segment. Returns null when nothing is found or the file cannot be read.
        /// </summary>
        private byte[] GetIconForDomain(string domain) {
            // Use the general manifest icon if the domain is empty
            var domainToSearch = domain.Count() == 0 ?
                "com.privaza.iMazingProfileEditor.resources.generalmanifesticon" :
                domain;
            var iconFileName = $"{domainToSearch}.png";

            Uri iconURL = null;
            foreach (var iconDirectoryURL in this.IconSearchDirectoryUris) {
                // Load possibility for file "directory + domain name"
                var possibleURL = new Uri(iconDirectoryURL, iconFileName);

                if (File.Exists(possibleURL.LocalPath)) {
                    iconURL = possibleURL;
                    break; // Only grab the first file, This 'could' find more icons
                }
            }

            if (iconURL == null) {
                return null;
            }

            try {
                return File.ReadAllBytes(iconURL.LocalPath);
            } catch {
                return null;
            }
        }
    }
}
