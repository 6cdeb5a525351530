/*
 * Invalidating exception with no message, recorded when the local originals folder does not exist.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryOriginalFolderDoesNotExistException : RepositoryInvalidatingException
    {
        public RepositoryOriginalFolderDoesNotExistException() { }
    }
}
