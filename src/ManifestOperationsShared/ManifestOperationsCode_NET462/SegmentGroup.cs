/*
 * Holds a group name, its list of keys and a control name, with no behaviour.
 */
using System.Collections.Generic;
using NORSANEX.Manifests;

namespace NORSANEX.Manifests
{
    public class SegmentGroup
    {
        public string GroupName;
        public List<string> GroupKeys;

        public string OriginalControlName;
    }

}
