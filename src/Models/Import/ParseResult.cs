using System;
using System.Collections.Generic;
using System.Linq;



namespace Ixdalin.OSSSO.Models.Import
{
    /// <summary>
    /// Represents the result of a parsing operation to map a set of configuration variables to the <see cref="ImportParsedConfiguration"/> object.
    /// </summary>
    public class ParseResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseResult"/> class.
        /// </summary>
        /// <param name="errors">Errors which occurred during parsing.</param>
        /// <param name="configuration">The parsed configuration.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="errors"/> is null.</exception>
        public ParseResult(IEnumerable<ImportError> errors, ImportParsedConfiguration configuration)
        {
            // Errors are copied into a read-only list, so later changes to the source sequence do
            // not change this result. A null configuration is allowed, for example on failure.
            Errors = (errors ?? throw new ArgumentNullException(nameof(errors))).ToList().AsReadOnly();
            this.ImportParsedConfiguration = configuration;
        }
        /// <summary>
        /// Is <c>true</c> if and only if there were no errors.
        /// </summary>
        public bool IsSuccess => Errors.Count == 0;
        /// <summary>
        /// The errors which occurred.
        /// </summary>
        public IReadOnlyList<ImportError> Errors { get; }
        /// <summary>
        /// The parsed configuration.
        /// </summary>
        public ImportParsedConfiguration ImportParsedConfiguration { get; }
        
    }
}
