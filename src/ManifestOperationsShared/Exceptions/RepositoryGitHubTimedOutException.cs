/*
 * Thrown when the GitHub index request answers 408; it derives directly from Exception.
 */
using System;

namespace NORSANEX.Manifests
{
    public class RepositoryGitHubTimedOut : Exception
    {
        public RepositoryGitHubTimedOut() { }
    }
}
