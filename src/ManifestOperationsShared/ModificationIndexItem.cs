namespace NORSANEX.Manifests {

    /// <summary>
    /// This is a struct, so plain assignment already copies all three fields. Clone gives the same
    /// shallow copy, and both copies share the Uri instances.
    /// </summary>
    public struct ModificationIndexItem {

        public System.Uri RelativeOriginalLocation;
        public System.Uri RelativeStandardizedLocation;
        public System.DateTime ModificationTime;

        public ModificationIndexItem Clone() {
            return new ModificationIndexItem {
                RelativeOriginalLocation = RelativeOriginalLocation,
                RelativeStandardizedLocation = RelativeStandardizedLocation,
                ModificationTime = ModificationTime
            };
        }
    }

    class StandardizationItem {
        // Original Manifest(s) used to produce a merged 'Standardized' Manifest
        public System.Collections.Generic.Dictionary<System.Uri, System.Collections.Generic.Dictionary<string, object>> OriginalManifests;

        // The merged version of all Manifests at the same location
        public System.Collections.Generic.Dictionary<string, object> ManifestToStandardize;
        public System.Nullable<GlobalConstants.ManifestCategory> Category;

    }
}
