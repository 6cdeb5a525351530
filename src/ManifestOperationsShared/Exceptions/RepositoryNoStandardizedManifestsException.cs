/*
 * Invalidating exception with no message or extra data of its own.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryNoStandardizedManifestsException : RepositoryInvalidatingException
    {
        public RepositoryNoStandardizedManifestsException() { }
    }
}
