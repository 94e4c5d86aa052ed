/*
 * Creates or edits one user quota record. GET with id 0 prepares a blank quota whose period ends
 * one month from today; any other id loads that record by key, or returns 404 if it is absent.
 * POST inserts the bound quota when its Id is 0; otherwise it copies the editable fields onto the
 * stored record. Either way it stamps LastSyncedAt with the current UTC time, saves, and redirects
 * to the list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb.Pages.Quotas;

public class EditModel : PageModel
{
    private readonly WebDbContext _db;

    public EditModel(WebDbContext db) => _db = db;

    [BindProperty]
    public UserQuota Quota { get; set; } = new();

    public bool IsNew { get; set; }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        if (id == 0)
        {
            IsNew = true;
            Quota = new UserQuota { PeriodEnd = DateTime.Today.AddMonths(1) };
            return Page();
        }

        var quota = await _db.UserQuotas.FindAsync(id);
        if (quota is null) return NotFound();
        Quota = quota;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid) return Page();

        if (Quota.Id == 0)
        {
            Quota.LastSyncedAt = DateTime.UtcNow;
            _db.UserQuotas.Add(Quota);
        }
        else
        {
            // The form values are copied onto the tracked entity, so only the six listed columns
            // change and every other stored value stays as loaded.
            var existing = await _db.UserQuotas.FindAsync(Quota.Id);
            if (existing is null) return NotFound();

            existing.UserName = Quota.UserName;
            existing.AllowedPages = Quota.AllowedPages;
            existing.UsedPages = Quota.UsedPages;
            existing.PeriodEnd = Quota.PeriodEnd;
            existing.IsBlocked = Quota.IsBlocked;
            existing.IsKnownUser = Quota.IsKnownUser;
            existing.LastSyncedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync();
        return RedirectToPage("Index");
    }
}
