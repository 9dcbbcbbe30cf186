namespace CalneRel.ViewModels;

/// <summary>One line of the dashboard's recent activity list.</summary>
public class RecentActivity
{
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Time { get; set; } = "";
    /// <summary>The status dot; entries that set none show a neutral one.</summary>
    public Color AccentColor { get; set; } = Colors.Gray;
}
