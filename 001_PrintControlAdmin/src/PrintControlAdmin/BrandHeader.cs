/*
 * Paints a white header strip from its current size and properties on every repaint. The strip has
 * an accent-coloured square mark with a letter, the title above the subtitle beside it, an
 * optional wordmark at the far side and a one-pixel border along the bottom. When RightToLeft is
 * Yes, the mark, text alignment and wordmark all swap sides.
 */
namespace PrintControlAdmin;

public class BrandHeader : Control
{
    public bool ShowWordmark { get; set; } = true;
    public int MarkSize { get; set; } = 48;
    public string ProductTitle { get; set; } = "PrintControl";
    public string ProductSubtitle { get; set; } = "";

    public BrandHeader()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        bool rtl = RightToLeft == RightToLeft.Yes;
        // pad centres the mark vertically and doubles as the gap around it: Height 64 and MarkSize
        // 48 give 8. It is clamped to 0 when the control is shorter than the mark.
        int pad = Math.Max(0, (Height - MarkSize) / 2);
        var mark = new Rectangle(rtl ? Width - pad - MarkSize : pad, pad, MarkSize, MarkSize);
        // In right-to-left layout the text starts at pad because the mark sits on the right.
        // textWidth removes the mark and three gaps, so the text ends one pad short of the mark.
        int textX = rtl ? pad : mark.Right + pad, textWidth = Math.Max(0, Width - MarkSize - 3 * pad);
        var flags = (rtl ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
        using var markFont = new Font(Font.FontFamily, MarkSize / 2.5f, FontStyle.Bold);
        using var titleFont = new Font(Font.FontFamily, 12f, FontStyle.Bold);
        using var accent = new SolidBrush(Brand.Accent);
        using var border = new SolidBrush(Brand.Border);

        g.FillRectangle(accent, mark);
        TextRenderer.DrawText(g, "P", markFont, mark, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, ProductTitle, titleFont, new Rectangle(textX, 0, textWidth, Height / 2), Brand.HeaderText,
            flags | TextFormatFlags.Bottom);
        TextRenderer.DrawText(g, ProductSubtitle, Font, new Rectangle(textX, Height / 2, textWidth, Height / 2), Color.Gray,
            flags | TextFormatFlags.Top);
        if (ShowWordmark)
            TextRenderer.DrawText(g, "PrintControl", titleFont, new Rectangle(pad, 0, Width - 2 * pad, Height), Brand.HeaderText,
                TextFormatFlags.VerticalCenter | (rtl ? TextFormatFlags.Left : TextFormatFlags.Right));
        g.FillRectangle(border, 0, Height - 1, Width, 1);
    }
}
