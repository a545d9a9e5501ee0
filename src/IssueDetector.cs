/*
 * Plain data holders: a slowdown finding whose severity defaults to "BAIXA" with empty text
 * fields, and a volume's letter, whole-gigabyte sizes, media type and fragmentation.
 */
namespace DiagPC;

/// <summary>Um achado do plugin de lentidão.</summary>
public class SlowdownFinding
{
    public string Severity { get; set; } = "BAIXA";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Recommendation { get; set; } = "";
}

public class VolumeInfo
{
    public string Letter { get; set; } = "";
    public long TotalGb { get; set; }
    public long FreeGb { get; set; }
    public string MediaType { get; set; } = "?";
    public double FragmentPercent { get; set; } = -1; // -1 = desconhecido
}
