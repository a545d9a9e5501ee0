using System.Diagnostics;

namespace DiagPC;

/// <summary>
/// Orquestra o diagnóstico completo: Saúde → Eventos → Dumps → Temperaturas → Stress → Log.
/// Reporta progresso para a janela liberar a thread de UI e mostrar status em tempo real.
/// </summary>
public partial class FullDiagnosticRunner
{
    public event Action<int, string>? Progress;                       // % (0-100), mensagem
    public event Action<StepResult>? StepCompleted;                   // etapa terminou — interface redesenha o painel
    public event Action<string>? LiveLine;                            // toda linha do relatório — interface mostra ao vivo
    public event Action<ReportWriter>? WriterCreated;                 // relatório criado — interface imprime cabeçalho imediato

    void Report(int pct, string msg) => Progress?.Invoke(pct, msg);

    /// <summary>Token para cancelar diagnóstico/correções.</summary>
    public CancellationTokenSource? Cts { get; private set; }
    /// <summary>
    /// Before any run Cts is null, and this does nothing.
    /// </summary>
    public void Cancel() => Cts?.Cancel();

    /// <summary>Verdadeiro se a última análise terminou com erro ou cancelada (para a UI reforçar o aviso).</summary>
    public bool LastRunHadError { get; private set; }

    public async Task<(DiagnosisReport report, string logPath)> RunAsync(bool includeStress,
                                                                          bool includeFixes = false,
                                                                          string? resumePath = null)
    {
        // Each run gets a new source, so Cancel targets only the latest run.
        Cts = new CancellationTokenSource();
        var ct = Cts.Token;
        var r = new DiagnosisReport();
        LastRunHadError = false;
        // If Resume yields null, the run falls back to a fresh writer and writes the full header,
        // as a new session does.
        var w = resumePath != null ? ReportWriter.Resume(resumePath) : null;
        bool resuming = w != null;
        w ??= new ReportWriter();
        // Steps finished in the interrupted session are copied in, so the overall grade and
        // summary cover them too.
        if (resuming) r.Steps.AddRange(w!.ResumedSteps);
        // The interface gets them too, so their cards show the kept grades.
        if (resuming) foreach (var s in w!.ResumedSteps) StepCompleted?.Invoke(s);
        // The handler is attached before any Line call so the interface receives the header lines
        // as well.
        w!.OnLine += ln => LiveLine?.Invoke(ln);
        WriterCreated?.Invoke(w);                   // cabeçalho aparece na hora — marca o início da sessão no PC do cliente
        r.PedidoId = w.Pedido ?? "";
        // Monitor de temperatura criado antes para que o stress test possa amostrar temperaturas durante a execução.
        var monitor = new TemperatureMonitor();
        var stress = new StressTester();

        // Baixa drivers genéricos em background — não é aguardado.
        _ = Task.Run(() => DriverLibraryInstaller.PreCacheDriversAsync(DiagPcApi.SavedToken));

        // Cronômetro por etapa
        var stepClock = Stopwatch.StartNew();

        if (!resuming)
        {
            w.Begin("Diagnóstico completo");
            w.Line("Testes de estresse incluídos: " + (includeStress ? "SIM" : "não"));
            w.Line("Executando como administrador: " + (IsAdmin() ? "sim" : "NÃO — verificações/correções limitadas"));
        }
        else
        {
            w.Line("Retomando — " + (includeStress ? "com" : "sem") + " testes de estresse nas etapas pendentes.");
            w.Line("Executando como administrador: " + (IsAdmin() ? "sim" : "NÃO"));
            Report(2, "Retomando diagnóstico interrompido...");
            DiagPcApi.LogClient("resume_inicio", $"sessao={w.Sessao} etapa_travada={w.InterruptedStep ?? "?"} feitas={w.CompletedSteps.Count}");
        }

        // Enabled before any step so crashes during stress are captured. The finally block
        // restores the original settings whether the run succeeds, is cancelled or fails.
        var (persisted, persistMsg) = WindowsTweaks.EnableCrashPersistence();   // dump completo + LiveKernelReports
        w.Line(persistMsg);
        Report(2, persisted ? "Persistência ativada" : "Persistência falhou — veja o relatório");

        // As etapas são os métodos do RunContext: fecham sobre o estado desta execução.
        var ctx = new RunContext { r = r, w = w, resuming = resuming, ct = ct, monitor = monitor, stress = stress, stepClock = stepClock, runner = this, benchBootSeg = -1 };
        try
        {
            // ── 1. Saúde ─────────────────────────────────────────────────────────────
            await RunStep("1/12 — Sistema e saúde dos discos (SMART)", ctx.RunSystemHealthAsync, "Saúde dos discos (SMART)");
            // monitor de temperatura inicializa DEPOIS do SMART
            if (resuming && ctx.pa.Volumes.Count == 0)
            {
                SmartChecker.Fill(r.Health);
                await ctx.pa.AnalyzeAsync();
            }
            monitor.Initialize();

            // ── 2. Eventos ───────────────────────────────────────────────────────────
            await RunStep("2/12 — Eventos críticos do Windows (90 dias)", ctx.ScanEventsAsync, "Histórico de falhas (Event Viewer)");

            // ── 3. Dumps ─────────────────────────────────────────────────────────────
            await RunSync("3/12 — Arquivos de dump (BSOD)", ctx.AnalyzeMinidumps, "Telas azuis (BSOD)");

            // ── 4. Temperaturas ──────────────────────────────────────────────────────
            await RunStep("4/12 — Temperaturas", async () =>
            {
                Report(50, "Lendo sensores térmicos...");
                // The loop takes five readings one second apart before the consolidated read.
                // Because the delay honours ct, a cancel stops it within a second.
                for (int i = 0; i < 5; i++) { monitor.ReadConsolidated(); await Task.Delay(1000, ct); }
                await ctx.ReadTemperaturesAsync();
            }, "Temperatura");

            // ── 5. Performance (lentidão) ────────────────────────────────────────────
            await RunStep("5/12 — Análise de desempenho e lentidão", ctx.AnalyzePerformanceAsync, "Desempenho do sistema");

            // ── 5b. Boot / startup ──────────────────────────────────────────────────
            await RunStep("5b/14 — Inicialização do Windows (boot + programas)", ctx.AnalyzeStartupAsync, "Tempo de boot", "Programas de inicialização");

            // ── 5c. Rede ─────────────────────────────────────────────────────────────
            await RunStep("5c/14 — Rede e conectividade", ctx.CheckNetworkAsync, "Rede");
            await RunStep("5c2/14 — Consumidores, software base e processos de IA", ctx.CheckConsumersAndSoftwareAsync, "Software base", "Serviços ativos", "Processos de IA");

            // ── 5d. RAM modules ──────────────────────────────────────────────────────
            await RunStep("5d/14 — Pentes de memória RAM", ctx.CheckRamSlotsAsync, "Pentes de RAM");

            // ── 5e. Battery (notebook only) ──────────────────────────────────────────
            if (r.Health.IsNotebook)
            {
                await RunStep("5e/14 — Saúde da bateria (detalhado)", ctx.CheckBatteryAsync, "Bateria");
            }
            else
            {
                w.Step("5e/14 — Saúde da bateria (pulado)");
                Finish("Bateria", Grade.Bom, "Não se aplica — desktop sem bateria");
            }

            // ── 5f. Benchmark de disco ───────────────────────────────────────────────
            if (includeStress)
            {
                await RunStep("5f/14 — Benchmark de disco", ctx.RunDiskBenchmarkAsync, "Benchmark de disco");
            }
            else
            {
                w.Step("5f/14 — Benchmark de disco (pulado)");
                Finish("Benchmark de disco", Grade.Bom, "Não executado (modo rápido)", "", "Execute o diagnóstico completo para incluir.");
            }

            // ── 5g. Latência DPC ────────────────────────────────────────────────────
            await RunStep("5g/14 — Latência de dispositivos (DPC)", ctx.CheckDpcLatencyAsync, "Latência DPC");

            // ── 5. Stress CPU ────────────────────────────────────────────────────────
            if (includeStress)
            {
                await RunStep("6/12 — Estresse de CPU (60s)", ctx.RunCpuStressAsync, "Estresse de CPU");
            }
            else
            {
                // Skipped steps still call Finish, so quick mode lists the same step names. Grade
                // Bom keeps them from worsening the overall grade.
                w.Step("6/12 — Estresse de CPU (pulado)");
                w.Line("  Pulado — diagnóstico rápido.");
                Finish("Estresse de CPU", Grade.Bom, "Não executado (modo rápido)", "", "Execute o diagnóstico completo para incluir.");
            }

            // ── 6. Stress GPU ────────────────────────────────────────────────────────
            if (includeStress)
            {
                await RunStep("7/12 — Estresse de GPU + VRAM (Direct3D 11)", ctx.RunGpuStressAsync, "Estresse de GPU");
            }
            else
            {
                w.Step("7/12 — Estresse de GPU (pulado)");
                Finish("Estresse de GPU", Grade.Bom, "Não executado (modo rápido)", "", "Execute o diagnóstico completo para incluir.");
            }

            // ── 7. Stress RAM ────────────────────────────────────────────────────────
            if (includeStress)
            {
                await RunStep("8/12 — Teste de memória RAM (~90s)", ctx.RunRamTestAsync, "Memória RAM");
            }
            else
            {
                w.Step("8/12 — Teste de RAM (pulado)");
                w.Line("  Pulado — diagnóstico rápido.");
                Finish("Memória RAM", Grade.Bom, "Não executado (modo rápido)", "", "Execute o diagnóstico completo para incluir.");
            }

            // ── 8. Disco avançado ────────────────────────────────────────────────────
            // Tool progress goes straight to the live view and is not written by the ReportWriter.
            ctx.defrag.Progress += msg => LiveLine?.Invoke(msg);    // monitoramento vem DIRETO da ferramenta
            await RunStep("9/12 — Integridade e fragmentação dos discos", ctx.AnalyzeFragmentationAsync, "Fragmentação de disco");

            // ── 9. Periféricos / dispositivos ────────────────────────────────────────
            await RunStep("10/12 — Periféricos (teclado, mouse, áudio, webcam, USB)", ctx.RunPeripheralsAsync, "Periféricos");

            // ── 9b. Drivers ─────────────────────────────────────────────────────────
            await RunStep("10b/12 — Drivers (erros e desatualizados)", ctx.RunDriversAsync, "Drivers");

            // ── 9c. Tela / resolução ────────────────────────────────────────────────
            await RunStep("10c/12 — Tela (resolução e escala)", ctx.RunScreenCheckAsync, "Tela e resolução");

            // ── 10. Configurações do sistema ──────────────────────────────────────────
            await RunStep("11/12 — Configurações do Windows (BitLocker, Windows Update)", ctx.CheckBitLockerAndGpuAsync, "BitLocker", "Placa de vídeo dedicada");

            // ── 11. Correções ────────────────────────────────────────────────────────
            if (includeFixes)
            {
                await RunStep("12/12 — Correções automáticas", async () =>
                {
                    w.Line("\n════════════════════════════════════════════════════════════");
                    w.Line("  CORREÇÕES APLICADAS");
                    w.Line("════════════════════════════════════════════════════════════");
                    await ctx.ApplyCorrectionsAsync();
                }, "Correções automáticas");
            }
            else
            {
                w.Step("12/12 — Correções automáticas (pulado)");
                Finish("Correções automáticas", Grade.Bom,
                    "Não executado — diagnóstico apenas",
                    "", "Para corrigir, clique em '🔧 Correções' após o diagnóstico.");
            }

            // ── 12b. Comparativo com outras máquinas ────────────────────────────────
            await RunStep("12b/12 — Comparativo com outras máquinas", ctx.CompareMachinesAsync, "Comparativo de máquinas");

            w.Step("VEREDICTO GERAL");
            // This runs after every step so the rules see all findings, dumps and events
            // collected.
            r.Suspects = RulesEngine.Diagnose(r);
            // The counts are copied only now, after steps 2 and 3 have filled Events and Dumps.
            r.Health.DumpCount = r.Dumps.Count;
            r.Health.CriticalEventCount = r.Events.Count;

            if (!r.Health.IsElevated)
                r.Warnings.Add("Diagnóstico executado sem elevação — dados podem estar incompletos.");

            // The overall grade is the worst step grade. With no steps it is Otimo.
            var notaGeral = r.Steps.Count > 0 ? r.Steps.Max(s => s.Grade) : Grade.Otimo;
            w.Line($"  NOTA GERAL DO EQUIPAMENTO: {GradeName(notaGeral)}");

            // Resumo executivo por etapa — para o técnico ler de uma vez só
            w.Line("");
            w.Line("  Resumo por etapa:");
            foreach (var s in r.Steps)
                w.Line($"    {GradeName(s.Grade),-8} | {s.StepName} — {s.Summary}  ({FormatDuration(s.DurationSeconds)})");

            // The causes block is printed only when the top suspect has a known category.
            if (r.Suspects.Count > 0 && r.Suspects[0].Category != SuspectCategory.Unknown)
            {
                w.Line("");
                w.Line("  Causas prováveis de instabilidade:");
                foreach (var s in r.Suspects.Take(5))
                {
                    w.Line($"  ► {s.Title} — confiança {s.Confidence}%");
                    foreach (var rec in s.Recommendations.Take(3)) w.Line($"      → {rec}");
                }
            }

            // Comparação com diagnóstico anterior — "o que melhorou e o que piorou"
            string? comparacao = ReportWriter.CompareWithPrevious(r);
            if (comparacao != null) { w.Line(""); w.Line(comparacao); }

            // This must come after CompareWithPrevious, because it overwrites the state the next
            // run compares against. Saving first would compare this run with itself.
            ReportWriter.SaveState(r);                                       // próximo diagnóstico compara daqui pra frente
            ReportWriter.SaveLastReport(r, w.FilePath);                      // último TXT
            var htmlPath = ReportWriter.ExportHtml(r);
            w.Line($"\n  Relatório HTML para o cliente: {htmlPath}");
            var htmlTechnical = ReportWriter.ExportHtml(r, null, includeAll: true);
            w.Line($"  Relatório técnico detalhado: {htmlTechnical}");

            w.Complete();
            Report(100, "Diagnóstico concluído");
        }
        catch (OperationCanceledException)
        {
            // Cancel still produces a verdict and reports from whatever was collected so far,
            // marked as partial.
            LastRunHadError = true;
            w.Canceled();
            w.Line("\n[CANCELADO PELO USUÁRIO]");
            r.Suspects = RulesEngine.Diagnose(r);
            FinalizeReport(r, w, parcial: true);
        }
        catch (Exception ex)
        {
            // Same as cancel, but the writer is marked as failed and the exception message goes
            // into the report.
            LastRunHadError = true;
            w.Fail();
            w.Line($"\n[ERRO NA EXECUÇÃO: {ex.Message}]");
            w.Line("O relatório acima mostra até onde o diagnóstico chegou — envie ao cliente mesmo assim.");
            r.Suspects = RulesEngine.Diagnose(r);        // aproveita o que já coletou
            FinalizeReport(r, w, parcial: true);          // nota + HTML parciais, para o técnico não perder o trabalho
        }
        finally
        {
            monitor.Dispose();
            WindowsTweaks.DisableCrashPersistence();  // restaura CrashDump/LiveKernelReports originais
        }

        return (r, w.FilePath);

        // ── Execução de etapa com progresso, cronômetro e blindagem ──────────────────
        // Cada etapa roda dentro de try/catch. Se a etapa falhar, ela é marcada no
        // relatório e o diagnóstico SEGUE. Na retomada, etapas já concluídas são puladas.
        Task RunStep(string header, Func<Task> action, params string[] resultKeys) =>
            ctx.RunSectionAsync(header, action, resultKeys);

        Task RunSync(string header, Action action, params string[] resultKeys) =>
            ctx.RunSection(header, action, resultKeys);

        // The result is appended to r.Steps with the NOTA/STEP_DONE markers a resume reads, and
        // raised to the interface right away; a step kept from the interrupted session is not
        // recorded again.
        void Finish(string stepName, Grade grade, string summary, string details = "", string recommendation = "")
        {
            if (!ctx.IsStepDone(stepName)) ctx.RecordStep(stepName, grade, summary, details, recommendation);
        }
    }

