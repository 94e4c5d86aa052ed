/*
 * Picks the database file. It uses the shared path under common application data if that file
 * exists, otherwise the first existing file beside the executable or in a sibling agent folder.
 */
using System.IO;

namespace PrintControlAdmin;

internal static class DbLocator
{
    public static string PreferredPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrintControl", "printcontrol.db");

    /// <summary>
    /// source reports the chosen path. When no file exists anywhere, the preferred path is returned
    /// even though nothing is there yet.
    /// </summary>
    public static string Resolve(out string source)
    {
        string preferred = PreferredPath;
        if (File.Exists(preferred))
        {
            source = preferred;
            return preferred;
        }

        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "printcontrol.db"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"..\agent\printcontrol.db"))
        };

        foreach (var candidate in candidates)
        {
            try
            {
                // An error while probing a candidate just moves on to the next one.
                if (File.Exists(candidate))
                {
                    source = candidate;
                    return candidate;
                }
            }
            catch { }
        }

        source = preferred;
        return preferred;
    }
}
