/*
 * Parameterless exception with a fixed message, thrown when reading a manifest plist fails.
 */
using System;

namespace NORSANEX.Manifests
{
    class ErrorOpenningPlist : Exception
    {
        private static readonly string DefaultMessage = "Error openning Plist";

        public ErrorOpenningPlist() : base(DefaultMessage)
        {

        }
    }
}
