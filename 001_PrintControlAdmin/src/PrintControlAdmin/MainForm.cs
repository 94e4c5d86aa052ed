/*
 * Main admin window that lists user print quotas from a local database and offers Add and Edit
 * buttons. Both buttons open EditQuotaDialog and write its result back. Every action opens its own
 * short-lived AdminDbContext on the same path, and the list is rebuilt from the database after
 * each save. The constructor ensures the schema before the first read. Arabic is the default and
 * switches on mirrored right-to-left layout and Arabic captions.
 */
using PrintControlWeb.Models;

namespace PrintControlAdmin;

public class MainForm : Form
{
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly string _dbPath;
    private readonly bool _arabic;

    /// <summary>
    /// The public constructor locates the database through DbLocator and discards its out value.
    /// </summary>
    public MainForm(bool arabic = true) : this(DbLocator.Resolve(out _), arabic) { }

    internal MainForm(string dbPath, bool arabic = true)
    {
        _dbPath = dbPath;
        _arabic = arabic;
        // Sizes are scaled by horizontal DPI over 96, so at 144 DPI the 760×460 client area
        // becomes 1140×690.
        float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f;

        Text = arabic ? "PrintControl — حصص الطباعة" : "PrintControl — Print quotas";
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size((int)(760 * scale), (int)(460 * scale));
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = arabic;

        foreach (var column in arabic
                     ? new[] { "اسم المستخدم", "الصفحات المسموحة", "الصفحات المستخدمة", "المتبقية", "نهاية الفترة", "الحالة" }
                     : new[] { "Username", "Allowed pages", "Used pages", "Remaining", "Period end", "Status" })
            _list.Columns.Add(column, (int)(120 * scale));

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding((int)(8 * scale)), BackColor = Brand.Paper };
        var btnAdd = Brand.MakeButton(arabic ? "إضافة" : "Add", ButtonKind.Primary, scale);
        var btnEdit = Brand.MakeButton(arabic ? "تعديل" : "Edit", ButtonKind.Secondary, scale);
        btnAdd.Click += (_, _) => EditQuota(null);
        // Edit does nothing unless exactly one row is selected. Each row's Tag holds the UserQuota
        // it was built from.
        btnEdit.Click += (_, _) => { if (_list.SelectedItems.Count == 1) EditQuota((UserQuota)_list.SelectedItems[0].Tag); };
        buttons.Controls.Add(btnAdd);
        buttons.Controls.Add(btnEdit);

        Controls.Add(_list);
        Controls.Add(buttons);

        using (var db = new AdminDbContext(_dbPath)) db.EnsureSchema();
        RefreshList();
    }

    private void EditQuota(UserQuota? existing)
    {
        using var dialog = new EditQuotaDialog(existing, _arabic);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        using (var db = new AdminDbContext(_dbPath))
        {
            // A null existing means Add, so the dialog's result is inserted. Otherwise the result
            // is passed to Update in this fresh context.
            if (existing == null) db.UserQuotas.Add(dialog.Result);
            else db.UserQuotas.Update(dialog.Result);
            db.SaveChanges();
        }
        RefreshList();
    }

    private void RefreshList()
    {
        using var db = new AdminDbContext(_dbPath);
        // BeginUpdate and EndUpdate stop a redraw for every added row. Rows are ordered by user
        // name.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var q in db.UserQuotas.OrderBy(q => q.UserName).ToList())
        {
            _list.Items.Add(new ListViewItem(new[]
            {
                q.UserName, q.AllowedPages.ToString(), q.UsedPages.ToString(), q.RemainingPages.ToString(),
                q.PeriodEnd.ToShortDateString(), q.IsBlocked ? (_arabic ? "محظور" : "Blocked") : (_arabic ? "نشط" : "Active")
            }) { Tag = q });
        }
        _list.EndUpdate();
    }
}
