/*
 * Holds a set of supported platform names that compares by set contents, with a factory that fills
 * it with every platform in GlobalConstants.PossibleSupportedPlatforms, in lower case.
 */
using System.Collections.Generic;
using System.Linq;

namespace NORSANEX.Manifests {
    internal struct CascadingManifestSettings : System.IEquatable<CascadingManifestSettings> {
        public HashSet<string> supportedPlatforms;

        public bool Equals(CascadingManifestSettings other) {
            // Two null sets are equal, and order does not matter: {"ios","macos"} equals
            // {"macos","ios"}.
            return this.supportedPlatforms == other.supportedPlatforms || (this.supportedPlatforms != null && other.supportedPlatforms != null && this.supportedPlatforms.SetEquals(other.supportedPlatforms));
        }

        public static CascadingManifestSettings NewWithAllPlatforms() {
            return new CascadingManifestSettings {
                supportedPlatforms = new HashSet<string>(
                    System.Enum.GetNames(typeof(GlobalConstants.PossibleSupportedPlatforms)).ToList().ConvertAll((capitalized) => {
                        // Enum names are lowercased, so macOS becomes "macos" and tvOS becomes
                        // "tvos".
                        return capitalized.ToLower();
                    })
                )
            };
        }
    }
}
