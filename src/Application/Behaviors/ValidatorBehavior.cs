/*
 * MediatR pipeline step that runs every registered FluentValidation validator for the request type
 * and stops the request with a DomainException when any of them reports an error; otherwise it
 * hands the request to the next step.
 */
using FluentValidation;
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Ixdalin.OSSSO.Domain.Exceptions;

namespace Ixdalin.OSSSO.Application.Behaviors
{
    internal class ValidatorBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    {
        private readonly IValidator<TRequest>[] _validators;

        public ValidatorBehavior(IValidator<TRequest>[] validators)
        {
            _validators = validators;
        }

        public Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken,
            RequestHandlerDelegate<TResponse> next)
        {
            // Errors from all validators are gathered, not just from the first failing one, so the
            // wrapped ValidationException lists every failure; with no validators the list is
            // empty and the request passes.
            var failures = _validators
                .Select(e => e.Validate(request))
                .SelectMany(result => result.Errors)
                .Where(error => error != null)
                .ToList();

            if (failures.Count > 0)
            {
                throw new DomainException(
                    $"Command Validation Errors for type {typeof(TRequest).Name}",
                    new ValidationException("Validation exception", failures));
                
            }
            

            return next();
        }
    }
}
