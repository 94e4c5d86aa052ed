/*
 * Holds the admin window's shared colours and two helpers. Asset maps a file name to a path under
 * the program's assets folder, or to null when no such file exists. MakeButton builds flat buttons
 * whose side padding grows with the display scale and whose colours follow the button kind.
 */
using System.IO;

namespace PrintControlAdmin;

public enum ButtonKind { Primary, Secondary }

public static class Brand
{
    public static readonly Color Danger     = Color.FromArgb(196, 43, 28);
    public static readonly Color HeaderText = Color.FromArgb(32, 41, 56);
    public static readonly Color Paper      = Color.FromArgb(246, 247, 249);
    public static readonly Color Border     = Color.FromArgb(218, 222, 228);
    internal static readonly Color Accent   = Color.FromArgb(0, 95, 184);

    public static string? Asset(string name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "assets", name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// scale is the display factor: at 1.5 the left and right padding are each Math.Round(18) = 18
    /// pixels, with none above or below.
    /// </summary>
    public static Button MakeButton(string text, ButtonKind kind, float scale)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding((int)Math.Round(12 * scale), 0, (int)Math.Round(12 * scale), 0),
            BackColor = kind == ButtonKind.Primary ? Accent : Color.White,
            ForeColor = kind == ButtonKind.Primary ? Color.White : HeaderText,
        };
        button.FlatAppearance.BorderColor = kind == ButtonKind.Primary ? Accent : Border;
        return button;
    }
}
