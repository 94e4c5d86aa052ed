/*
 * Resolves the database path and readies its encryption before the main window starts.
 */
using System.Runtime.Versioning;
using PrintControl.Security;

namespace PrintControlAdmin;

static class Program
{
    [STAThread]
    static void Main()
    {
        SqliteCipher.Initialize(DbLocator.Resolve(out _));
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
