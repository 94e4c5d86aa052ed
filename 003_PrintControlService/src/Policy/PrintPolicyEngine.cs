/*
 * Holds one cloud-issued rule pack in static state and checks print jobs against it.
 * UpdateFromCloud swaps version, mode and rules JSON under a lock. Evaluate takes a copy of these,
 * parses the JSON on every call, tests each enabled rule's conditions against job fields, and
 * combines the actions of matching rules into a PolicyResult. Apply then turns that result into
 * job changes and a PrintDecision, and in shadow mode only logs what it would do. Malformed or
 * non-array JSON gives an empty result, which Apply returns unchanged.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;

namespace PrintControlService.Policy;

/// <summary>
/// Client-side Print Policy evaluation (Shadow + Enforce).
/// Matched rules run by descending priority; a rule with "stop" ends evaluation once a terminal is set.
/// </summary>
public static class PrintPolicyEngine
{
    /// <summary>
    /// Guards the three fields below so a reader never pairs a version from one update with rules
    /// from another.
    /// </summary>
    private static readonly object Gate = new();
    private static int _version;
    private static string _json = "[]";
    private static string _mode = "enforce";

    public static void UpdateFromCloud(int version, string mode, string rulesJson)
    {
        lock (Gate)
        {
            _version = version;
            // Any mode other than "shadow" in any case, including null, is stored as enforce.
            _mode = string.Equals(mode, "shadow", StringComparison.OrdinalIgnoreCase) ? "shadow" : "enforce";
            // Blank rules fall back to an empty array, which matches nothing.
            _json = string.IsNullOrWhiteSpace(rulesJson) ? "[]" : rulesJson;
        }
    }

    public static PolicyResult Evaluate(PrintJob job)
    {
        string json;
        string mode;
        int version;
        // Only the copy happens under the lock; parsing and matching run outside it.
        lock (Gate)
        {
            json = _json;
            mode = _mode;
            version = _version;
        }

        var result = new PolicyResult { Mode = mode, PackVersion = version };
        List<JsonElement> rules;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            rules = doc.RootElement.EnumerateArray().Select(r => r.Clone()).ToList(); // outlive the document
        }
        catch
        {
            // A parse failure returns the empty result with mode and version set, and Apply then
            // leaves the job alone.
            return result;
        }

        // Keys are the field names conditions can reference, looked up case-insensitively; values
        // keep their CLR types, which decides whether Eq and Num compare them as bools, numbers or
        // strings.
        var ctx = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["userName"] = job.UserName,
            ["printerName"] = job.PrinterName,
            ["pages"] = job.PageCount,
            ["color"] = job.IsColor,
            ["duplex"] = job.IsDuplex,
            ["jobName"] = job.DocumentName,
        };

        var matched = new List<(int Priority, string Id, JsonElement Rule)>();
        foreach (var rule in rules)
        {
            // Only an explicit false disables a rule; a missing or non-boolean enabled property
            // leaves it active.
            if (rule.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False)
                continue;
            if (!Matches(rule, ctx))
                continue;
            string id = rule.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            // A missing or non-integer priority counts as 0.
            int pri = rule.TryGetProperty("priority", out var pEl) && pEl.TryGetInt32(out var parsedPriority) ? parsedPriority : 0;
            matched.Add((pri, id, rule));
        }

        // Higher priority first, with ties ordered by ordinal id so the order is stable:
        // priorities 5 "b", 5 "a", 10 "c" sort as c, a, b.
        matched.Sort((a, b) => b.Priority != a.Priority ? b.Priority.CompareTo(a.Priority) : string.CompareOrdinal(a.Id, b.Id));
        foreach (var (_, id, rule) in matched)
        {
            // Every matched id is recorded, even for a rule that has no then array.
            result.MatchedRuleIds.Add(id);
            if (!rule.TryGetProperty("then", out var thens) || thens.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var then in thens.EnumerateArray())
            {
                string? action = then.TryGetProperty("action", out var a) ? a.GetString() : null;
                switch (action)
                {
                    case "reject":
                        // Reject replaces any earlier terminal, including a routeFindMe set by a
                        // higher-priority rule.
                        result.Terminal = "reject";
                        break;
                    case "routeFindMe":
                        // routeFindMe only fills an empty terminal, so an earlier reject stays.
                        if (result.Terminal is null)
                            result.Terminal = "routeFindMe";
                        break;
                    case "forceDuplex":
                        result.ForceDuplex = true;
                        break;
                    case "forceBw":
                        result.ForceBw = true;
                        break;
                    case "watermark":
                        result.WatermarkEnabled = true;
                        // Without a template property the default template is used; a later
                        // watermark action replaces the text set by an earlier one.
                        result.WatermarkText = then.TryGetProperty("template", out var t)
                            ? t.GetString()
                            : WatermarkOverlay.DefaultTemplate;
                        break;
                }
            }

            bool stop = rule.TryGetProperty("stop", out var sp) && sp.ValueKind == JsonValueKind.True;
            // stop only halts once some rule, this one or an earlier one, has set a terminal;
            // otherwise lower-priority rules still run.
            if (stop && result.Terminal is not null)
                break;
        }

        return result;
    }

    /// <summary>Apply terminals + transforms to the job in Enforce mode; Shadow mode only logs and records the watermark intent.</summary>
    public static PrintDecision Apply(
        PrintDecision decision,
        PrintJob job,
        PolicyResult policy,
        ILogger logger)
    {
        // No matched rules leaves both the decision and the job untouched.
        if (policy.MatchedRuleIds.Count == 0)
            return decision;

        // Pack version and matched ids are written to the job in both modes.
        job.PolicyPackVersion = policy.PackVersion;
        job.PolicyMatchedRules = string.Join(',', policy.MatchedRuleIds);

        bool shadow = string.Equals(policy.Mode, "shadow", StringComparison.OrdinalIgnoreCase);
        // Shadow mode changes no duplex, color or decision, but still records the watermark on the
        // job.
        if (shadow)
        {
            logger.LogInformation(
                "PrintPolicy shadow v{Ver}: would apply [{Rules}] duplex={Duplex} bw={Bw} terminal={Term} wm={Wm} for {User}/{Printer}",
                policy.PackVersion,
                string.Join(",", policy.MatchedRuleIds),
                policy.ForceDuplex,
                policy.ForceBw,
                policy.Terminal,
                policy.WatermarkEnabled,
                job.UserName,
                job.PrinterName);

            if (policy.WatermarkEnabled)
                WatermarkOverlay.ApplyIntent(job, policy.WatermarkText, logger);
            return decision;
        }

        // Transforms and the watermark apply even when the incoming decision is not Allow.
        if (policy.ForceDuplex)
            job.IsDuplex = true;
        if (policy.ForceBw)
            job.IsColor = false;

        if (policy.WatermarkEnabled)
            WatermarkOverlay.ApplyIntent(job, policy.WatermarkText, logger);

        // Terminals only replace an Allow; a Block or Hold from the caller stands.
        if (decision != PrintDecision.Allow)
            return decision;

        if (policy.Terminal == "reject")
        {
            logger.LogWarning("PrintPolicy reject [{Rules}] for {User} on {Printer}",
                string.Join(",", policy.MatchedRuleIds), job.UserName, job.PrinterName);
            return PrintDecision.Block;
        }

        if (policy.Terminal == "routeFindMe")
        {
            logger.LogInformation("PrintPolicy routeFindMe [{Rules}] for {User} on {Printer}",
                string.Join(",", policy.MatchedRuleIds), job.UserName, job.PrinterName);
            return PrintDecision.Hold;
        }

        if (policy.ForceDuplex || policy.ForceBw)
        {
            logger.LogInformation("PrintPolicy transform [{Rules}] duplex={D} bw={B} for {User} on {Printer}",
                string.Join(",", policy.MatchedRuleIds), policy.ForceDuplex, policy.ForceBw,
                job.UserName, job.PrinterName);
        }

        return decision;
    }

    // ── Minimal rule DSL ──────────

    private static bool Matches(JsonElement rule, Dictionary<string, object?> ctx)
    {
        // A rule without when matches every job.
        if (!rule.TryGetProperty("when", out var when))
            return true;

        // Every condition in all must hold; an empty all array passes.
        if (when.TryGetProperty("all", out var all) && all.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in all.EnumerateArray())
            {
                if (!Cond(c, ctx))
                    return false;
            }
        }

        // At least one condition in any must hold, so an empty any array fails the rule.
        if (when.TryGetProperty("any", out var any) && any.ValueKind == JsonValueKind.Array)
        {
            bool ok = false;
            foreach (var c in any.EnumerateArray())
            {
                if (Cond(c, ctx))
                {
                    ok = true;
                    break;
                }
            }

            if (!ok)
                return false;
        }

        return true;
    }

    private static bool Cond(JsonElement c, Dictionary<string, object?> ctx)
    {
        string field = c.TryGetProperty("field", out var f) ? f.GetString() ?? "" : "";
        string op = c.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        // An unknown or missing field leaves left null.
        ctx.TryGetValue(field, out var left);
        // A condition without a value never matches, even for neq or notIn.
        if (!c.TryGetProperty("value", out var value))
            return false;

        // For example, field pages, op gte, value 10 with PageCount 12 gives 12 >= 10, true; an
        // unknown op is false.
        return op switch
        {
            "eq" => Eq(left, value),
            "neq" => !Eq(left, value),
            "gte" => Num(left) >= Num(value),
            "gt" => Num(left) > Num(value),
            "lte" => Num(left) <= Num(value),
            "lt" => Num(left) < Num(value),
            "in" => value.ValueKind == JsonValueKind.Array && value.EnumerateArray().Any(v => Eq(left, v)),
            "notIn" => value.ValueKind == JsonValueKind.Array && !value.EnumerateArray().Any(v => Eq(left, v)),
            "contains" => (left?.ToString() ?? "").Contains(value.ToString() ?? "", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private static bool Eq(object? left, JsonElement right)
    {
        // A bool field compares as a bool only against JSON true or false; against a string it
        // falls through to the string comparison, so "true" matches true.
        if (left is bool b && (right.ValueKind == JsonValueKind.True || right.ValueKind == JsonValueKind.False))
            return b == right.GetBoolean();
        // Numeric fields match within 0.0001, so 3 equals 3.0.
        if (left is int or long or double or float)
            return Math.Abs(Num(left) - Num(right)) < 0.0001;
        // Any other field compares case-insensitively as text; a null field equals nothing that
        // has text.
        return string.Equals(left?.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static double Num(object? v) => v switch
    {
        int i => i,
        long l => l,
        double d => d,
        float f => f,
        JsonElement el when el.TryGetDouble(out var d) => d,
        _ => double.TryParse(v?.ToString(), out var p) ? p : 0,
    };

    private static double Num(JsonElement el) => el.TryGetDouble(out var d) ? d : 0;
}

/// <summary>
/// Outcome of Evaluate: Terminal is null, "reject" or "routeFindMe", and MatchedRuleIds lists ids
/// in evaluation order, with "" for rules without an id.
/// </summary>
public sealed class PolicyResult
{
    public string Mode { get; set; } = "enforce";
    public int PackVersion { get; set; }
    public List<string> MatchedRuleIds { get; } = new();
    public string? Terminal { get; set; }
    public bool ForceDuplex { get; set; }
    public bool ForceBw { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
}
