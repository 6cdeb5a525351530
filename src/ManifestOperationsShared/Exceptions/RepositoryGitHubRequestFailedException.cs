/*
 * Thrown when a GitHub download fails with any status other than 404 or 408.
 */
using System;

namespace NORSANEX.Manifests
{
    public class RepositoryGitHubRequestFailedException : Exception
    {
        public RepositoryGitHubRequestFailedException() { }
    }
}
