using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebsiteManager;

public static class Fmt
{
    /// <summary>
    /// A missing key, a null node or a nested object or array gives an empty string. A non-object
    /// node throws, because the string indexer reads the node as an object.
    /// </summary>
    public static string S(JsonNode? n, string key) => n?[key] is JsonValue v ? v.ToString() : "";
    /// <summary>
    /// Yields null unless the value reads as an int, so text or fractional numbers come back as
    /// null.
    /// </summary>
    public static int? I(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
    /// <summary>
    /// Only a real JSON true gives true; a missing key or a non-boolean gives false.
    /// </summary>
    public static bool B(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static string Date(string iso)
    {
        // Text with no offset is taken as UTC and normalised to UTC, so the ToLocalTime step
        // converts it exactly once.
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
            return "—";
        return d.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>"19.9000" -> "$19.9000"</summary>
    public static string Usd(string a) => string.IsNullOrEmpty(a) ? "—" : "$" + a;

    /// <summary>1 credit = 1 cent.</summary>
    public static string Credits(string usd)
    {
        // Floors the cent value, so "19.999" becomes 1999.9, then 1999, then "1,999 credits".
        // Negative amounts round away from zero, so -0.015 gives -2.
        if (!decimal.TryParse(usd, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return "—";
        return Math.Floor(d * 100).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " credits";
    }

    /// <summary>
    /// Score bands: 90 and up is Good, 70 to 89 is Needs work, and anything lower, negatives
    /// included, is Poor.
    /// </summary>
    public static string ScoreLabel(int? s) => s switch
    {
        null => "No score",
        >= 90 => "Good",
        >= 70 => "Needs work",
        _ => "Poor"
    };

    public static string Severity(string s) => s switch
    {
        "critical" => "Critical",
        "warning" => "Warning",
        "notice" => "Notice",
        "pass" => "Passed",
        "info" => "Info",
        "not_accessible" => "Could not check",
        _ => s
    };

    /// <summary>
    /// Unknown codes still read acceptably, because underscores become spaces.
    /// </summary>
    public static string Tx(string t) => t switch
    {
        "admin_credit" => "Credit added by admin",
        "admin_debit" => "Credit removed by admin",
        "payment_credit" => "Payment approved",
        "usage_debit" => "AI usage",
        "refund_credit" => "Refund",
        "payment_reversal" => "Payment refunded",
        "bonus_credit" => "Welcome bonus",
        "referral_credit" => "Referral reward",
        _ => t.Replace('_', ' ')
    };

    public static string Order(string s) => s switch
    {
        "awaiting_payment" => "Waiting for your payment",
        "payment_submitted" => "Payment sent, waiting for check",
        "under_review" => "Being checked",
        "approved" => "Approved — credits added",
        "rejected" => "Rejected",
        "refunded" => "Refunded",
        "cancelled" => "Cancelled",
        _ => s.Replace('_', ' ')
    };

    /// <summary>
    /// The six severity codes that Severity labels, from critical first to pass last.
    /// </summary>
    public static readonly string[] SeverityOrder = ["critical", "warning", "notice", "not_accessible", "info", "pass"];
}
