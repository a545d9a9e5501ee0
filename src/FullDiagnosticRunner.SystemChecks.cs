/*
 * Runs one group of passive checks for the full diagnostic: Event Viewer history, temperatures,
 * performance, boot time and startup programs, network, CPU consumers, base software, services and
 * AI processes. Each method reports progress through runner.Report with a percentage, writes
 * readable lines to w, turns its findings into a Grade, and usually ends with RecordStep(title,
 * grade, summary, evidence, recommendation). They share the RunContext state: r holds the
 * collected results, w the text output, ct the cancellation token, monitor the sensor reader and
 * benchBootSeg the measured boot time. Several blocks are guarded by IsStepDone, so a step already
 * recorded under that title is not measured or recorded a second time.
 */
using System.Diagnostics;

namespace DiagPC;

/// <summary>
/// Motor do "Diagnóstico Completo": executa os testes passivos em sequência e monta o relatório.
/// </summary>
public partial class FullDiagnosticRunner
{
internal sealed partial class RunContext
{
        // ---- Event Viewer ----
        internal async Task ScanEventsAsync()
        {
            runner.Report(15, "Lendo Event Viewer...");
            // Reads the event log on a worker thread; the 90 passed here matches the "last 90
            // days" text used below when nothing is found.
            r.Events = await Task.Run(() => new EventLogAnalyzer(90).Scan(), ct);

            // These counts match exact category and provider strings, so they must stay identical
            // to what EventLogAnalyzer assigns or the grade silently drops to zero.
            int whea = r.Events.Count(e => e.Category == "Erro de hardware (WHEA)");
            int disk = r.Events.Count(e => e.Category is "Erro de disco" or "Sistema de arquivos");
            int power = r.Events.Count(e => e.Provider == "Microsoft-Windows-Kernel-Power");
            w.Line($"Total de eventos relevantes: {r.Events.Count}");
            foreach (var g in r.Events.GroupBy(e => e.Category))
            {
                w.Line($"  {g.Key}: {g.Count()}");
                // Only the first five events of each category are printed; the full list still
                // feeds the counts and the evidence.
                foreach (var e in g.Take(5)) w.Line($"    {e.Timestamp:dd/MM HH:mm} — {e.Summary}");
            }

            // The first matching test wins. Example: whea=0, disk=2, power=5 is neither Critico
            // (needs whea>3 or disk>10) nor Ruim (needs whea>0 or disk>3), so it becomes Alerta
            // because disk>0. Otimo is reached only with no events at all.
            Grade eg = whea > 3 || disk > 10 ? Grade.Critico
                     : whea > 0 || disk > 3 ? Grade.Ruim
                     : disk > 0 || power > 3 ? Grade.Alerta
                     : r.Events.Count > 0 ? Grade.Bom : Grade.Otimo;
            // The summary text follows the same branch order as the grade, so each grade gets the
            // counts that caused it.
            string ed = eg is Grade.Critico
                ? $"{whea} erros de hardware WHEA + {disk} erros de disco"
                : eg is Grade.Ruim ? $"{whea} WHEA, {disk} erros de disco"
                : eg is Grade.Alerta ? $"{disk} erros de disco, {power} desligamentos abruptos"
                : r.Events.Count > 0 ? $"{r.Events.Count} evento(s) sem gravidade"
                : "Nenhum evento crítico nos últimos 90 dias";
            // Evidence keeps at most 15 events. The recommendation uses the numeric order of
            // Grade, so ">= Ruim" covers Ruim and Critico.
            RecordStep("Histórico de falhas (Event Viewer)", eg, ed,
                string.Join("\n", r.Events.Take(15).Select(e => $"{e.Timestamp:dd/MM HH:mm} | {e.Category} | {e.Summary}")),
                eg >= Grade.Ruim
                    ? "Hardware reportando erros — veja as causas prováveis e considere teste de hardware em bancada."
                    : eg == Grade.Alerta ? "Monitore: repita o diagnóstico se novos eventos aparecerem." : "");
        }

