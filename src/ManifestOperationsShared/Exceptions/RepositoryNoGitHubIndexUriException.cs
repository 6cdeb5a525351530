/*
 * Invalidating exception with no message, thrown by CheckForUpdatesAsync when no GitHub index URI
 * can be built.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryNoGitHubIndexUriException : RepositoryInvalidatingException
    {
        public RepositoryNoGitHubIndexUriException() { }
    }
}
