using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagPC.Tests;

/// <summary>
/// What test.sh sets up: HOME, TMPDIR and the working directory in one scratch folder, the
/// Windows-program stand-ins on PATH (their state in ~/.winstate) and the stand-in server.
/// </summary>
static class TestHost
{
    public static string Home => Environment.GetEnvironmentVariable("HOME")!;
    public static string State => Path.Combine(Home, ".winstate");

    public static void SetState(string name, string? content)
    {
        Directory.CreateDirectory(State);
        var f = Path.Combine(State, name);
        if (content == null) File.Delete(f); else File.WriteAllText(f, content);
    }

    /// <summary>A sensor in a fake hwmon tree under HOME, which the LibreHardwareMonitor stand-in reads from then on.</summary>
    public static void Sensor(string hwmon, string chip, int n, string label, int milliC)
    {
        var dir = Path.Combine(Home, "sys", "hwmon", hwmon);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "name"), chip + "\n");
        File.WriteAllText(Path.Combine(dir, $"temp{n}_label"), label + "\n");
        File.WriteAllText(Path.Combine(dir, $"temp{n}_input"), milliC + "\n");
        LibreHardwareMonitor.Hardware.Computer.SysClassRoot = Path.Combine(Home, "sys");
    }

    /// <summary>Back to the machine's own sensors; the fake tree is removed.</summary>
    public static void NoFakeSensors()
    {
        LibreHardwareMonitor.Hardware.Computer.SysClassRoot = "/sys/class";
        Directory.Delete(Path.Combine(Home, "sys"), true);
    }

    public static JsonObject Server() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("DIAGPC_SERVER_DATA")!, "state.json")))!;

    /// <summary>The closure of one diagnosis run, as FullDiagnosticRunner.RunAsync builds it.</summary>
    public static FullDiagnosticRunner.RunContext Context(DiagnosisReport? r = null) => new()
    {
        r = r ?? new DiagnosisReport(), w = new ReportWriter(), monitor = new TemperatureMonitor(), stress = new StressTester(),
        stepClock = System.Diagnostics.Stopwatch.StartNew(), runner = new FullDiagnosticRunner(), benchBootSeg = -1,
    };

    /// <summary>A run that froze in the events step, after the disks step was done; the newest report.</summary>
    public static string InterruptedRun()
    {
        Directory.CreateDirectory(ReportWriter.ReportDir);
        MainFormTests.NoInterruptedRun();
        var path = Path.Combine(ReportWriter.ReportDir, $"Diagnostico_{DateTime.Now:yyyyMMdd_HHmmss}_x.txt");
        File.WriteAllText(path,
            "[STATUS: EM ANDAMENTO — etapa atual: 2/12 — Eventos críticos do Windows (90 dias)]\n\n" +
            $"[SESSAO:{Guid.NewGuid()}]\nTestes de estresse incluídos: não\n" +
            "──── 1/12 — SISTEMA E SAÚDE DOS DISCOS (SMART) ────\n  >>> NOTA: BOM — Discos aparentemente saudáveis  (<1s)\n" +
            "  [STEP_DONE:Saúde dos discos (SMART)]\n──── 2/12 — EVENTOS CRÍTICOS DO WINDOWS (90 DIAS) ────\n");
        return path;
    }

    public static StepResult Step(this DiagnosisReport r, string name) => r.Steps.Single(s => s.StepName == name);

    public static T Private<T>(this object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    public static object CallStaticField(Type t, string name) =>
        t.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    public static object? CallStatic(Type t, string name, params object?[] args) =>
        t.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);
}
