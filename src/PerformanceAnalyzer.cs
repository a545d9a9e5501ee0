using System.Management;

namespace DiagPC;

/// <summary>
/// Causas de lentidão: memória, espaço livre, disco mecânico no sistema, tempo ligado. Também
/// lista os volumes com letra (e o tipo de mídia) que as demais etapas usam.
/// </summary>
public class PerformanceAnalyzer
{
    public List<VolumeInfo> Volumes { get; internal set; } = new();

    public Task<List<SlowdownFinding>> AnalyzeAsync() => Task.Run(() =>
    {
        Volumes = ReadVolumes();
        var f = new List<SlowdownFinding>();

        var mem = MemoryOptimizer.Collect();
        if (mem.RamMb > 0)
        {
            double usoPct = 100.0 * (mem.RamMb - mem.AvailRamMb) / mem.RamMb;
            if (usoPct >= 90 || mem.CommitPct >= 90)
                f.Add(new SlowdownFinding { Severity = "ALTA", Title = "Memória esgotada", Detail = $"RAM em {usoPct:F0}% de {mem.RamMb / 1024.0:F1} GB",
                    Recommendation = "Feche programas pesados ou amplie a RAM." });
            else if (usoPct >= 80)
                f.Add(new SlowdownFinding { Severity = "MÉDIA", Title = "Memória alta", Detail = $"RAM em {usoPct:F0}% de {mem.RamMb / 1024.0:F1} GB",
                    Recommendation = "Revise os programas abertos e os da inicialização." });
            if (mem.RamMb < 6 * 1024)
                f.Add(new SlowdownFinding { Severity = "MÉDIA", Title = "Pouca RAM instalada", Detail = $"{mem.RamMb / 1024.0:F1} GB",
                    Recommendation = "8 GB é o mínimo para Windows 10/11." });
        }

        foreach (var v in Volumes.Where(v => v.TotalGb > 0))
        {
            double livrePct = 100.0 * v.FreeGb / v.TotalGb;
            if (livrePct < 10)
                f.Add(new SlowdownFinding { Severity = "ALTA", Title = $"Disco {v.Letter} quase cheio", Detail = $"{v.FreeGb} GB livres de {v.TotalGb} GB",
                    Recommendation = $"Libere espaço em {v.Letter} (mínimo 15% livre)." });
            else if (livrePct < 20)
                f.Add(new SlowdownFinding { Severity = "MÉDIA", Title = $"Pouco espaço em {v.Letter}", Detail = $"{v.FreeGb} GB livres de {v.TotalGb} GB",
                    Recommendation = $"Libere espaço em {v.Letter}." });
        }

        var sys = Volumes.FirstOrDefault(v => v.Letter.StartsWith("C", StringComparison.OrdinalIgnoreCase));
        if (sys?.MediaType == "HDD")
            f.Add(new SlowdownFinding { Severity = "MÉDIA", Title = "Windows em HDD mecânico", Detail = $"{sys.Letter} é HDD",
                Recommendation = "Trocar o HDD por SSD é a melhoria de maior impacto." });

        long horas = Environment.TickCount64 / 3_600_000;
        if (horas > 24 * 7)
            f.Add(new SlowdownFinding { Severity = "BAIXA", Title = "Muito tempo sem reiniciar", Detail = $"{horas / 24} dias ligado",
                Recommendation = "Reinicie o PC periodicamente." });
        return f;
    });

    /// <summary>Volumes fixos com letra de unidade; tipo de mídia pelo Storage WMI (SSD/HDD), senão "?".</summary>
    static List<VolumeInfo> ReadVolumes()
    {
        var media = new Dictionary<char, string>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            using var parts = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition"));
            using var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"));
            var tipoPorDisco = disks.Get().Cast<ManagementBaseObject>().ToDictionary(
                d => d["DeviceId"]?.ToString() ?? "",
                d => Convert.ToInt32(d["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", _ => "?" });
            foreach (ManagementBaseObject p in parts.Get())
                if (p["DriveLetter"] is char c && c != '\0' && tipoPorDisco.TryGetValue(p["DiskNumber"]?.ToString() ?? "", out var t))
                    media[char.ToUpperInvariant(c)] = t;
        }
        catch { }

        var list = new List<VolumeInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.Name.Length < 2 || d.Name[1] != ':') continue;
                char letter = char.ToUpperInvariant(d.Name[0]);
                list.Add(new VolumeInfo
                {
                    Letter = letter + ":",
                    TotalGb = d.TotalSize / 1_073_741_824L,
                    FreeGb = d.AvailableFreeSpace / 1_073_741_824L,
                    MediaType = media.TryGetValue(letter, out var t) ? t : "?",
                });
            }
            catch { }
        }
        return list;
    }
}
