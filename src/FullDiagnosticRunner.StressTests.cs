/*
 * Runs the stress and peripheral phases of the full diagnostic as methods of the nested run
 * context. Each phase reports progress through runner.Report, writes detail lines through w and
 * ends by recording one graded step through RecordStep. CPU and GPU stress start only when monitor
 * returns temperature readings. While they run, readings are polled every 3 s to track the peak.
 * Grades come from peak temperature thresholds (85 °C for an alert, 95 °C for critical) or from
 * marker substrings searched in the text each test returns. All phases share the outer
 * cancellation token ct.
 */
namespace DiagPC;

/// <summary>
/// Executa a bateria completa, em fases: stresses (CPU, GPU, RAM) e periféricos.
/// Tudo documentado no relatório.
/// </summary>
public partial class FullDiagnosticRunner
{
internal sealed partial class RunContext
{
    /// <summary>
    /// Starts only if the consolidated reading has at least one sensor of any kind. An exception
    /// while reading counts as no sensors.
    /// </summary>
    internal async Task RunCpuStressAsync()
    {
        // CPU stress: só roda com sensor térmico ativo.
        runner.Report(55, "Estressando CPU — se o PC travar aqui, a etapa fica registrada no relatório...");
        bool sensoresConsolidados;
        try { sensoresConsolidados = monitor.ReadConsolidated().Count > 0; }
        catch { sensoresConsolidados = false; }
        // The else below belongs to this if, not to the try. The catch therefore covers only the
        // stress branch, and the no-sensor branch records its own step.
        if (sensoresConsolidados)
        try
        {
            // A linked source lets the thermal guard cancel the stress without cancelling the
            // whole run. Outer cancellation through ct still reaches the stress.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var stressTask = stress.StressCpuAsync(60, cts.Token);
            double peakC = 0, peakCpu = 0;
            string peakComp = "";
            bool abortado = false;
            // Polls until the stress task finishes. peakC is the hottest reading of any sensor,
            // with its component name. peakCpu only counts readings whose Kind starts with "Cpu".
            while (!stressTask.IsCompleted)
            {
                foreach (var r in monitor.ReadConsolidated())
                {
                    if (r.Celsius > peakC) { peakC = r.Celsius; peakComp = r.Component; }
                    if (r.Kind.StartsWith("Cpu") && r.Celsius > peakCpu) peakCpu = r.Celsius;
                }
                // abortado makes the cancel and the log line happen once. The loop keeps polling
                // until the stress task actually observes the cancellation.
                if (peakCpu >= 105 && !abortado)
                {
                    abortado = true;
                    cts.Cancel();
                    w.Line($"  *** ESTRESSE ABORTADO: CPU a {peakCpu:F0}°C — proteção contra dano térmico ***");
                }
                // Readings of 0 or below never raise peakC, so with no positive reading the
                // message shows "sem sensor".
                runner.Report(55, $"CPU sob estresse — pico térmico: {(peakC > 0 ? peakC + "°C" : "sem sensor")}");
                await Task.Delay(3000);
            }
            // If the stress task faults, this await rethrows into the catch below, and the step is
            // recorded as Ruim.
            var cpuStress = await stressTask;
            w.Line("  " + cpuStress.Replace("\n", "\n  "));
            if (peakC > 0) w.Line($"  Pico térmico sob carga: {peakComp} a {peakC:F0} °C");
            // Both flags depend on these exact substrings appearing in the returned text. Any
            // change to the stress report wording changes the grading.
            bool ciclosInterrompidos = cpuStress.Contains("CANCELADO");
            bool erroCalculo = cpuStress.Contains("ERRO DE CALCULO");

            // Referência: temperatura dos cores; sem ela, o pico geral (VRM/SOC/package)
            double cpuRef = peakCpu > 0 ? peakCpu : peakC;
            // An interruption outranks a calculation error here, then the heat thresholds apply.
            // For example, cpuRef 90 gives Alerta and 97 gives Critico.
            Grade cpuGrade = ciclosInterrompidos ? Grade.Alerta
                : erroCalculo ? Grade.Ruim
                : cpuRef >= 95 ? Grade.Critico
                : cpuRef >= 85 ? Grade.Alerta
                : Grade.Bom;
            // This checks the calculation error before the interruption, unlike the grade above.
            // An interrupted run that also reported a calculation error is graded Alerta but
            // summarised as a calculation error.
            string cpuSum = erroCalculo
                ? "Erros de cálculo durante o estresse de CPU"
                : ciclosInterrompidos
                    ? (abortado ? "Abortado — temperatura crítica" : "Interrompido — inconclusivo")
                    : (peakC > 0 ? $"Estável sob carga; pico térmico {peakC:F0} °C" : "Estável sob carga");
            // Each branch mirrors the summary above. The empty action is kept for a stable run
            // under 85 °C.
            string cpuAction = erroCalculo
                ? "Erro de cálculo confirmado sob carga — verifique fonte de alimentação, overclock e temperatura. CPU instável."
                : ciclosInterrompidos
                    ? (abortado ? "Estresse abortado por temperatura crítica — a CPU passou de 105°C. URGENTE: limpeza de coolers, pasta térmica, ventilação. A máquina está perto do desligamento de emergência."
                                 : "Teste interrompido — resultado inconclusivo; execute completo para laudo.")
                : cpuRef >= 95
                    ? "Perigo térmico! O desempenho máximo do processador foi LIMITADO automaticamente para 90% (desativa turbo boost) para proteger o hardware.\nO que fazer: limpeza de coolers, troca de pasta térmica, verificar ventilação.\nO limite é revertido automaticamente pela correção quando a temperatura normalizar."
                : cpuRef >= 85
                    ? "Temperatura alta sob carga — pode causar thermal throttling (lentidão). Revise refrigeração; se persistir, considere limitar desempenho da CPU/GPU."
                    : "";

            // Proteção ativa: PROCTHROTTLEMAX=90 (limita boost a 90%) quando
            // atingiu zona perigosa. Reversível automaticamente pela correção.
            if (cpuRef >= 95 && !erroCalculo && !ciclosInterrompidos)
            {
                // Changes the AC value of the current power scheme: maximum processor state to 90,
                // then boost mode 0. The third call re-activates the scheme so the new values take
                // effect.
                await RunProc("powercfg.exe", "/setacvalueindex SCHEME_CURRENT SUB_PROCESSOR PROCTHROTTLEMAX 90", 15000);
                await RunProc("powercfg.exe", "/setacvalueindex SCHEME_CURRENT SUB_PROCESSOR PERFBOOSTMODE 0", 15000); // desativa turbo
                await RunProc("powercfg.exe", "/setactive SCHEME_CURRENT", 15000);
                // Writes the current time in round-trip ("o") format to a marker file in the
                // report directory. A write failure is ignored, so the throttle is still logged.
                try { File.WriteAllText(Path.Combine(ReportWriter.ReportDir, "cpu_throttle.marker"), DateTime.Now.ToString("o")); } catch { }
                w.Line("  *** PROTEÇÃO TÉRMICA ATIVADA: PROCTHROTTLEMAX=90 (turbo boost limitado) ***");
                w.Line("      Reversível automaticamente na correção quando a temperatura normalizar");
            }

            // Appends the peak line to the details only when a positive temperature was seen.
            RecordStep("Estresse de CPU", cpuGrade, cpuSum, cpuStress + (peakC > 0 ? $"\nPico térmico: {peakC:F0} °C" : ""), cpuAction);
        }
        catch (Exception ex)
        {
            // Catches any exception from the stress branch, including one thrown by RunProc or
            // rethrown by the awaited stress task, and records it as Ruim.
            RecordStep("Estresse de CPU", Grade.Ruim, "Falha ao executar estresse", ex.Message, "Verifique se o processo não foi bloqueado pelo antivírus.");
        }
        else
        {
            // A missing sensor is recorded as an alert step instead of silently skipping the test.
            w.Line("  Estresse de CPU NAO executado — nenhum sensor térmico acessível.");
            w.Line("  Sem medir temperatura o teste é risco cego: máquina com cooler falho");
            w.Line("  torraria sem proteção. Instale o PawnIO/sensores ou use o teste de RAM.");
            RecordStep("Estresse de CPU", Grade.Alerta,
                "Não executado — sem sensores térmicos",
                "Nenhuma leitura de temperatura disponível nesta máquina.",
                "Stress sem monitoramento térmico é risco cego. Verifique por que os sensores não respondem (driver PawnIO, placa-mãe genérica) — isso por si só já é um achado do diagnóstico.");
        }
    }

