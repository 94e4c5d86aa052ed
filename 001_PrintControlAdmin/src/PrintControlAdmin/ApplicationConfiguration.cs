namespace PrintControlAdmin;

// net48 has no generated ApplicationConfiguration (.NET 6+ only).
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