    /// <summary>Fecha um diagnóstico interrompido no meio: grava nota, contagem de etapas, suspeitos e HTML parciais.</summary>
    static void FinalizeReport(DiagnosisReport r, ReportWriter w, bool parcial = false)
    {
        try
        {
            var nota = r.Steps.Count > 0 ? r.Steps.Max(s => s.Grade) : Grade.Otimo;
            w.Line(parcial ? $"  NOTA GERAL PARCIAL: {GradeName(nota)}" : $"  NOTA GERAL: {GradeName(nota)}");
            ReportWriter.SaveState(r);
            ReportWriter.SaveLastReport(r, w.FilePath);
            var htmlPath = ReportWriter.ExportHtml(r);
            w.Line($"  Relatório HTML: {htmlPath}");
            var htmlTechnical = ReportWriter.ExportHtml(r, null, includeAll: true);
            w.Line($"  Relatório técnico: {htmlTechnical}");
        }
        catch { /* cliente já viu as etapas na tela — relatório em arquivo é bônus */ }
        w.Complete();
    }

    /// <summary>
    /// Builds a new report from the diagnosis so the fixes log stands alone. The earlier fixes step
    /// is dropped so it isn't listed twice.
    /// </summary>
    public async Task<(DiagnosisReport report, string logPath)> RunFixesAsync(DiagnosisReport? baseReport = null)
    {
        Cts = new CancellationTokenSource();
        var ct = Cts.Token;

        var r = new DiagnosisReport();
        if (baseReport != null)
        {
            r.Health = baseReport.Health;
            r.TecnicoContato = baseReport.TecnicoContato;
            r.Dumps.AddRange(baseReport.Dumps);
            r.Events.AddRange(baseReport.Events);
            r.Suspects.AddRange(baseReport.Suspects);
            r.SlowdownFindings.AddRange(baseReport.SlowdownFindings);
            r.Warnings.AddRange(baseReport.Warnings);
            foreach (var s in baseReport.Steps)
                if (s.StepName != "Correções automáticas") r.Steps.Add(s);
        }

        var w = new ReportWriter();
        w.OnLine += ln => LiveLine?.Invoke(ln);
        WriterCreated?.Invoke(w);
        r.PedidoId = w.Pedido ?? "";
        var monitor = new TemperatureMonitor();

        w.Begin("Correções DiagPC");
        w.Line("Correção em separado — diagnóstico foi apresentado ao cliente.");

        // A SMART failure must not block the fixes.
        try { SmartChecker.Fill(r.Health); } catch { }

        try
        {
            w.Step("0 — Ponto de restauração");
            Report(5, "Criando ponto de restauração...");
            var rp = await RunProc("powershell.exe",
                "-NoProfile -Command \"Checkpoint-Computer -Description 'DiagPC' -RestorePointType 'MODIFY_SETTINGS'\"", 120000);
            // Output containing "erro" or "error" in any case counts as failure. The fixes go
            // ahead either way.
            w.Line("  " + (rp.Contains("erro", StringComparison.OrdinalIgnoreCase)
                         || rp.Contains("error", StringComparison.OrdinalIgnoreCase)
                ? "Ponto de restauração não criado (proteção do sistema pode estar desligada) — prosseguindo."
                : "Ponto de restauração criado."));

            var pa = new PerformanceAnalyzer();
            await pa.AnalyzeAsync();
            var volumes = pa.Volumes;
            // Unlike step 11 in RunAsync, volumes still being encrypted also count here.
            var blActive = (await WindowsTweaks.GetBitLockerStatusAsync()).Where(b => b.ProtectionOn || b.EncryptionInProgress).ToList();
            var hasDgpu  = WindowsTweaks.DetectGpus().Any(g => g.IsDedicated);
            var defrag = new DefragTool();
            defrag.Progress += msg => LiveLine?.Invoke(msg);
            monitor.Initialize();
            var temps = monitor.ReadConsolidated();
            // As in RunAsync, -1 stands for "no temperature reading".
            double tmax = temps.Count > 0 ? temps.Max(t => t.Celsius) : -1;

            w.Step("1 — Correções do Windows e disco");
            var (corrText, fixedList) = await ApplyFixesAsync(defrag, r, volumes, blActive, hasDgpu, tmax, ct, l => LiveLine?.Invoke(l));
            Finish("Correções automáticas", Grade.Bom,
                fixedList.Count > 0 ? string.Join("; ", fixedList) : "Nenhuma correção necessária", corrText,
                "Reinicie o PC para concluir eventuais reparos pendentes.");
            // Called with parcial false, so the grade line is written as "NOTA GERAL".
            FinalizeReport(r, w);
            Report(100, "Correções concluídas");
        }
        catch (OperationCanceledException)
        {
            w.Canceled();
            w.Line("\n[CANCELADO]");
            FinalizeReport(r, w, parcial: true);
        }
        catch (Exception ex)
        {
            w.Fail();
            w.Line($"\n[ERRO: {ex.Message}]");
            FinalizeReport(r, w, parcial: true);
        }
        finally
        {
            monitor.Dispose();
            WindowsTweaks.DisableCrashPersistence();
        }
        return (r, w.FilePath);

        // Unlike the RunAsync version, this records no duration.
        void Finish(string stepName, Grade grade, string summary, string details = "", string recommendation = "")
        {
            var result = new StepResult
            {
                StepName = stepName,
                Grade = grade,
                Summary = summary,
            };
            w.Line($"  {GradeName(grade)} — {summary}");
            if (!string.IsNullOrEmpty(details)) w.Line(details);
            if (!string.IsNullOrEmpty(recommendation)) w.Line("  → " + recommendation);
            r.Steps.Add(result);
            StepCompleted?.Invoke(result);
        }
    }

    /// <summary>Converte o nível de temperatura em nota.</summary>
    static Grade LevelToGrade(TempLevel l) => l switch
    {
        TempLevel.Critical => Grade.Critico,
        TempLevel.Hot      => Grade.Alerta,
        TempLevel.Warm     => Grade.Bom,
        _                  => Grade.Otimo,
    };

    // Formata segundos para exibição legível — < 1s mostra "<1s" em vez de "0" (ambíguo).
    public static string FormatDuration(double seconds)
    {
        // Examples: 0.4 gives "<1s", 42.9 gives "42s", 75.3 gives "1m 15s".
        if (seconds < 1) return "<1s";
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalMinutes >= 1 ? $"{(int)ts.TotalMinutes}m {ts.Seconds}s" : $"{(int)ts.TotalSeconds}s";
    }

    // Nome da nota de uma etapa
    public static string GradeName(Grade g) => g switch
    {
        Grade.Otimo   => "ÓTIMO",
        Grade.Bom     => "BOM",
        Grade.Alerta  => "ALERTA",
        Grade.Ruim    => "RUIM",
        Grade.Critico => "CRÍTICO",
        _             => "?",
    };
}
