/*
 * Invalidating exception with no message, thrown when a downloaded index cannot be read as an
 * index.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryParsingDownloadedIndexFailedException : RepositoryInvalidatingException
    {
        public RepositoryParsingDownloadedIndexFailedException() { }
    }
}
