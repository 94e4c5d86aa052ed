/*
 * Holds QuotaEngine's decisions for unknown users (default Hold) and over-quota jobs (default
 * Block).
 */
using PrintControlService.Core.Models;

namespace PrintControlService.Quota;

public class QuotaOptions
{
    public PrintDecision UnknownUserPolicy { get; set; } = PrintDecision.Hold;

    public PrintDecision OveragePolicy { get; set; } = PrintDecision.Block;
}
