/*
 * Base type for errors that mark a repository invalid; it can carry an optional message.
 */
using System;

namespace NORSANEX.Manifests
{
    public class RepositoryInvalidatingException : Exception
    {
        public RepositoryInvalidatingException() { }
        public RepositoryInvalidatingException(string message): base(message) { }
    }
}
