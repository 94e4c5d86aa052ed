/*
 * Tests PrintPolicyEngine, which keeps the cloud's rule pack in static state. Each test loads a
 * pack with UpdateFromCloud and evaluates or applies it to a job, and Dispose resets the engine to
 * an empty enforce pack. Rules match on all/any conditions, run in priority order and may stop
 * evaluation. Their actions either decide the job (reject, routeFindMe) or change it (duplex,
 * black and white, watermark). In shadow mode, matches are recorded without being applied.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PrintControlService.Core.Models;
using PrintControlService.Policy;

namespace PrintControlService.Tests;

public class PolicyTests : IDisposable
{
    /// <summary>
    /// The engine's state is static, so it is reset after each test so that the next test does not
    /// start with the last one's pack.
    /// </summary>
    public void Dispose() => PrintPolicyEngine.UpdateFromCloud(0, "enforce", "[]");

    private static PrintJob Job(int pages = 12, bool color = true, string user = "alice") =>
        new() { UserName = user, PrinterName = "Office", DocumentName = "Report.pdf", PageCount = pages, IsColor = color };

    private static (PrintDecision, PrintJob) Run(string mode, string rules, PrintJob job)
    {
        // Version 7 should come back as job.PolicyPackVersion.
        PrintPolicyEngine.UpdateFromCloud(7, mode, rules);
        // Apply starts from Allow and returns the final decision, changing the job in place.
        return (PrintPolicyEngine.Apply(PrintDecision.Allow, job, PrintPolicyEngine.Evaluate(job), NullLogger.Instance), job);
    }

    [Fact]
    public void Conditions_AllAndAny_MustMatch_DisabledRulesSkipped()
    {
        // The first rule matches Job() with all conditions met (12 pages, colour) and one any
        // condition met ("alice" against "ALICE", case aside). The disabled rule "off" must never
        // appear among the matches.
        const string rules = """
            [{"id":"big-colour","when":{"all":[{"field":"pages","op":"gte","value":10},{"field":"color","op":"eq","value":true}],
                                         "any":[{"field":"userName","op":"in","value":["ALICE","bob"]},{"field":"jobName","op":"contains","value":"invoice"}]},
              "then":[{"action":"reject"}]},
             {"id":"off","enabled":false,"then":[{"action":"reject"}]}]
            """;
        Assert.Equal("big-colour", Assert.Single(Evaluate(rules, Job()).MatchedRuleIds));
        // Each of these three jobs breaks exactly one condition, so nothing matches.
        Assert.Empty(Evaluate(rules, Job(pages: 9)).MatchedRuleIds);
        Assert.Empty(Evaluate(rules, Job(color: false)).MatchedRuleIds);
        Assert.Empty(Evaluate(rules, Job(user: "carol")).MatchedRuleIds);
    }

    private static PolicyResult Evaluate(string rules, PrintJob job)
    {
        PrintPolicyEngine.UpdateFromCloud(1, "enforce", rules);
        return PrintPolicyEngine.Evaluate(job);
    }

    [Fact]
    public void Priority_OrdersRules_StopEndsAfterATerminal_RejectBeatsRouteFindMe()
    {
        const string rules = """
            [{"id":"low","priority":1,"then":[{"action":"routeFindMe"}]},
             {"id":"high","priority":9,"then":[{"action":"reject"}]}]
            """;
        // The higher priority runs first. "reject" is the terminal action, winning over
        // "routeFindMe".
        var all = Evaluate(rules, Job());
        Assert.Equal(new[] { "high", "low" }, all.MatchedRuleIds);
        Assert.Equal("reject", all.Terminal);

        // Adding "stop":true to the high rule ends evaluation after it, so "low" is never reached.
        var stopped = Evaluate(rules.Replace("\"priority\":9,", "\"priority\":9,\"stop\":true,"), Job());
        Assert.Equal(new[] { "high" }, stopped.MatchedRuleIds);
    }

    [Fact]
    public void Enforce_AppliesTerminalsAndTransforms_Shadow_OnlyRecords()
    {
        // The watermark template's {user} and {printer} are filled from the job: "alice@Office".
        const string transforms = """[{"id":"t","then":[{"action":"forceDuplex"},{"action":"forceBw"},{"action":"watermark","template":"{user}@{printer}"}]}]""";
        var (decision, job) = Run("enforce", transforms, Job());
        Assert.Equal(PrintDecision.Allow, decision);
        Assert.True(job.IsDuplex);
        Assert.False(job.IsColor);
        Assert.Equal("alice@Office", job.WatermarkText);
        Assert.Equal(7, job.PolicyPackVersion);
        Assert.Equal("t", job.PolicyMatchedRules);

        (decision, job) = Run("shadow", transforms.Replace("forceDuplex", "reject"), Job());
        Assert.Equal(PrintDecision.Allow, decision);
        Assert.True(job.IsColor);
        Assert.True(job.WatermarkEnabled);

        // In enforce mode, reject becomes Block and routeFindMe becomes Hold.
        Assert.Equal(PrintDecision.Block, Run("enforce", """[{"id":"r","then":[{"action":"reject"}]}]""", Job()).Item1);
        Assert.Equal(PrintDecision.Hold, Run("enforce", """[{"id":"f","then":[{"action":"routeFindMe"}]}]""", Job()).Item1);
    }
}
