/*
 * Invalidating exception whose only content is a fixed message saying the local storage URI cannot
 * be null.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryLocalStorageUriNullException : RepositoryInvalidatingException
    {
        static readonly string DefaultMessage = "Provided repository local storage URI cannot be Null.";

        public RepositoryLocalStorageUriNullException(): base(DefaultMessage) { }
    }
}
