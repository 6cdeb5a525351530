/*
 * Defines the exceptions the repositories throw or record in their status. Most derive from
 * RepositoryInvalidatingException, so one catch clause covers them;
 * RepositoryGitHubRequestFailedException, RepositoryGitHubCouldNotFindException and
 * RepositoryGitHubTimedOut derive from Exception directly and escape such a clause. Only the two
 * null-URI exceptions carry fixed text; the rest use the default Exception message.
 */
using System;

namespace NORSANEX.Manifests
{
    /// <summary>
    /// Common base; the message constructor lets subclasses pass fixed text.
    /// </summary>
    public class RepositoryInvalidatingException : Exception
    {
        public RepositoryInvalidatingException() : base()
        {
        }
        public RepositoryInvalidatingException(string message) : base(message)
        {
        }
    }

    public class RepositoryLocalStorageUriNullException : RepositoryInvalidatingException
    {
        static readonly string DefaultMessage = "Provided repository local storage URI cannot be Null.";

        public RepositoryLocalStorageUriNullException() : base(DefaultMessage)
        {
        }
    }

    public class RepositoryNoStandardizedManifestsException : RepositoryInvalidatingException
    {
        public RepositoryNoStandardizedManifestsException() : base()
        {
        }
    }

    public class RepositoryNoGeneralConfigurationManifestException : RepositoryInvalidatingException
    {
        public RepositoryNoGeneralConfigurationManifestException() : base()
        {
        }
    }

    public class RepositoryModificationIndexDoesNotExistException : RepositoryInvalidatingException
    {
        public RepositoryModificationIndexDoesNotExistException() : base()
        {
        }
    }

    public class RepositoryOriginalFolderDoesNotExistException : RepositoryInvalidatingException
    {
        public RepositoryOriginalFolderDoesNotExistException() : base()
        {
        }
    }

    public class RepositoryOriginalFolderEmptyException : RepositoryInvalidatingException
    {
        public RepositoryOriginalFolderEmptyException() : base()
        {
        }
    }

    public class RepositoryAddressUriNullException : RepositoryInvalidatingException
    {
        static readonly string DefaultMessage = "Provided repository address URI cannot be Null.";

        public RepositoryAddressUriNullException() : base(DefaultMessage)
        {
        }
    }

    public class RepositoryAddressIsInvalidException : RepositoryInvalidatingException
    {
        public RepositoryAddressIsInvalidException() : base()
        {
        }
    }

    public class RepositoryBranchNameIsInvalidException : RepositoryInvalidatingException
    {
        public RepositoryBranchNameIsInvalidException() : base()
        {
        }
    }

    public class RepositoryNoGitHubIndexUriException : RepositoryInvalidatingException
    {
        public RepositoryNoGitHubIndexUriException() : base()
        {
        }
    }

    /// <summary>
    /// Thrown for an index status code other than 404 or 408, and for any unsuccessful single-file
    /// response.
    /// </summary>
    public class RepositoryGitHubRequestFailedException : Exception
    {
        public RepositoryGitHubRequestFailedException() : base()
        {
        }
    }

    /// <summary>
    /// Mapped from a 404 response to the index request.
    /// </summary>
    public class RepositoryGitHubCouldNotFindException : Exception
    {
        public RepositoryGitHubCouldNotFindException() : base()
        {
        }
    }

    /// <summary>
    /// Mapped from a 408 response to the index request; an HttpClient timeout raises
    /// TaskCanceledException instead.
    /// </summary>
    public class RepositoryGitHubTimedOut : Exception
    {
        public RepositoryGitHubTimedOut() : base()
        {
        }
    }

    /// <summary>
    /// Thrown when the downloaded index text does not parse into a dictionary plist.
    /// </summary>
    public class RepositoryParsingDownloadedIndexFailedException : RepositoryInvalidatingException
    {
        public RepositoryParsingDownloadedIndexFailedException() : base()
        {
        }
    }
}
