/*
 * Turns an entitlement snapshot into short status text for the user. One string is a subscription
 * summary, chosen from the status, the plan and the end date. The other is an offline banner line
 * that says how long ago the snapshot was confirmed. Both public methods accept a null snapshot.
 */
using System;

namespace JallaRel.Services.Entitlement
{
    public static class EntitlementFormatter
    {
        public static string SummarizeFor(EntitlementSnapshot snapshot)
        {
            if (snapshot == null) return "No active subscription";
            var label = PlanLabel(snapshot.Plan);
            // The end date is converted to local time before formatting, so the day shown matches
            // the user's clock.
            var validUntil = snapshot.ValidUntil?.ToLocalTime();
            var untilText = validUntil?.DateTime.ToString("MMM d, yyyy");
            // Arms are tried in order, so the cancel-at-period-end arm must come before the
            // renewal arm. An "active" status with no date shows just the label, and "trialing"
            // with no date falls through to "No active subscription".
            return snapshot.Status switch
            {
                "past_due" => $"Past due · Update payment to keep access",
                "trialing" when untilText != null => $"Trial · Ends {untilText}",
                "canceled" when snapshot.Subscribed && untilText != null =>
                    $"{label} · Access ends {untilText}",
                "active" when snapshot.CancelAtPeriodEnd && untilText != null =>
                    $"{label} · Cancels {untilText}",
                "active" when untilText != null => $"{label} · Renews {untilText}",
                "active" => label,
                _ => "No active subscription"
            };
        }

        private static string PlanLabel(string plan) => plan switch
        {
            "month" => "Monthly",
            "year" => "Yearly",
            _ => "Subscription"
        };

        /// <summary>Offline banner detail: only meaningful when we couldn't reach the server.</summary>
        public static string? OfflineDetail(EntitlementSnapshot snapshot, string? lastError)
        {
            // A null result means no banner, which happens whenever no error was recorded.
            if (snapshot == null || lastError == null) return null;
            var age = DateTimeOffset.UtcNow - snapshot.CheckedAtUtc;
            var ageText = HumanAge(age);
            return $"Couldn't reach the server. Last confirmed {ageText} ago.";
        }

        private static string HumanAge(TimeSpan age)
        {
            // Values are truncated, not rounded: 90 minutes gives "1h" and 36 hours gives "1d". A
            // negative age, from a check time in the future, also gives "just now".
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m";
            if (age.TotalDays < 1) return $"{(int)age.TotalHours}h";
            return $"{(int)age.TotalDays}d";
        }
    }
}
