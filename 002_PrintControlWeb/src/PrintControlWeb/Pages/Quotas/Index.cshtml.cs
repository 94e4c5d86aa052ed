/*
 * Lists user quotas sorted by user name, optionally filtered by a search term taken from the query
 * string. Two post handlers either flip a quota's blocked flag or set its used pages to zero. Both
 * handlers ignore ids they cannot find and redirect back, which reruns the GET listing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb.Pages.Quotas;

public class IndexModel : PageModel
{
    private readonly WebDbContext _db;

    public IndexModel(WebDbContext db) => _db = db;

    public List<UserQuota> Quotas { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    public async Task OnGetAsync()
    {
        var query = _db.UserQuotas.AsQueryable();

        // A null, empty or whitespace-only search shows all quotas; otherwise only names
        // containing the term are kept.
        if (!string.IsNullOrWhiteSpace(Search))
            query = query.Where(q => q.UserName.Contains(Search));

        Quotas = await query.OrderBy(q => q.UserName).ToListAsync();
    }

    public async Task<IActionResult> OnPostToggleBlockAsync(int id)
    {
        var quota = await _db.UserQuotas.FindAsync(id);
        if (quota is not null)
        {
            quota.IsBlocked = !quota.IsBlocked;
            await _db.SaveChangesAsync();
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostResetAsync(int id)
    {
        var quota = await _db.UserQuotas.FindAsync(id);
        if (quota is not null)
        {
            quota.UsedPages = 0;
            await _db.SaveChangesAsync();
        }
        return RedirectToPage();
    }
}
