using System;

namespace NORSANEX.Manifests
	{
	// Entry for each file or folder in an index
	public struct IndexItem
		{
		public System.String indexDomain;
		/// <summary>
		/// Modified and Version are nullable, so either may be unset for an entry.
		/// </summary>
		public Nullable<System.DateTime> Modified;
		public System.String Path;
		public Nullable<System.Int64> Version;
		}
	}
