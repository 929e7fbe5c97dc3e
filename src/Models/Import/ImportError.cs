namespace Ixdalin.OSSSO.Models.Import
{
    /// <summary>
    /// Represents an import error.
    /// </summary>
    public class ImportError
    {
        /// <summary>
        /// Initializes an <see cref="ImportError"/> instance.
        /// </summary>
        /// <param name="errorType">The type of error which occurred.</param>
        /// <param name="details">An optional set of validation details.</param>
        public ImportError(ImportErrorType errorType, string details = null)
        {
            // The error type is required; details are left null unless the caller gives them.
            ErrorType = errorType;
            Details = details;
        }
        /// <summary>
        /// The error details if <see cref="ImportErrorType.DataValidationError" />
        /// </summary>
        public string Details { get; }
        /// <summary>
        /// The <see cref="ImportErrorType" /> of the import error.
        /// </summary>
        public ImportErrorType ErrorType { get; }
    }
}
