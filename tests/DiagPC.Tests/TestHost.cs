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

    public static JsonObject Server() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("DIAGPC_SERVER_DATA")!, "state.json")))!;

    /// <summary>The closure of one diagnosis run, as FullDiagnosticRunner.RunAsync builds it.</summary>
    public static FullDiagnosticRunner.RunContext Context(DiagnosisReport? r = null) => new()
    {
        r = r ?? new DiagnosisReport(), w = new ReportWriter(), monitor = new TemperatureMonitor(), stress = new StressTester(),
        stepClock = System.Diagnostics.Stopwatch.StartNew(), runner = new FullDiagnosticRunner(), benchBootSeg = -1,
    };

    public static StepResult Step(this DiagnosisReport r, string name) => r.Steps.Single(s => s.StepName == name);

    public static T Private<T>(this object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    public static object CallStaticField(Type t, string name) =>
        t.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    public static object? CallStatic(Type t, string name, params object?[] args) =>
        t.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);
}
