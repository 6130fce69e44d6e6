/*
 * Plain property bags holding the display text and brushes for grid rows; each string starts empty
 * and each brush gray until a caller sets it.
 */
using System.Windows.Media;

namespace Bralaria;

/// <summary>WPF data-grid Results Tab row.</summary>
public class ResultRow
{
    public string Level { get; set; } = "";
    public Brush LevelColor { get; set; } = Brushes.Gray;
    public string Score { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>
/// Ban text is paired with BanColor, as Level is with LevelColor.
/// </summary>
public class SteamRow
{
    public string Title { get; set; } = "";
    public string Sub { get; set; } = "";
    public string Ban { get; set; } = "";
    public Brush BanColor { get; set; } = Brushes.Gray;
}
