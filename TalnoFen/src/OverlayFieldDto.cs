namespace TalnoFen;

/// <summary>
/// Ein Unterschriftenfeld, wie es mit dem PDF an Mivenia übertragen wird.
/// </summary>
public sealed class OverlayFieldDto
{
    public string? id { get; set; }
    public string? type { get; set; }
    public int page { get; set; }
    public double x { get; set; }
    public double y { get; set; }
    public double width { get; set; }
    public double height { get; set; }
    public string? label { get; set; }
    public bool required { get; set; }
    public string inputUser { get; set; } = "patient";
}
