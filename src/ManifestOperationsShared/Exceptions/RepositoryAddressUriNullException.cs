/*
 * Invalidating exception with a fixed message, thrown when a GitHub repository is constructed with
 * a null address Uri.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryAddressUriNullException : RepositoryInvalidatingException
    {
        static readonly string DefaultMessage = "Provided repository address URI cannot be Null.";

        public RepositoryAddressUriNullException(): base(DefaultMessage) { }
    }
}
