/*
 * Reads a typed value from a string-keyed dictionary, falling back to default.
 */
using System.Collections.Generic;

namespace NORSANEX.Manifests.Extensions
{
    public static class DictionaryExtensions
    {
        public static T TryGetProperty<T>(this Dictionary<string,object> baseDictionary, string propertyName)
        {
            if(baseDictionary == null)
            {
                return default(T);
            }

            // A missing key, a null value or a value of another type, say a long read as int,
            // gives default.
            if(baseDictionary.TryGetValue(propertyName, out var property) && property is T castProperty)
            {
                return castProperty;
            }

            return default(T);
        }
    }
}
