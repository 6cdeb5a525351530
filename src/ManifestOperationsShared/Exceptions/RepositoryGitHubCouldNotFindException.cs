/*
 * Thrown when the GitHub index download answers 404; it derives from Exception, not the
 * invalidating base.
 */
using System;

namespace NORSANEX.Manifests
{
    public class RepositoryGitHubCouldNotFindException : Exception
    {
        public RepositoryGitHubCouldNotFindException() { }
    }
}
