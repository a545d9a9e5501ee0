using System.Diagnostics;

namespace DiagPC
{
    public partial class FullDiagnosticRunner
    {
        // Pasta do sistema, ou null quando o runtime não a tem (Mono): GetPathRoot(null) dá null e
        // os chamadores caem no seu "C:\\".
        static string? SystemDir => Environment.GetFolderPath(Environment.SpecialFolder.System) is { Length: > 0 } d ? d : null;

        internal sealed partial class RunContext
        {
            public PerformanceAnalyzer pa = new();
            public DefragTool defrag = new();
            public List<WindowsTweaks.BitLockerStatus> blActive = new();
            public bool hasDgpu;

            // Velocidade ao vivo do benchmark de disco, no máximo uma vez por segundo.
            void ReportLiveBench(string letter, Stopwatch sw, ref double lastRep, string stage, double value)
            {
                if (sw.Elapsed.TotalSeconds - lastRep < 1) return;
                lastRep = sw.Elapsed.TotalSeconds;
                runner.Report(51, $"Disco {letter}: {stage} {value:F0} MB/s");
            }

            static void WriteTopConsumers(List<(string ProcessName, double Cpu, double Ram)> procs, ReportWriter w)
            {
                w.Line("Maiores consumidores de CPU (tempo acumulado):");
                foreach (var (name, cpu, ram) in procs) w.Line($"    {name} | CPU: {cpu:F1}s | RAM: {ram:F0}MB");
            }
        }
    }
}
