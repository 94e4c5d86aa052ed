using System;
using System.IO;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb;

/// <summary>
/// Blocks the whole web app (all pages except Index, Error, Privacy and static assets)
/// until a license has been activated — no feature works without one.
/// </summary>
public sealed class RequireLicenseFilter : IAsyncPageFilter
{
    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // The path is trimmed and lowercased, so "/Index/" becomes "/index" and "/" becomes "".
        var path = (context.HttpContext.Request.Path.Value ?? "/").TrimEnd('/').ToLowerInvariant();
        // Always reachable: the Index, Error and Privacy pages, and static assets
        // (CSS/JS/brand logos) so the unlicensed cover screen still loads styled.
        if (path is "" or "/" or "/index" or "/error" or "/privacy"
            || path.StartsWith("/css", StringComparison.Ordinal) || path.StartsWith("/js", StringComparison.Ordinal)
            || path.StartsWith("/lib", StringComparison.Ordinal) || path.StartsWith("/brand", StringComparison.Ordinal))
        {
            await next();
            return;
        }

        bool licensed;
        try
        {
            var db = context.HttpContext.RequestServices.GetRequiredService<WebDbContext>();
            // Only the most recently activated license row decides access; older rows are ignored.
            var license = await db.Licenses.AsNoTracking().OrderByDescending(l => l.ActivatedAt).FirstOrDefaultAsync();
            licensed = license != null && license.IsActive && !license.AuthRevoked && !string.IsNullOrWhiteSpace(license.LicenseKey);
        }
        catch (Exception)
        {
            // Any database error counts as unlicensed, so the filter fails closed.
            licensed = false;
        }
        if (licensed) { await next(); return; }

        // Not licensed: redirect to the Index page with a notice to activate.
        var arabic = Ui.IsArabic(context.HttpContext.Request);
        var msg = Ui.T(arabic, "يجب تفعيل الترخيص أولاً من صفحة التفعيل. لن تعمل أي خاصية بدون رخصة نشطة.",
                              "Activate a license on the Activation page first. No features work without an active license.");
        // TempData is set only for PageModel handlers. If that fails, the redirect still happens.
        try { if (context.HandlerInstance is Microsoft.AspNetCore.Mvc.RazorPages.PageModel pm) pm.TempData["Error"] = msg; } catch { }
        // Setting Result without calling next() skips the page handler.
        context.Result = new Microsoft.AspNetCore.Mvc.RedirectToPageResult("/Index");
    }
}
