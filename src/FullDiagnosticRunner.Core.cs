using System.Diagnostics;

namespace DiagPC
{
    public partial class FullDiagnosticRunner
    {
        // Pasta do sistema, ou null quando o runtime não a tem (Mono): GetPathRoot(null) dá null e
        // os chamadores caem no seu "C:\\".
        static string? SystemDir => Environment.GetFolderPath(Environment.SpecialFolder.System) is { Length: > 0 } d ? d : null;

        // Nomes com que as partes do RunContext (.4 a .7) chamam o que o .3 e o runner já têm.
        internal sealed partial class RunContext
        {
            public PerformanceAnalyzer pa = new();
            public DefragTool defrag = new();
            public List<WindowsTweaks.BitLockerStatus> blActive = new();
            public bool hasDgpu;

            FullDiagnosticRunner progress => runner;
            PerformanceAnalyzer pr => pa;
            void Report(int pct, string msg) => runner.Report(pct, msg);
            bool RunProbeAttempt(string name) => IsStepDone(name);
            void AddResult(string name, Grade g, string summary, string detail, string suggestion) => RecordStep(name, g, summary, detail, suggestion);
            void AddStep(string name, Grade g, string summary, string detail, string suggestion) => RecordStep(name, g, summary, detail, suggestion);
            void Check(string name, Grade g, string detail, string evidence, string action = "") => RecordStep(name, g, detail, evidence, action);
            void AddCheck(string name, Grade g, string detail, string evidence = "", string remediation = "") => RecordStep(name, g, detail, evidence, remediation);

            // Velocidade ao vivo do benchmark de disco, no máximo uma vez por segundo.
            void ReportLiveBench(string letter, Stopwatch sw, ref double lastRep, string stage, double value)
            {
                if (sw.Elapsed.TotalSeconds - lastRep < 1) return;
                lastRep = sw.Elapsed.TotalSeconds;
                runner.Report(51, $"Disco {letter}: {stage} {value:F0} MB/s");
            }

            static void emitTopConsumersToWriter(List<(string ProcessName, double Cpu, double Ram)> procs, ReportWriter w)
            {
                w.Line("Maiores consumidores de CPU (tempo acumulado):");
                foreach (var (name, cpu, ram) in procs) w.Line($"    {name} | CPU: {cpu:F1}s | RAM: {ram:F0}MB");
            }
        }
    }
}
