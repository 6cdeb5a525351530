/*
 * Groups one manifest to standardize with the original manifests keyed by location and an optional
 * category.
 */
using System;
using System.Collections.Generic;

namespace NORSANEX.Manifests
{
    class StandardizationItem
    {
        public Dictionary<Uri, Dictionary<string, object>> OriginalManifests;
        public Dictionary<string, object> ManifestToStandardize;
        public GlobalConstants.ManifestCategory? Category;
    }
}
