/*
 * Records one manifest's original and standardized locations, both relative, together with its
 * modification time.
 */
using NORSANEX.Manifests.Extensions;
using System;
using System.Diagnostics.Contracts;


namespace NORSANEX.Manifests
{
    public struct ModificationIndexItem
    {
        public Uri RelativeOriginalLocation;
        public Uri RelativeStandardizedLocation;
        public DateTime ModificationTime;

        /// <summary>
        /// Copies all three fields into a new value; the Uri instances themselves are shared, not
        /// duplicated.
        /// </summary>
        public ModificationIndexItem Clone() {
            return new ModificationIndexItem() {
                RelativeOriginalLocation = RelativeOriginalLocation,
                RelativeStandardizedLocation = RelativeStandardizedLocation,
                ModificationTime = ModificationTime
            };
        }
    }
}