    /// <summary>
    /// Runs the Direct3D 11 stress with a VRAM check, or a winsat benchmark when Direct3D 11 is
    /// unavailable. A sensor block or missing readings skip it with an alert.
    /// </summary>
    internal async Task RunGpuStressAsync()
    {
        // ============ GPU STRESS — Direct3D 11 com telemetria ============
        runner.Report(63, "Estressando GPU — travamentos aqui indicam placa de vídeo/driver/VRM...");
        // GPU stress — pedido do usuário: NUNCA roda sem monitoramento
        // térmico (máquina com cooler falho trabalharia sem proteção).
        bool gpuSensorBloqueado = TemperatureMonitor.GpuSensorBlocked;
        // A static flag on TemperatureMonitor. When it is set, no GPU load runs at all.
        if (gpuSensorBloqueado)
        {
            w.Line("  Estresse de GPU NÃO executado — probe térmico bloqueado nesta máquina.");
            w.Line("  Stress sem monitoramento térmico é risco cego (pedido do usuário).");
            RecordStep("Estresse de GPU", Grade.Alerta,
                "Não executado — sem monitoramento térmico",
                "Probe de sensores da GPU bloqueado (já causou tela azul nesta máquina).",
                "O bloqueio do probe por BSOD anterior já aponta driver de vídeo instável — reinstale do zero (DDU + fabricante). Stress de GPU exige monitoramento térmico funcional.");
        }
        else
        {
            bool gpuSensors;
            // Unlike the CPU check, this needs a reading whose Kind starts with "Gpu" or "Cpu". A
            // CPU sensor alone is enough to proceed.
            try { gpuSensors = monitor.ReadConsolidated().Any(x => x.Kind.StartsWith("Gpu") || x.Kind.StartsWith("Cpu")); }
            catch { gpuSensors = false; }
            if (!gpuSensors)
            {
                w.Line("  Estresse de GPU NÃO executado — nenhum sensor térmico acessível.");
                w.Line("  Stress sem monitoramento é risco cego: GPU com cooler falho torraria sem proteção.");
                RecordStep("Estresse de GPU", Grade.Alerta, "Não executado — sem sensores térmicos",
                    "Nenhuma leitura de temperatura disponível nesta máquina.",
                    "Stress sem monitoramento térmico é risco cego. Verifique os sensores (driver PawnIO) — isso por si só já é um achado do diagnóstico.");
            }
            else try
            {
                using var ctsGpu = CancellationTokenSource.CreateLinkedTokenSource(ct);
                double gpuPeakProbe = 0; string gpuComp = "";
                // Local function that raises the shared gpuPeakProbe and gpuComp from all
                // consolidated readings, not only GPU ones. Read errors are swallowed so a failing
                // sensor does not stop the stress. It returns null until a positive reading is
                // seen.
                double? BumpDuring()
                {
                    try
                    {
                        foreach (var x in monitor.ReadConsolidated())
                            if (x.Celsius > gpuPeakProbe) { gpuPeakProbe = x.Celsius; gpuComp = x.Component; }
                    }
                    catch { }
                    return gpuPeakProbe > 0 ? gpuPeakProbe : null;
                }
                // Probe durante o STRESS (45s): mostra pico real em tempo real.
                Action<string> gpuProgress = s => runner.Report(63, s);
                // Progress text from the stress is forwarded at 63%. The handler is removed after
                // the await.
                stress.Progress += gpuProgress;
                GpuStressResult gr = await stress.StressGpuVramAsync(45, gpuSensorBloqueado ? null : BumpDuring, ctsGpu.Token);
                stress.Progress -= gpuProgress;   // o teste de RAM reporta na própria faixa (70)

                // A null Error means the Direct3D path ran. Otherwise the fallback branch uses
                // winsat.
                if (gr.Error == null)
                {
                    foreach (var l in gr.SpecLines) w.Line("  " + l);
                    // The peak the stress reported takes priority over the probe peak. The
                    // component name still comes from the probe.
                    double gpuPeak = gr.TempPeakC ?? gpuPeakProbe;
                    if (gpuPeak > 0) w.Line($"  Pico térmico da GPU: {gpuComp} a {gpuPeak:F0} °C");

                    Grade gg; string gs, ga;
                    // Priority order: device removal, then VRAM mismatches, then temperature. A
                    // removed device is critical whatever the temperature.
                    if (gr.DeviceRemovedReason != null)
                    {
                        // 887A0006: TDR — o Windows resetou a placa por travamento
                        gg = Grade.Critico;
                        gs = $"Driver de vídeo caiu sob carga (código {gr.DeviceRemovedReason})";
                        ga = $"O Windows resetou o driver de vídeo durante o estresse (TDR 887A0006) — provável incompatibilidade de driver sob carga pesada.\n{OemDriverAssistant.GetBestGpuDriverRecommendation(true)}";
                    }
                    else if (gr.VramMismatches > 0)
                    {
                        gg = Grade.Critico;
                        gs = $"VRAM defeituosa — {gr.VramMismatches} bytes divergiram na verificação";
                        ga = "A memória de vídeo não retornou o padrão gravado — células de VRAM com defeito. Sintomas típicos: artefatos na tela, jogos/programas 3D travando, telas azuis em vídeo. Não é software — a GPU precisa de reparo em bancada ou substituição.";
                    }
                    else
                    {
                        // Example: a peak of 88 °C gives Alerta, and 0 (no reading) gives Bom.
                        gg = gpuPeak >= 95 ? Grade.Critico : gpuPeak >= 85 ? Grade.Alerta : Grade.Bom;
                        // Integer division gives whole megabytes. For example, 536870912 verified
                        // bytes prints as 512 MB.
                        gs = $"VRAM íntegra ({gr.VramVerifiedBytes / (1024 * 1024)} MB verificados byte a byte)"
                             + (gpuPeak > 0 ? $"; pico {gpuPeak:F0} °C" : "")
                             + $" · banda {gr.VramBandwidthGBs:F1} GB/s";
                        ga = gpuPeak >= 95 ? "GPU superaquecendo — limpeza, pasta térmica do chipset gráfico e ventilação do gabinete. Se persistir, limite o clock via software do fabricante."
                             : gpuPeak >= 85 ? "GPU quente sob carga — revise refrigeração; limite desempenho se necessário."
                             : "";
                    }
                    if (gpuSensorBloqueado)
                    {
                        gs += " · probe térmico desligado";
                        if (gg == Grade.Bom) gg = Grade.Alerta;
                        ga = (ga == "" ? "" : ga + " ") + "ATENÇÃO: esta máquina já travou (tela azul dxgkrnl.sys) ao ler sensores da GPU — sintoma clássico de driver de vídeo instável/corrompido. Reinstale o driver do zero (DDU + driver do fabricante). Se persistir, teste a GPU em bancada.";
                    }
                    // The details hold the spec lines only, while the summary carries the peak and
                    // bandwidth.
                    RecordStep("Estresse de GPU", gg, gs, string.Join("\n", gr.SpecLines), ga);
                }
                else
                {
                    // Fallback winsat (sem VRAM test)
                    w.Line($"  Direct3D 11 indisponível ({gr.Error}) — usando winsat.");
                    // The winsat stress takes no token, so ct cannot stop it.
                    var gpuTask = stress.StressGpuAsync();
                    double peakWinSat = gpuPeakProbe;
                    // Polls every 3 s while the benchmark runs, and each call raises gpuPeakProbe.
                    while (!gpuTask.IsCompleted) { if (!gpuSensorBloqueado) BumpDuring(); await Task.Delay(3000); }
                    peakWinSat = Math.Max(peakWinSat, gpuPeakProbe);
                    var gpuStress = await gpuTask;
                    w.Line("  " + gpuStress.Replace("\n", "\n  "));
                    // Uses the same 85 °C and 95 °C thresholds as the Direct3D path, but without
                    // any VRAM result.
                    Grade gg = peakWinSat >= 95 ? Grade.Critico : peakWinSat >= 85 ? Grade.Alerta : Grade.Bom;
                    RecordStep("Estresse de GPU", gg,
                        peakWinSat > 0 ? $"Benchmark concluído; pico {peakWinSat:F0} °C (sem teste de VRAM)" : "Benchmark concluído (sem teste de VRAM)",
                        gpuStress,
                        peakWinSat >= 95
                            ? "GPU superaquecendo — limpeza, pasta térmica do chipset gráfico e ventilação do gabinete. Se persistir, limite o clock via software do fabricante."
                            : peakWinSat >= 85 ? "GPU quente sob carga — revise refrigeração; limite desempenho se necessário." : "");
                }
            }
            catch (Exception ex)
            {
                // Unexpected GPU failures are graded Alerta, whereas CPU stress failures are
                // graded Ruim.
                RecordStep("Estresse de GPU", Grade.Alerta, "Não executado", ex.Message, "Falha inesperada no teste de GPU — reporte ao suporte BRAVOFEN.");
            }
        }
    }

