/*
 * Adds a Uri extension that builds a relative Uri between two Uris, with percent-escapes decoded.
 */
using System;

namespace NORSANEX.Manifests
{
    public static class UriExtensions
    {
        public static Uri MakeRelativeUriUnescaped(this Uri baseUri, Uri fullUri)
        {
            return new Uri(Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).OriginalString), UriKind.Relative);
        }
    }
}
