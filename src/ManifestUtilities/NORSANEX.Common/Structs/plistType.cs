using System;

namespace PlistCS
{
    /// <summary>
    /// Type of plist (Binary, Xml, or Automatic). Automatic is what most developers would want to use.
    /// </summary>
    public enum plistType
    {
        /// <summary>
        /// Automatically detect based on data when reading, or write in Xml format when writing.
        /// </summary>
        Auto=0,
        /// <summary>
        /// Plist is a Binary file, or to write the plist in Binary format.
        /// </summary>
        Binary=1,
        /// <summary>
        /// Plist is an Xml file, or to write the plist in Xml format.
        /// </summary>
        Xml=2
    }
}