    internal async Task RunRamTestAsync()
    {
        // MEM TEST
        runner.Report(70, "Testando RAM...");
        // Forwards RAM test progress at 70%.
        stress.Progress += s => runner.Report(70, s);
        string memTest;
        try
        {
            // An exception becomes the result text, so the output is still written and recorded.
            memTest = await stress.StressRamAsync(90, ct);
        }
        catch (Exception ex)
        {
            memTest = "Erro: " + ex.Message;
        }
        w.Line("  " + memTest.Replace("\n", "\n  "));
        // A cancelled test ends the run instead of being graded as passed.
        ct.ThrowIfCancellationRequested();
        // Grading relies on these exact substrings in the returned text. A detected corruption
        // outranks a failed allocation.
        bool memErrors = memTest.Contains("PROBLEMA DETECTADO");
        bool memalloc = memTest.Contains("Não foi possível alocar");
        RecordStep("Memória RAM",
            memErrors ? Grade.Critico : (memalloc ? Grade.Alerta : Grade.Bom),
            memErrors ? "Corrupção de dados detectada na RAM" : (memalloc ? "Pouca memória livre para testar" : "Teste de padrões passou sem erros"),
            memTest,
            memErrors ? "Memória defeituosa — identifique o pente ruim (teste um por vez) e substitua. Faça backup dos dados."
            : memalloc ? "RAM quase cheia — feche programas e repita; considere upgrade."
            : "Nota: teste completo só com MemTest86+ em pendrive bootável.");
    }

