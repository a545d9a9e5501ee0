using System.Diagnostics;

namespace DiagPC;

public static class Utils
{
    static readonly string[] AgentesIA =
        { "ollama", "lmstudio", "lm studio", "claude", "chatgpt", "copilot", "cursor", "codex", "gemini", "gpt4all", "koboldcpp", "llama-server", "jan" };

    /// <summary>Processos de agentes/modelos de IA rodando: CPU em segundos acumulados, RAM em MB.</summary>
    public static List<(string Name, double Cpu, double Ram)> DetectRunningAIAgents()
    {
        var list = new List<(string Name, double Cpu, double Ram)>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                string n = p.ProcessName.ToLowerInvariant();
                if (!AgentesIA.Any(a => n == a || n.StartsWith(a + "-") || n.StartsWith(a + "."))) continue;
                list.Add((p.ProcessName, p.TotalProcessorTime.TotalSeconds, p.WorkingSet64 / 1048576.0));
            }
            catch { }
            finally { p.Dispose(); }
        }
        return list;
    }
}
