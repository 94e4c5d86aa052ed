/*
 * Modal form for adding a print quota or editing an existing one. The arabic flag switches labels
 * between Arabic and English and turns on right-to-left layout. The constructor builds a header, a
 * five-row grid of labels and inputs, and a Save/Cancel footer, all sized by the screen DPI. With
 * an existing quota, the user name is shown read-only and the other fields start from its values.
 * Save checks the name and fills Result, which the caller reads after the dialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrintControlWeb.Models;

namespace PrintControlAdmin;

public class EditQuotaDialog : Form
{
    private readonly TextBox _txtUserName            = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Both page fields allow 0 to 9,999,999, so their values fit in int when cast on save.
    /// </summary>
    private readonly NumericUpDown _nudAllowedPages  = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = 9999999, ThousandsSeparator = true };
    private readonly NumericUpDown _nudUsedPages     = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = 9999999, ThousandsSeparator = true };
    private readonly DateTimePicker _dtpPeriodEnd    = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, Format = DateTimePickerFormat.Short };
    private readonly CheckBox _chkBlocked            = new() { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Brand.Danger };
    private readonly bool _arabic;

    /// <summary>
    /// Starts as an empty quota and is replaced only when Save passes validation.
    /// </summary>
    public UserQuota Result { get; private set; } = new();

    public EditQuotaDialog(UserQuota? existing = null, bool arabic = true)
    {
        _arabic = arabic;
        _chkBlocked.Text = arabic ? "محظور" : "Blocked";
        // scale is the DPI relative to 96. At 144 DPI it is 1.5, so S(480) gives 720 pixels.
        float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        int S(int v) => (int)Math.Round(v * scale);

        Text = existing == null ? (arabic ? "إضافة مستخدم" : "Add User") : (arabic ? "تعديل الحصة" : "Edit Quota");
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(S(480), S(420));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        // RightToLeftLayout mirrors the form for Arabic, on top of right-to-left text.
        RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = arabic;
        // A missing asset or an icon that fails to load leaves the default icon.
        string iconPath = Brand.Asset("setup.ico");
        if (iconPath != null)
        {
            try { Icon = new Icon(iconPath); } catch { }
        }

        var header = new BrandHeader
        {
            Dock = DockStyle.Top,
            Height = S(72),
            ShowWordmark = false,
            MarkSize = 42,
            ProductTitle = Text,
            ProductSubtitle = existing == null
                ? (arabic ? "إنشاء حصة طباعة جديدة  ·  Contoso Labs" : "Create a new print quota  ·  Contoso Labs")
                : (arabic ? "المستخدم: " + existing.UserName : "User: " + existing.UserName),
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(S(24), S(18), S(24), S(8)),
            RowCount = 6,
            ColumnCount = 2,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(150)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Five fixed 44-unit rows hold the fields, and a sixth row fills the remaining height.
        for (int i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Places a caption in column 0 and the input in column 1 of the given row.
        void AddRow(int row, string label, Control control)
        {
            layout.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Brand.HeaderText,
                Font = new Font("Segoe UI Semibold", 9f),
            }, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        if (existing != null)
        {
            _txtUserName.Text = existing.UserName;
            // The name cannot change while editing, since the database keeps it unique. TabStop
            // false skips it when tabbing.
            _txtUserName.ReadOnly = true;
            _txtUserName.TabStop = false;
        }

        _nudAllowedPages.Value = existing != null ? existing.AllowedPages : 0;
        _nudUsedPages.Value    = existing != null ? existing.UsedPages    : 0;
        // A default(DateTime) period end counts as unset. In that case, and for new quotas, the
        // end date becomes a year from now.
        _dtpPeriodEnd.Value    = existing != null && existing.PeriodEnd != default
                                     ? existing.PeriodEnd
                                     : DateTime.Now.AddYears(1);
        _chkBlocked.Checked    = existing?.IsBlocked ?? false;

        AddRow(0, arabic ? "اسم المستخدم" : "Username", _txtUserName);
        AddRow(1, arabic ? "الصفحات المسموحة" : "Allowed pages", _nudAllowedPages);
        AddRow(2, arabic ? "الصفحات المستخدمة" : "Used pages", _nudUsedPages);
        AddRow(3, arabic ? "نهاية الفترة" : "Period end", _dtpPeriodEnd);
        AddRow(4, arabic ? "الحالة" : "Status", _chkBlocked);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = S(64),
            BackColor = Brand.Paper,
            Padding = new Padding(S(24), S(14), S(24), S(14)),
        };
        // Draws a one-pixel line along the footer's top edge.
        footer.Paint += (_, e) =>
        {
            using var border = new SolidBrush(Brand.Border);
            e.Graphics.FillRectangle(border, 0, 0, footer.Width, 1);
        };

        var btnPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Brand.Paper,
        };
        var btnSave = Brand.MakeButton(arabic ? "حفظ" : "Save", ButtonKind.Primary, scale);
        var btnCancel = Brand.MakeButton(arabic ? "إلغاء" : "Cancel", ButtonKind.Secondary, scale);
        btnCancel.Margin = new Padding(0);
        btnSave.Margin = new Padding(S(8), 0, S(8), 0);
        // Cancel closes the dialog through its DialogResult. Save has no DialogResult and sets the
        // form's result in its click handler.
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.MinimumSize = btnSave.MinimumSize = new Size(S(96), S(34));
        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnSave);
        footer.Controls.Add(btnPanel);

        // Docked controls are laid out from the last one added. Header and footer therefore claim
        // their edges before the fill-docked grid takes the rest.
        Controls.Add(layout);
        Controls.Add(footer);
        Controls.Add(header);

        // Enter triggers Save and Esc triggers Cancel.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        btnSave.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_txtUserName.Text))
            {
                MessageBox.Show(this, arabic ? "اسم المستخدم مطلوب." : "Username is required.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, arabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
                // Resetting DialogResult to None keeps the dialog open after the failed check.
                DialogResult = DialogResult.None;
                _txtUserName.Focus();
                return;
            }
            // Id 0 marks a new row, while an edit keeps the existing Id. The name is trimmed,
            // LastSyncedAt is stamped in UTC, and IsKnownUser is set on every saved quota.
            Result = new UserQuota
            {
                Id          = existing?.Id ?? 0,
                UserName    = _txtUserName.Text.Trim(),
                AllowedPages = (int)_nudAllowedPages.Value,
                UsedPages    = (int)_nudUsedPages.Value,
                PeriodEnd    = _dtpPeriodEnd.Value,
                LastSyncedAt = DateTime.UtcNow,
                IsKnownUser  = true,
                IsBlocked    = _chkBlocked.Checked
            };
            DialogResult = DialogResult.OK;
        };
    }
}
