/*
 * Invalidating exception with no message, recorded in the status when the branch name fails
 * IsBranchNameValid.
 */
namespace NORSANEX.Manifests
{
    public class RepositoryBranchNameIsInvalidException : RepositoryInvalidatingException
    {
        public RepositoryBranchNameIsInvalidException() { }
    }
}
