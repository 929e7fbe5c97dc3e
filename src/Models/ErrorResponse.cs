using Ixdalin.MessageBroker.Contracts.RequestResponse;

namespace Ixdalin.OSSSO.Models
{
    /// <summary>
    /// The class represents a general error response.
    /// </summary>
    public class ErrorResponse : IErrorResponse
    {
        /// <summary>
        /// Creates new instance of the <see cref="ErrorResponse"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorMessage">The error message.</param>
        public ErrorResponse(int errorCode, string errorMessage)
        {
            // Values are stored as given; a null message is not rejected.
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <inheritdoc/>
        public int ErrorCode { get; }

        /// <inheritdoc/>
        public string ErrorMessage { get; }
    }
}
