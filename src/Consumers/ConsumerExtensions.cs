/*
 * Turns a consumer exception into an ErrorResponse reply if it, or any exception in its
 * inner-exception chain, is a DomainException. Otherwise it rethrows the exception it was given.
 */
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Models;
using MassTransit;
using System;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    public static class ConsumerExtensions
    {
        public static async Task SendExceptionAsErrorResponseOrRethrowAsync<TContext>(this ConsumeContext<TContext> context, Exception exception)
            where TContext : class
        {
            // Keeps the outermost exception, because the loop below overwrites the variable while
            // it walks inner exceptions.
            var thrownException = exception;
            while (exception != null)
            {
                // The first DomainException found from the outside in is used. For example, an
                // outer exception wrapping a DomainException replies with the inner one's code and
                // message.
                if (exception is DomainException domainException)
                {
                    await context.RespondAsync<ErrorResponse>(new ErrorResponse(domainException.ErrorCode, domainException.Message));
                    return;
                }

                exception = exception.InnerException;
            }

            // A null exception does nothing and sends no reply.
            if (thrownException != null)
            {
                throw thrownException;
            }
        }
    }
}