        // ---- Temperatura ----
        internal async Task ReadTemperaturesAsync()
        {
            runner.Report(32, "Lendo sensores de temperatura...");
            monitor.Initialize();
            // The status is printed only when it differs from the exact "sensors active" text, so
            // any initialization problem shows up in the log.
            if (monitor.Status != "Sensores de hardware ativos") w.Line($"  {monitor.Status}");
            var temps = monitor.ReadConsolidated();

            bool hasCpuGpu = temps.Any(t => t.Kind.StartsWith("Cpu") || t.Kind.StartsWith("Gpu"));
            // The driver install runs only when there are no readings, or none whose Kind starts
            // with Cpu or Gpu, and PawnIO is not already installed; IsAdmin() is passed on to the
            // installer.
            if ((temps.Count == 0 || !hasCpuGpu) && !PawnIoInstaller.IsInstalled())
            {
                w.Line("  Sensores de CPU/GPU indisponíveis — instalando driver PawnIO automaticamente...");
                string msg = await PawnIoInstaller.EnsureInstalledAsync(IsAdmin(), ct);
                w.Line($"  {msg}");
                // Installation is checked again rather than trusting msg; only a confirmed install
                // triggers Reinitialize and a fresh read, and temps keeps the old readings
                // otherwise.
                if (PawnIoInstaller.IsInstalled())
                {
                    monitor.Reinitialize();
                    temps = monitor.ReadConsolidated();
                    if (temps.Count > 0)
                        w.Line($"  Leitura após driver: {temps.Count} componente(s) — " +
                               string.Join(", ", temps.Select(t => t.Component)));
                }
            }

            // With no readings the step is recorded as Bom instead of failing, because the cause
            // is missing elevation, not a hardware fault.
            if (temps.Count == 0)
            {
                w.Line("  Sensores inacessíveis (execute como Administrador para leitura completa).");
                RecordStep("Temperatura", Grade.Bom, "Sensores inacessíveis sem elevação",
                    "Sem leitura de temperatura.",
                    "Execute como Administrador para monitorar CPU/GPU/disco.");
            }
            else
            {
                double max = temps.Max(t => t.Celsius);
                foreach (var t in temps) w.Line($"  {t.Component}: {t.Celsius:F0} °C [{GradeName(LevelToGrade(t.Level))}]");

                // Graded on the hottest sensor. Example: 88 °C gives Alerta (>=85 but <95), and 72
                // °C gives Bom.
                Grade tg = max >= 95 ? Grade.Critico : max >= 85 ? Grade.Alerta : max >= 70 ? Grade.Bom : Grade.Otimo;
                var primary = temps.First();
                RecordStep("Temperatura", tg, $"Máxima atual: {primary.Component} a {primary.Celsius:F0} °C",
                    string.Join("\n", temps.Select(t => $"{t.Component}: {t.Celsius:F0} °C")),
                    tg is Grade.Critico
                        ? "Superaquecimento severo — desligue e verifique cooler/pasta térmica/ventilação."
                        : tg is Grade.Alerta ? "Temperatura alta em repouso — limpeza de coolers e troca de pasta térmica recomendadas." : "");
            }
        }

        // ---- Performance ----
        internal async Task AnalyzePerformanceAsync()
        {
            runner.Report(42, "Analisando desempenho...");
            // Task.Run with a Task-returning delegate returns a task that completes when the inner
            // AnalyzeAsync finishes, so the findings are complete after this await.
            r.SlowdownFindings = await Task.Run(() => new PerformanceAnalyzer().AnalyzeAsync(), ct);
            foreach (var f in r.SlowdownFindings) w.Line($"  [{f.Severity}] {f.Title} — {f.Detail}");
            // Any ALTA finding makes it Ruim, otherwise any MÉDIA makes it Alerta; BAIXA-only
            // results stay Otimo.
            Grade pg = r.SlowdownFindings.Any(f => f.Severity == "ALTA") ? Grade.Ruim
                     : r.SlowdownFindings.Any(f => f.Severity == "MÉDIA") ? Grade.Alerta : Grade.Otimo;
            // BAIXA findings appear in the evidence but are left out of the bottleneck count and
            // the recommendations.
            var probs = r.SlowdownFindings.Where(f => f.Severity != "BAIXA").ToList();
            RecordStep("Desempenho do sistema", pg,
                probs.Count == 0 ? "Sem gargalos detectados" : $"{probs.Count} gargalo(s): {string.Join("; ", probs.Select(f => f.Title))}",
                string.Join("\n", r.SlowdownFindings.Select(f => $"[{f.Severity}] {f.Title} — {f.Detail}")),
                string.Join(" ", probs.Select(f => f.Recommendation)));
        }

