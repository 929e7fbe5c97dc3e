/*
 * Returns the same two domain ids, ACE and IP, for any non-null user context, whatever it holds.
 */
using Ixdalin.MessageBroker.Contracts.Payloads;
using System;
using System.Collections.Generic;

namespace Ixdalin.OSSSO.Extensions
{
    internal static class UserContextExtensions
    {
        public static IReadOnlyList<string> GetActiveDomainIds(this UserContext userContext)
        {
            // The null check runs before the fixed list is built, so a null context throws.
            _ = userContext ?? throw new ArgumentNullException(nameof(userContext));
            return new List<string>
            {
                "ACE",
                "IP",
            };
        }
    }
}
