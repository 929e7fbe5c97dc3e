/*
 * Gives every broken business rule an ErrorCode. A plain DomainException gets 1000, and the
 * subclasses below get 1001 to 1006, each set through the protected constructor.
 */
using System;

namespace Ixdalin.OSSSO.Domain.Exceptions
{
    /// <summary>
    /// A broken business rule; consumers answer it with an error response carrying ErrorCode.
    /// </summary>
    public class DomainException : Exception
    {
        public DomainException(string message) : this(message, 1000)
        {
        }

        /// <summary>
        /// An exception that wraps another one keeps the generic code 1000.
        /// </summary>
        public DomainException(string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = 1000;
        }

        /// <summary>
        /// Protected, so only subclasses can choose a code other than 1000.
        /// </summary>
        protected DomainException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class EntityNotFoundException : DomainException
    {
        public EntityNotFoundException(string message) : base(message, 1001) { }
    }

    public class EntityAlreadyExistsException : DomainException
    {
        public EntityAlreadyExistsException(string message) : base(message, 1002) { }
    }

    public class InvalidObjectException : DomainException
    {
        public InvalidObjectException(string message) : base(message, 1003) { }
    }

    public class InvalidRequestException : DomainException
    {
        public InvalidRequestException(string message) : base(message, 1004) { }
    }

    public class LimitReachedException : DomainException
    {
        public LimitReachedException(string message) : base(message, 1005) { }
    }

    public class LicenseExceededException : DomainException
    {
        public LicenseExceededException(string message) : base(message, 1006) { }
    }
}
