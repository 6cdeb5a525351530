/*
 * Invalidating exception with no message, recorded in the status when a GitHub repository address
 * fails IsAddressValid.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryAddressIsInvalidException : RepositoryInvalidatingException
    {
        public RepositoryAddressIsInvalidException() { }
    }
}
