namespace NORSANEX.Manifests
{
    /// <summary>
    /// Invalidating exception with no message, recorded when the local originals folder holds no
    /// manifests.
    /// </summary>
    public class RepositoryOriginalFolderEmptyException : RepositoryInvalidatingException
    {
        public RepositoryOriginalFolderEmptyException() { }
    }
}
