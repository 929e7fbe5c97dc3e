/*
 * MediatR pipeline step that writes an information log entry naming the request type before
 * passing the request on, and one naming the response type after the rest of the pipeline returns.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.Application.Behaviors
{
    internal class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    {
        private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;


        public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger)
        {
            _logger = logger;
        }

        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken,
            RequestHandlerDelegate<TResponse> next)
        {
            _logger.LogInformation("Handling " + typeof(TRequest).Name);
            // If the next step throws, the exception propagates and the second entry is not
            // written.
            var response = await next();
            _logger.LogInformation("Handled " + typeof(TResponse).Name);

            return response;
        }
    }
}
