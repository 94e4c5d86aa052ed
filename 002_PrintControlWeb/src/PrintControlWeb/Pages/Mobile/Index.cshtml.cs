/*
 * Lists up to 100 of the most recently written files in a PrintControl inbox folder under common
 * application data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace PrintControlWeb.Pages.Mobile;

public class IndexModel : PageModel
{
    public string InboxPath { get; private set; } = "";
    public List<FileInfo> Files { get; private set; } = [];

    public void OnGet()
    {
        InboxPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrintControl", "inbox");
        // Creating the folder first keeps GetFiles from failing on a fresh machine.
        Directory.CreateDirectory(InboxPath);

        Files = new DirectoryInfo(InboxPath)
            .GetFiles()
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(100)
            .ToList();
    }
}
