/*
 * Declares the data objects a diagnosis run fills in: event-log findings, crash suspects, system
 * health, per-step results, and the DiagnosisReport that groups them with dumps, slowdown findings
 * and warnings. They hold only properties, with non-null defaults for strings and lists, so a
 * report can be filled piece by piece.
 */
namespace DiagPC;

public class EventFinding
{
    public string Provider { get; set; } = "";
    public int EventId { get; set; }
    public DateTime Timestamp { get; set; }
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Detail { get; set; }
    /// <summary>
    /// Nullable, so an event without a bug check leaves it unset instead of 0.
    /// </summary>
    public uint? BugCheckCode { get; set; }
    public string? BugCheckParamModule { get; set; }
}

public class Suspect
{
    public SuspectCategory Category { get; set; }
    public string Title { get; set; } = "";
    public List<string> Evidence { get; set; } = new();
    public int Confidence { get; set; }
    public List<string> Recommendations { get; set; } = new();
}

public class SystemHealth
{
    public string OsInfo { get; set; } = ""; // Name/Version/Build
    public bool? SmartOk { get; set; }
    public List<string> DiskHealth { get; set; } = new();
    public long UptimeHours { get; set; }
    public int DumpCount { get; set; }
    public int CriticalEventCount { get; set; }
    public bool IsElevated { get; set; }
    public bool IsNotebook { get; set; }
    public double? BatteryHealthPercent { get; set; }
    public string BatterySummary { get; set; } = "";
    public List<string> AntivirusProducts { get; set; } = new();
}

public class StepResult
{
    public string StepName { get; set; } = "";
    public Grade Grade { get; set; }
    public string Summary { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Suggestion { get; set; } = "";
    public double DurationSeconds { get; set; }
}

/// <summary>
/// Unknown is 0, so a new Suspect reports Unknown until a category is assigned.
/// </summary>
public enum SuspectCategory { Unknown = 0, Memory, Drivers, Gpu, Disk, CpuPower, WindowsCorruption, Thermal, Antivirus }

public class DiagnosisReport
{
    /// <summary>Ordenado do melhor ao pior (Max = o pior). Os demais nomes são sinônimos dos cinco.</summary>
    public enum Grade
    {
        /// <summary>
        /// Values run from 0 to 4, best to worst, so Max or a greater-than comparison picks the
        /// worse grade.
        /// </summary>
        Otimo, Bom, Alerta, Ruim, Critico,
        /// <summary>
        /// Each synonym shares a value with one of the five, so Aviso == Regular == Bom == 1.
        /// ToString on a shared value may print any of its names, which is why display text goes
        /// through a mapping such as GradeName.
        /// </summary>
        Excelente = Otimo, Info = Otimo, Regular = Bom, Aviso = Bom, Atencao = Alerta, Medio = Alerta
    }

    /// <summary>
    /// Set in local time when the report is constructed.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    /// <summary>Técnico consultor + número do pedido.</summary>
    public string TecnicoContato { get; set; } = "";
    public string PedidoId { get; set; } = "";
    public SystemHealth Health { get; set; } = new();
    public List<DumpInfo> Dumps { get; set; } = new();
    public List<EventFinding> Events { get; set; } = new();
    public List<SlowdownFinding> SlowdownFindings { get; set; } = new();
    public List<Suspect> Suspects { get; set; } = new();
    public List<StepResult> Steps { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