    internal async Task RunPeripheralsAsync()
    {
        // ============ PERIPHERALS ============
        runner.Report(84, "Detectando periféricos...");
        // DetectAll runs on the thread pool. ct only prevents it from starting if cancellation was
        // already requested.
        var peripherals = await Task.Run(() => PeripheralChecker.DetectAll(), ct);
        w.Line(PeripheralChecker.Summarize(peripherals));
        foreach (var p in peripherals.Where(p => p.HasError))
            w.Line($"  ERRO: {p.Category} — {p.Name} ({p.Status})");

        // Example: 0 errors gives Bom, 1 or 2 give Alerta, and 3 or more give Ruim.
        int errCount = peripherals.Count(p => p.HasError);
        RecordStep("Periféricos",
            errCount > 2 ? Grade.Ruim : (errCount > 0 ? Grade.Alerta : Grade.Bom),
            errCount == 0 ? "Todos os periféricos detectados sem erro" : $"{errCount} periférico(s)/dispositivo(s) com erro de driver",
            string.Join("\n", peripherals.Select(p => $"{p.Category}: {p.Name} — {p.Status}")),
            errCount > 0
                ? "Dispositivos com erro = driver quebrado ou porta com defeito. Use a aba 'Periféricos' para testes físicos guiados (teclado, mouse, som, USB)."
                : "Para testes físicos de teclado/mouse/som/webcam/USB, use a aba 'Periféricos'.");
    }
}
}
