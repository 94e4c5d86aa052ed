/*
 * Drives the admin WinForms app end to end on a temporary SQLite file unique to each test. Each
 * test builds a MainForm on that path, clicks one of its buttons through Click, fills in the
 * EditQuotaDialog that opens by finding its controls with All, and saves. A separate
 * AdminDbContext then reads back what was stored. Click works because the button's click runs a
 * nested message loop while the window it opens is showing, and inside that loop the timer's ticks
 * find the new window and hand it to the test.
 */
using System.IO;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using PrintControl.Security;
using PrintControlWeb.Models;

namespace PrintControlAdmin.Tests;

// The admin's jobs through MainForm and EditQuotaDialog as Program.Main joins them, on a temporary DB.
public sealed class AdminJobTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance, and xUnit builds a new instance for each test, so no test sees
    /// another's rows.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), "pc-admin-" + Guid.NewGuid().ToString("N") + ".db");

    /// <summary>
    /// Prepares the encrypted database file before any MainForm or AdminDbContext opens it.
    /// </summary>
    public AdminJobTests() => SqliteCipher.Initialize(_db);

    public void Dispose()
    {
        // The trailing "*" also deletes files that start with the database's name, such as
        // SQLite's journal or WAL companions.
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_db) + "*")) File.Delete(f);
    }

    [Fact]
    public void Add_saves_the_new_quota_and_lists_it()
    {
        using var form = new MainForm(_db);
        Click(form, "إضافة", f =>
        {
            var d = (EditQuotaDialog)f;
            // The username box is the TextBox placed directly in a TableLayoutPanel. The
            // surrounding spaces check that the dialog trims the name: the stored value must be
            // "CORP\amal".
            All<TextBox>(d).First(t => t.Parent is TableLayoutPanel).Text = "  CORP\\amal ";
            // The first NumericUpDown is the allowed pages. Used pages are left alone and so must
            // be stored as 0.
            All<NumericUpDown>(d)[0].Value = 300;
            Button(d, "حفظ").PerformClick();
        });

        using var db = new AdminDbContext(_db);
        var q = db.UserQuotas.Single();
        Assert.Equal(("CORP\\amal", 300, 0, false), (q.UserName, q.AllowedPages, q.UsedPages, q.IsBlocked));
        Assert.Equal("CORP\\amal", All<ListView>(form)[0].Items[0].Text);
    }

    [Fact]
    public void Edit_changes_pages_period_end_and_blocked_of_the_selected_row()
    {
        using (var db = new AdminDbContext(_db))
        {
            db.EnsureSchema();
            // No form has opened this file yet, so the schema is created here before the row is
            // seeded.
            db.UserQuotas.Add(new UserQuota { UserName = "CORP\\omar", AllowedPages = 100, UsedPages = 10, PeriodEnd = new DateTime(2030, 1, 1) });
            db.SaveChanges();
        }
        using var form = new MainForm(_db);
        // Edit acts on the selected row, so a row must be selected before the button is clicked.
        All<ListView>(form)[0].Items[0].Selected = true;
        Click(form, "تعديل", f =>
        {
            var d = (EditQuotaDialog)f;
            All<NumericUpDown>(d)[0].Value = 500;
            // The second NumericUpDown is the used pages.
            All<NumericUpDown>(d)[1].Value = 450;
            All<DateTimePicker>(d)[0].Value = new DateTime(2031, 6, 30);
            All<CheckBox>(d)[0].Checked = true;
            Button(d, "حفظ").PerformClick();
        });

        using var check = new AdminDbContext(_db);
        var q = check.UserQuotas.Single();
        // Only PeriodEnd.Date is compared, so any time of day the picker adds does not matter.
        Assert.Equal(("CORP\\omar", 500, 450, new DateTime(2031, 6, 30), true),
            (q.UserName, q.AllowedPages, q.UsedPages, q.PeriodEnd.Date, q.IsBlocked));
    }

    [Fact]
    public void Add_with_an_empty_username_warns_keeps_the_dialog_open_and_saves_nothing()
    {
        string? warning = null;
        bool dialogOpen = false;
        using var form = new MainForm(_db);
        Click(form, "إضافة", f =>
        {
            // When saving is refused, the window that opens is not the dialog but the warning box.
            // Its text is read from the private field msgbox_text, and the box is closed so that
            // control returns to the dialog.
            if (f is not EditQuotaDialog d)
            {
                warning = (string?)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
                f.Close();
                return;
            }
            Button(d, "حفظ").PerformClick();
            // Queued with BeginInvoke, so it runs after the refused save and its warning box have
            // been handled. If the dialog is still visible, the refusal kept it open; Cancel then
            // closes it so that Click can return.
            form.BeginInvoke(new Action(() => { if (dialogOpen = d.Visible) Button(d, "إلغاء").PerformClick(); }));
        });

        Assert.Equal("اسم المستخدم مطلوب.", warning);
        Assert.True(dialogOpen);
        using var db = new AdminDbContext(_db);
        Assert.Empty(db.UserQuotas);
    }

    [Fact]
    public void Licences_table_made_by_the_admin_takes_the_row_the_web_and_service_insert()
    {
        using (var db = new AdminDbContext(_db)) db.EnsureSchema();
        using var check = new AdminDbContext(_db);
        // The web's and the service's EF models leave these five columns to the table's defaults when they insert a licence.
        check.Database.ExecuteSqlRaw("INSERT INTO Licenses (LicenseKey, ActivatedAt, IsActive, TenantId, SitePageLimit, SitePagesUsed, SiteName, " +
            "CloudEndpoint, QuotaMode, FindMeMode, AgentToken, OfflineMode, MaxOfflineHours, PathLockMode) " +
            "VALUES ('K', '2026-01-01 00:00:00', 1, '', 0, 0, '', '', 'perUser', 'unknown', '', 'hold', 72, 'observe')");
        var l = check.Licenses.Single();
        // These five columns were left out of the INSERT, so their values come from the defaults
        // of the table the admin created.
        Assert.Equal((false, false, false, true, true), (l.CloudOnline, l.AuthRevoked, l.RequirePresence, l.SpatEnabled, l.SecureSmb));
    }

    // Shows the form, clicks its button and hands each window that opens meanwhile to onOpen once
    // (a form left open after 20 s is closed so that a broken job fails instead of hanging).
    private static void Click(Form form, string button, Action<Form> onOpen)
    {
        // The main form starts in seen, so it is never passed to onOpen.
        var seen = new HashSet<Form> { form };
        Exception? error = null;
        // The deadline makes a test that never closes its dialog fail instead of blocking the run.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a copy, because closing a form inside the loop changes
            // Application.OpenForms.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                if (DateTime.UtcNow > deadline && f != form) f.Close();
                else if (seen.Add(f)) f.BeginInvoke(new Action(() => { try { onOpen(f); } catch (Exception e) { error = e; } }));
            }
        };
        form.Show();
        timer.Start();
        Button(form, button).PerformClick();
        // Only reached once PerformClick returns, which happens after the windows it opened have
        // closed, so any error from onOpen is raised here.
        if (error != null) throw error;
    }

    private static Button Button(Control root, string text) => All<Button>(root).Single(b => b.Text == text);

    private static List<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToList();
}
