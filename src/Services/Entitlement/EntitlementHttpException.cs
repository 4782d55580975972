/*
 * Exception types for entitlement HTTP failures. The unauthorized subtype lets callers handle
 * rejected credentials separately while still matching the base type.
 */
using System;

namespace JallaRel.Services.Entitlement
{
    public class EntitlementHttpException : Exception
    {
        public EntitlementHttpException(string message) : base(message) { }
        public EntitlementHttpException(string message, Exception inner) : base(message, inner) { }
    }

    public class EntitlementUnauthorizedException : EntitlementHttpException
    {
        public EntitlementUnauthorizedException(string message) : base(message) { }
    }
}
