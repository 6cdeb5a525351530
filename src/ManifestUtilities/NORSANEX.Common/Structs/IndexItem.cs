/*
 * Plain record of an index entry: domain, path, nullable timestamp and version.
 */
using System;

namespace NORSANEX.Manifests
{
    public struct IndexItem
    {
        public string indexDomain;
        public DateTime? Modified;
        public string Path;
        public long? Version;
    }
}
