/*
 * Lists print jobs with optional filters and paging, shows up to 50 held jobs regardless of
 * filters, and records approve or reject decisions for held jobs. The GET handler narrows the jobs
 * query by a user-name substring, a decision name and a single day, counts the matches, then loads
 * one page, newest first. The POST handler leaves the job row unchanged, queues an unapplied
 * LocalJobDecision keyed by printer and spooler job id, and redirects back.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb.Pages.Jobs;

public class IndexModel : PageModel
{
    private readonly WebDbContext _db;

    public IndexModel(WebDbContext db)
    {
        _db = db;
    }

    public List<PrintJob> Jobs { get; set; } = [];
    public List<PrintJob> HeldJobs { get; set; } = [];
    public List<string> PrinterNames { get; set; } = [];
    public int TotalCount { get; set; }
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    /// <summary>
    /// Rounds up, so 101 jobs at 50 per page gives 3 pages, and 0 jobs gives 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
    public string? UserFilter { get; set; }
    public string? DecisionFilter { get; set; }
    public string? DateFilter { get; set; }

    public async Task OnGetAsync(string? user, string? decision, string? date, [FromQuery] int page = 1)
    {
        UserFilter = user;
        DecisionFilter = decision;
        DateFilter = date;
        // Only the lower bound is clamped; a page past the last one yields an empty Jobs list.
        CurrentPage = Math.Max(1, page);

        var query = _db.PrintJobs.AsQueryable();
        if (!string.IsNullOrWhiteSpace(user))
            query = query.Where(j => j.UserName.Contains(user));
        // An unparseable decision name drops this filter instead of matching nothing.
        if (!string.IsNullOrWhiteSpace(decision) && Enum.TryParse<PrintDecision>(decision, out var d))
            query = query.Where(j => j.Decision == d);
        // Matches the 24 hours from the parsed value, which is midnight for a date-only string.
        if (!string.IsNullOrWhiteSpace(date) && DateTime.TryParse(date, out var dt))
            query = query.Where(j => j.ReceivedAt >= dt && j.ReceivedAt < dt.AddDays(1));

        // Counted before Skip/Take so TotalPages covers every match, not just this page.
        TotalCount = await query.CountAsync();
        Jobs = await query.OrderByDescending(j => j.ReceivedAt)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        HeldJobs = await _db.PrintJobs
            .Where(j => j.Decision == PrintDecision.Hold)
            .OrderByDescending(j => j.ReceivedAt)
            .Take(50)
            .ToListAsync();

        // Active configured printers, falling back to the printers of held jobs when none.
        PrinterNames = await _db.ConfiguredPrinters
            .Where(p => p.IsActive)
            .Select(p => p.Name)
            .OrderBy(n => n)
            .ToListAsync();
        if (PrinterNames.Count == 0)
        {
            // Duplicate printer names differing only in case collapse to the first one seen.
            PrinterNames = HeldJobs.Select(j => j.PrinterName)
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList();
        }
    }

    public async Task<IActionResult> OnPostDecideAsync(int jobId, string action, string? targetPrinter)
    {
        var job = await _db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Only jobs still on hold can be decided; unknown or already decided jobs redirect with no
        // change.
        if (job is null || job.Decision != PrintDecision.Hold)
            return RedirectToPage();

        // Anything but "approve", in any letter case, including null, counts as reject.
        var act = string.Equals(action, "approve", StringComparison.OrdinalIgnoreCase) ? "approve" : "reject";
        _db.LocalJobDecisions.Add(new LocalJobDecision
        {
            PrinterName = job.PrinterName,
            SpoolerJobId = job.SpoolerJobId,
            Action = act,
            TargetPrinter = act == "approve" && !string.IsNullOrWhiteSpace(targetPrinter)
                ? targetPrinter.Trim()
                : null,
            CreatedAt = DateTime.UtcNow,
            Applied = false
        });
        await _db.SaveChangesAsync();
        return RedirectToPage();
    }
}