        // ---- Boot + Startup ----
        internal async Task AnalyzeStartupAsync()
        {
            if (!IsStepDone("Tempo de boot"))
            {
                runner.Report(45, "Analisando inicialização...");
                // bootSeg is copied to benchBootSeg only when positive, so a failed measurement
                // keeps any value already stored.
                var (bootGrade, bootDetail, bootEvidence, bootSeg) = await Task.Run(MeasureBootTime, ct);
                if (bootSeg > 0) benchBootSeg = bootSeg;
                w.Line($"  {bootDetail}");
                // Multi-line evidence is re-indented so every line lines up under the step in the
                // output.
                if (!string.IsNullOrEmpty(bootEvidence)) w.Line($"  {bootEvidence.Replace("\n", "\n  ")}");
                RecordStep("Tempo de boot", bootGrade, bootDetail, bootEvidence,
                    bootGrade >= Grade.Alerta ? "Boot lento — revise programas na inicialização e considere SSD." : "");
            }

            if (!IsStepDone("Programas de inicialização"))
            {
                var (startupCount, startupItems) = await Task.Run(CountStartupItems, ct);
                w.Line($"  Programas na inicialização: {startupCount}");
                foreach (var item in startupItems.Take(8)) w.Line($"    {item}");
                // Example: 12 items print the first 8 and then "... +4 outros".
                if (startupCount > 8) w.Line($"    ... +{startupCount - 8} outros");
                // Up to 10 items is Otimo, 11 to 15 is Alerta and above 15 is Ruim; the
                // recommendation appears from 11 on.
                RecordStep("Programas de inicialização",
                    startupCount > 15 ? Grade.Ruim : startupCount > 10 ? Grade.Alerta : Grade.Otimo,
                    startupCount > 15 ? $"{startupCount} programas carregando no boot — excesso" : startupCount > 10 ? $"{startupCount} programas na inicialização" : $"{startupCount} itens — normal",
                    string.Join("\n", startupItems),
                    startupCount > 10 ? "Desabilite programas desnecessários: Ctrl+Shift+Esc > Inicializar." : "");
            }
        }

        // ---- Network ----
        internal async Task CheckNetworkAsync()
        {
            runner.Report(50, "Testando rede...");
            // NetworkCheck returns the grade, the summary and the detail lines already built, and
            // this method only prints and records them.
            var (ng, nd, ndetails) = await Task.Run(() => NetworkCheck.RunAsync(), ct);
            foreach (var d in ndetails) w.Line($"  {d}");
            RecordStep("Rede", ng, nd, string.Join("\n", ndetails),
                ng >= Grade.Alerta ? "Problemas de rede explicam lentidão e instabilidade — teste cabo/WiFi/roteador." : "");
        }

        // ---- Consumers + Software ----
        internal async Task CheckConsumersAndSoftwareAsync()
        {
        runner.Report(54, "Verificando consumidores, software base e processos de IA...");
        w.Line("[7/8] Consumidores de CPU, software base e processos de IA");

        if (!IsStepDone("Consumidores de CPU"))
        {
            await Task.Run(() =>
            {
                try
                {
                    // Each process is read in its own try because reading TotalProcessorTime of a
                    // protected process throws; such processes count as 0 and are then filtered
                    // out. Cpu is cumulative processor seconds since the process started, and only
                    // processes above 1 s are kept, top 15 by that value.
                    var procs = Process.GetProcesses().Select(p =>
                    {
                        try { return (p.ProcessName, Cpu: p.TotalProcessorTime.TotalSeconds, Ram: p.WorkingSet64 / 1048576.0); }
                        catch { return (p.ProcessName, Cpu: 0, Ram: 0); }
                    }).Where(x => x.Cpu > 1).OrderByDescending(x => x.Cpu).Take(15).ToList();
                    // This block only writes to the output and records no step; the outer catch
                    // drops any failure of the whole listing.
                    WriteTopConsumers(procs, w);
                }
                catch { }
            }, ct);
        }

        if (!IsStepDone("Software base"))
        {
            var (sg, sd, sdetails) = await Task.Run(() =>
            {
                var missing = new List<string>();
                var present = new List<string>();
                // When no runtime is detected, each repository entry's Compare result against what
                // is installed for its series is listed as missing.
                var (runtimes, _) = DotNetRuntimes.Check();
                if (runtimes.Count == 0)
                {
                    foreach (var n in DotNetRuntimes.Repo)
                        missing.Add(n.Compare(DotNetRuntimes.Installed(n.Series)));
                }
                else
                    foreach (var rt in runtimes) present.Add(rt.Display);

                var vc = VCRedist.Check();
                if (vc.Count == 0)
                    missing.AddRange(VCRedist.Repo.Select(n => n.Compare(VCRedist.Installed(n))));
                else
                    present.AddRange(vc);

                // DirectX 11 is taken as present when d3d11.dll exists in the Windows system
                // folder.
                bool directx = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "d3d11.dll"));
                if (!directx) missing.Add("DirectX 11 (d3d11.dll)");

                // 0 missing gives Bom, 1 or 2 Alerta, and 3 or more Ruim; details list the missing
                // items first and then the present ones.
                Grade g = missing.Count >= 3 ? Grade.Ruim : missing.Count >= 1 ? Grade.Alerta : Grade.Bom;
                return (g, missing.Count == 0 ? "Software base OK" : $"{missing.Count} ausente(s)", missing.Concat(present));
            }, ct);

