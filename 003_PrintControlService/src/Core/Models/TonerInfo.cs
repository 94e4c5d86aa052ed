/*
 * One toner reading: description, current and maximum level, and a stored percentage.
 */
namespace PrintControlService.Core.Models;

public class TonerInfo
{
    public string Description { get; set; } = "";
    public int CurrentLevel { get; set; }
    public int MaxLevel { get; set; }
    public int Percentage { get; set; }
}
