/*
 * Holds the result of one entitlement check: subscription flag, status and plan codes, optional
 * end date, cancel flag and the UTC time of the check.
 */
using System;

namespace JallaRel.Services.Entitlement
{
    public class EntitlementSnapshot
    {
        public bool Subscribed { get; set; }
        public string Status { get; set; }
        public string Plan { get; set; }
        public DateTimeOffset? ValidUntil { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public DateTimeOffset CheckedAtUtc { get; set; }
    }
}