            foreach (var d in sdetails) w.Line($"  {d}");
            RecordStep("Software base", sg, sd, string.Join("\n", sdetails),
                sg >= Grade.Ruim ? "Instale .NET Desktop Windows Runtime 10, VC++ 2022 x64 e DirectX." : "");
        }

        if (!IsStepDone("Serviços ativos"))
        {
            var services = await Task.Run(() =>
            {
                var svcs = new List<(string, string)>();
                try
                {
                    // Lists services with Automatic start type, leaving out a fixed set of core
                    // Windows service names, and emits them as compressed JSON.
                    string psCmd = "@(Get-Service | Where-Object { $_.StartType -eq 'Automatic' -and $_.Name -notin @('RpcSs','RpcEptMapper','DcomLaunch','LSM','gpsvc','UserManager','CDPSvc','BFE','MpsSvc','WinDefend','Schedule','Spooler','AudioSrv','Themes','LanmanWorkstation','LanmanServer','Dhcp','Dnscache','NlaSvc','iphlpsvc','nsi','WlanSvc','EventSystem','ProfSvc','WSearch','TrustedInstaller','UsoSvc','CryptSvc','StateRepository') }) | Select-Object Name, DisplayName, Status | ConvertTo-Json -Compress";
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psCmd}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8,
                    };
                    using var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        // Standard output is read to the end before waiting, so a full output
                        // buffer cannot block the child process; the 5 s wait comes after.
                        var output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit(5000);
                        // Only output that starts as a JSON array is parsed; anything else leaves
                        // the list empty, and the step then reports 0 services.
                        if (output.TrimStart().StartsWith("["))
                        {
                            var json = System.Text.Json.JsonDocument.Parse(output.Trim());
                            foreach (var el in json.RootElement.EnumerateArray())
                            {
                                var name = el.GetProperty("Name").GetString() ?? "";
                                var display = el.GetProperty("DisplayName").GetString() ?? name;
                                // O Windows PowerShell serializa o Status como número (4 = Running).
                                var st = el.GetProperty("Status");
                                var status = st.ValueKind == System.Text.Json.JsonValueKind.Number
                                    ? ((System.ServiceProcess.ServiceControllerStatus)st.GetInt32()).ToString() : st.GetString() ?? "";
                                // The tuple keeps the raw name next to the display line, though
                                // only the display line is used below.
                                svcs.Add((name, $"{name} ({display}) — {status}"));
                            }
                        }
                    }
                }
                catch { }
                return svcs;
            }, ct);

            w.Line("Serviços de inicialização automática:");
            foreach (var (_, display) in services) w.Line($"  {display}");
            // The service step is always Bom; the count is informational only.
            RecordStep("Serviços ativos", Grade.Bom, $"{services.Count} serviços auto iniciáveis",
                string.Join("\n", services.Select(s => s.Item2)));
        }

        // Detection runs even when the step is already done, because both branches below need the
        // count.
        var aiAgents = Utils.DetectRunningAIAgents();
        if (aiAgents.Count > 0 && !IsStepDone("Processos de IA"))
        {
            double totalCpu = aiAgents.Sum(x => x.Cpu);
            double totalRam = aiAgents.Sum(x => x.Ram);
            w.Line($"  {aiAgents.Count} agente(s) de IA detectado(s) — CPU total: {totalCpu:F0}s, RAM total: {totalRam:F0}MB");
            foreach (var (pname, cpu, ram) in aiAgents)
                w.Line($"    {pname} | CPU: {cpu:F1}s | RAM: {ram:F0}MB");
            // Alerta once the agents' combined CPU time passes 600 s. Example: three agents at 250
            // s each total 750 s and give Alerta.
            RecordStep("Processos de IA", totalCpu > 600 ? Grade.Alerta : Grade.Bom,
                $"{aiAgents.Count} agente(s) IA — CPU {totalCpu:F0}s, RAM {totalRam:F0}MB",
                string.Join("\n", aiAgents.Select(a => $"{a.Name}: {a.Cpu:F1}s / {a.Ram:F0}MB")));
        }
        // Because of short-circuiting, IsStepDone("Processos de IA") is evaluated in only one
        // of the two branches, since the count tests exclude each other.
        if (aiAgents.Count == 0 && !IsStepDone("Processos de IA"))
        {
            w.Line("  Nenhum agente de IA detectado.");
            RecordStep("Processos de IA", Grade.Bom, "Nenhum agente IA ativo",
                "Nenhum processo de IA encontrado.");
        }
        }
}
}
