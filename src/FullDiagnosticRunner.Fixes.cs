/*
 * Runs the automatic repair phase of the full diagnosis as one fixed sequence. The sequence covers
 * driver installs, Windows integrity repair, temp cleanup, disk optimization, power, GPU and
 * display tweaks, memory settings, BitLocker decryption, thermal throttling, OEM driver tools,
 * Windows Update normalization, network reset, orphan driver removal, an NTFS scan and a driver
 * backup. Every step reports a progress percentage, writes its output into one shared transcript
 * and may add a short result label to a list; both are returned together. Most steps decide their
 * label by searching helper or tool output for known Portuguese or English phrases, so labels
 * depend on that exact wording. The static helpers below filter noisy tool output, flag timeouts
 * or short output as inconclusive, read boot time from the event log, count startup entries and
 * test for administrator rights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Grade = DiagPC.DiagnosisReport.Grade;

namespace DiagPC;

/// <summary>Diagnóstico completo + otimização + drivers OEM — o equivalente do PowerShell BRAVOFEN.</summary>
public partial class FullDiagnosticRunner
{
    /// <summary>
    /// Returns the whole transcript plus the ordered list of actions taken, for the caller's
    /// report. The Report calls move progress from 55 to 99, so this phase fills the end of the
    /// overall bar. The token is only handed to Task.Run calls and the driver backup; the other
    /// steps run to completion regardless of cancellation.
    /// </summary>
    private async Task<(string Output, List<string> Executed)> ApplyFixesAsync(
        DefragTool defrag, DiagnosisReport r, List<VolumeInfo> volumes,
        List<WindowsTweaks.BitLockerStatus> blActive, bool hasDedicatedGpu, double tempAtual,
        CancellationToken ct, Action<string>? log = null)
    {
        var sb = new StringBuilder();
        var executed = new List<string>();
        // Each line goes both to the optional live callback and to the returned buffer, so the UI
        // can show progress while the full transcript is still built.
        void L(string s) { log?.Invoke(s); sb.AppendLine(s); }

        // ---- BIBLIOTECA PRÓPRIA BRAVOFEN PRIMEIRO: drivers da loja são a fonte confiável.
        // Instalada antes do Windows Update para que os hardware IDs conferidos localmente
        // tenham prioridade (e nada do Windows Update sobrescreva).
        Report(55, "Consultando biblioteca de drivers BRAVOFEN...");
        L("  Verificando dispositivos com erro na biblioteca própria...");
        try
        {
            // Streams per-device progress through the callback while it runs, then returns a
            // multi-line summary that is echoed below.
            var defLib = await DriverLibraryInstaller.TryInstallAsync(DiagPcApi.SavedToken,
                s => L("  " + s));
            // Only the first 15 non-blank summary lines are echoed, which keeps a long device list
            // from flooding the transcript.
            foreach (var line in defLib.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(15))
                L("  " + line.Trim());
            // A success label needs "resolvido" and must not contain " 0 resolvido". For example,
            // "10 resolvido" still counts, because the leading space in the guard does not match
            // the "1".
            if (defLib.Contains("resolvido") && !defLib.Contains(" 0 resolvido"))
                executed.Add("Drivers instalados pela biblioteca BRAVOFEN");
        }
        catch (Exception ex) { L("  Biblioteca de drivers falhou: " + ex.Message); }

        // A biblioteca salva o mesmo pacote via pnputil; qualquer tentativa de driver
        // diferente do Windows Update (nativa ou indireta) é bloqueada a partir de agora.
        try { DriverLibraryInstaller.ApplyWuDriverProtection(s => L(s)); } catch { }

        // ---- DRIVERS via Windows Update: o serviço é ativado de verdade para a instalação ---
        Report(58, "Procurando drivers no Windows Update...");
        L("  Atualizando drivers via Windows Update...");
        // Desativação administrativa por política (gpedit) — reativa o serviço temporariamente
        // para a atualização e restaura depois.
        var wuAvisoInicial = DriverUpdater.CheckWindowsUpdateService();
        // A non-null warning means the service was turned off administratively. It is logged
        // before the temporary reactivation so the transcript shows why the service state changes.
        if (wuAvisoInicial != null)
        {
            L("  ⚠ " + wuAvisoInicial);
            L("  Reativando o serviço temporariamente (restaurado ao final)...");
        }
        // Stays true only when the driver install outlives its wait. The finally block reads it to
        // choose between restoring the original service state and leaving the service running.
        var wuInstalacaoViva = false;
        // If the service cannot be started, the whole driver search is skipped and only the
        // "indisponível" label is recorded.
        if (await WindowsTweaks.EnsureWindowsUpdateRunningAsync())
        {
            try
            {
                // Each progress line from the updater is indented and logged live; the returned
                // text is then used both for the echo and for classification.
                var drv = await DriverUpdater.InstallDriversAsync(s => L("  " + s));
                foreach (var line in drv.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(20))
                    L("  " + line.Trim());
                // A background install is detected from the timeout wording in the returned text.
                // The checks then go in order: still running, result "código 2" or "código 3"
                // (drivers updated), any "erro" in any case (manual check), otherwise nothing
                // pending.
                wuInstalacaoViva = drv.Contains("excedeu") || drv.Contains("continua em segundo plano");
                if (wuInstalacaoViva)
                    executed.Add("Windows Update: instalação excedeu o tempo — continua em segundo plano (serviço mantido ativo)");
                else if (drv.Contains("Instalação: código 2") || drv.Contains("código 3"))
                    executed.Add("Drivers atualizados via Windows Update");
                else if (drv.Contains("erro", StringComparison.OrdinalIgnoreCase))
                    executed.Add("Windows Update: verificação de drivers com erro — verifique manualmente");
                else
                    executed.Add("Drivers verificados (nenhum pendente no Windows Update)");
            }
            catch (Exception ex) { L("  Driver update falhou: " + ex.Message); }
            finally
            {
                // Se uma instalação ainda está em andamento em segundo plano, mantemos o
                // serviço ATIVO; caso contrário o estado original é restaurado.
                if (!wuInstalacaoViva)
                    await WindowsTweaks.RestoreWindowsUpdateStateAsync();
                else
                    L("  Serviço Windows Update MANTIDO ativo — instalação de driver ainda em andamento em segundo plano.");
            }
        }
        else
        {
            // Logged when EnsureWindowsUpdateRunningAsync returns false. No restore call is made
            // on this path because nothing was started.
            L("  Não foi possível ativar o serviço Windows Update — drivers ficam pendentes.");
            executed.Add("Windows Update indisponível — drivers não atualizados");
        }

        // ---- SFC + DISM: reparo da integridade do Windows ---
        Report(65, "SFC /scannow (5-10 min)...");
        L("  Executando SFC /scannow — repara arquivos do Windows (pode levar minutos)...");
        // Encoding.Unicode makes the output decode as UTF-16. The timeout is 600,000 ms, i.e. 10
        // minutes.
        var sfcOut = await RunProc("sfc.exe", "/scannow", 600_000, Encoding.Unicode);
        // The keyword list is bilingual so the summary works on Portuguese and English Windows. If
        // no line matches, SummarizeProcOutput falls back to the last four meaningful lines.
        var sfcSummary = SummarizeProcOutput(sfcOut, new[] { "não encontrou", "integrity violations", "encontrou arquivos corrompidos", "successfully repaired", "corrupted files" });
        L("  " + sfcSummary);
        // Um SFC que encontrou corrupção e NÃO conseguiu reparar não pode ser marcado como "reparado".
        bool sfcCantPerformRepair = sfcOut.Contains("não pôde reparar", StringComparison.OrdinalIgnoreCase) ||
                                    sfcOut.Contains("não pode reparar", StringComparison.OrdinalIgnoreCase) ||
                                    sfcOut.Contains("could not repair", StringComparison.OrdinalIgnoreCase) ||
                                    sfcOut.Contains("unable to repair", StringComparison.OrdinalIgnoreCase);
        // Checked only after the cannot-repair test fails. Output that reports both repaired and
        // unrepaired files is therefore never labelled as fixed.
        bool sfcFixedSomething = !sfcCantPerformRepair &&
                                 (sfcOut.Contains("successfully repaired", StringComparison.OrdinalIgnoreCase) ||
                                  sfcOut.Contains("reparados com êxito", StringComparison.OrdinalIgnoreCase) ||
                                  sfcOut.Contains("reparou", StringComparison.OrdinalIgnoreCase));
        // Label precedence is: unrepaired corruption, then repaired, then inconclusive (short
        // output, timeout or start failure), then clean.
        executed.Add(sfcCantPerformRepair ? "SFC: corrupção encontrada mas NÃO reparada — requer atenção" :
                     sfcFixedSomething ? "SFC: reparou arquivos corrompidos" :
                     Inconclusive(sfcOut) ? "SFC: resultado inconclusivo (timeout/falha) — verificar manualmente" :
                     "SFC: Windows verificado");

        Report(75, "DISM — verificando imagem do Windows...");
        L("  Verificando imagem do Windows (DISM /CheckHealth)...");
        // CheckHealth gets a 3-minute limit. The much longer RestoreHealth, with 900,000 ms or 15
        // minutes, runs only when CheckHealth reports the image as repairable.
        var dismOut = await RunProc("dism.exe", "/Online /Cleanup-Image /CheckHealth", 180_000);
        if (dismOut.Contains("repairable", StringComparison.OrdinalIgnoreCase) ||
            dismOut.Contains("reparável", StringComparison.OrdinalIgnoreCase))
        {
            L("  Imagem corrompida — executando DISM /RestoreHealth...");
            var restore = await RunProc("dism.exe", "/Online /Cleanup-Image /RestoreHealth", 900_000);
            L("  " + SummarizeProcOutput(restore, new[] { "restore", "completada", "error" }));
            // Success is recognized only by "successfully" or "êxito"; any other output, including
            // a timeout, gives the manual-check label.
            executed.Add(restore.Contains("successfully", StringComparison.OrdinalIgnoreCase) || restore.Contains("êxito", StringComparison.OrdinalIgnoreCase)
                ? "DISM: imagem do Windows reparada" : "DISM: reparo não concluído — verificar manualmente");
        }
        else if (Inconclusive(dismOut))
        {
            L("  DISM sem resultado conclusivo (timeout/falha) — verificar manualmente.");
            executed.Add("DISM: inconclusivo — verificar manualmente");
        }
        else
        {
            L("  Imagem do Windows íntegra.");
            executed.Add("DISM: imagem íntegra");
        }

        // ---- Limpeza de disco -------------------------------------------
        Report(80, "Limpando arquivos temporários...");
        L("  Limpando arquivos temporários e caches...");
        // Cleanup streams its own progress lines and returns a summary whose freed-space figure is
        // parsed below.
        var cleanup = await DiskCleanup.CleanAsync(s => L("  " + s));
        foreach (var line in cleanup.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(12))
            L("  " + line.Trim());
        // Takes the first "<n> MB liberados" figure. For example, "512 MB liberados" gives the
        // label "Limpeza: 512 MB liberados", while a figure of 0 or no match gives the generic
        // label.
        var mbMatch = Regex.Match(cleanup, @"(\d+) MB liberados");
        if (mbMatch.Success && int.Parse(mbMatch.Groups[1].Value) > 0)
            executed.Add("Limpeza: " + mbMatch.Groups[1].Value + " MB liberados");
        else
            executed.Add("Limpeza de temporários executada");

        // Otimização inteligente: SSD → TRIM (nunca desfragmenta); HDD fragmentado → desfragmenta.
        Report(85, "Otimizando discos (TRIM/desfragmentação)...");
        L("  Otimização inteligente: SSD recebe TRIM; HDD fragmentado recebe desfragmentação...");
        // The SSD/HDD decision is made inside OptimizeSmartAsync from the volumes the caller
        // collected.
        var defragOut = await defrag.OptimizeSmartAsync(volumes);
        // Unlike the other echoes, this keeps the last 20 lines, where the per-volume outcomes are
        // printed.
        foreach (var line in defragOut.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(20))
            L("  " + line.Trim());
        // Both labels can be added in one run when the machine has SSDs and fragmented HDDs,
        // because each is found by its own marker phrase.
        if (defragOut.Contains("executando apenas TRIM"))
            executed.Add("TRIM executado em SSD");
        if (defragOut.Contains("→ desfragmentando"))
            executed.Add("HDD desfragmentado");

        // ---- Desempenho máximo (igual ao BRAVOFEN/PowerShell) ----------------
        Report(90, "Configurando desempenho...");
        L("  Configurando plano de energia Alto desempenho...");
        // The helper's result text is logged, but the label is added whatever it says.
        L("  " + await WindowsTweaks.SetHighPerformancePowerPlan());
        executed.Add("Plano Alto desempenho ativo");

        // The preferred-GPU setting is applied only when the caller detected a dedicated GPU.
        if (hasDedicatedGpu)
        {
            L("  Definindo GPU dedicada como preferida...");
            // Replace re-indents every line of a multi-line result so it lines up with the rest of
            // the transcript.
            L("  " + WindowsTweaks.SetHighPerformanceGpuDefault().Replace("\n", "\n  ").TrimEnd());
            executed.Add("GPU dedicada definida como preferida");
        }

        L("  Desativando transparência da interface...");
        L("  " + WindowsTweaks.DisableTransparency());
        executed.Add("Transparência desativada");

        L("  Configurando tolerância a TDR de vídeo (TdrDelay)...");
        // The value 8 passed here is what the label states as 8 seconds; keep the two in step if
        // it changes.
        L("  " + WindowsTweaks.ConfigureTdrDelay(8));
        executed.Add("Tolerância TdrDelay de vídeo configurada (8s)");

        // Memória virtual + RAM (pagefile gerenciado, compressão de memória)
        Report(92, "Otimizando memória virtual e RAM...");
        L("  Otimizando memória virtual (pagefile) e RAM...");
        // Collect runs on the thread pool with the token. A token cancelled before it starts makes
        // this await throw, which ends the whole method, since nothing here catches it.
        var mem = await Task.Run(MemoryOptimizer.Collect, ct);
        if (!mem.Gerenciado)
        {
            L("  Pagefile não gerenciado pelo sistema — reativando...");
            var pagefile = MemoryOptimizer.EnableManagedPagefile();
            L("  " + pagefile);
            // The label is skipped when the result text starts with "Falha", so a failed pagefile
            // change is only logged.
            if (!pagefile.StartsWith("Falha")) executed.Add("Pagefile gerenciado reativado (vale após reiniciar)");
        }
        else
        {
            L($"  Pagefile gerenciado: {mem.PagefileTotalMb} MB alocados " +
              $"({mem.PagefileUsadoMb} MB em uso, commit {mem.CommitPct:F0}%).");
        }

        // CompressaoAtiva is three-valued. False enables compression, true only logs, and null
        // (state unknown) does nothing at all.
        if (mem.CompressaoAtiva == false)
        {
            L("  Compressão de memória desativada — reativando...");
            L("  " + MemoryOptimizer.EnableMemoryCompression());
            executed.Add("Compressão de memória ativada");
        }
        else if (mem.CompressaoAtiva == true)
        {
            L("  Compressão de memória: já ativa.");
        }

        // Working sets: o trim causa disk thrashing em HDD (cada app re-pagina do zero),
        // por isso não é feito no automático.
        L("  Liberação de working sets: não executada (causa disk thrashing em HDD — use o botão manual se necessário).");

        // Display: resolução nativa + refresh máximo + escala de texto ideal.
        L("  Verificando resolução e escala da tela...");
        // Each monitor is checked on its own for resolution and refresh, then separately for text
        // scale.
        var mons = await Task.Run(DisplayAudit.Collect, ct);
        foreach (var m in mons)
        {
            // When the resolution is below native, the native mode at its maximum refresh is
            // applied in one call.
            if (m.AbaixoDaNativa)
            {
                L($"  {m.Nome}: {m.AtualW}x{m.AtualH}@{m.AtualHz}Hz → nativa {m.NativoW}x{m.NativoH}@{m.MaxHzNativo}Hz...");
                L("  " + DisplayAudit.ApplyNativeResolution(m));
                executed.Add($"Resolução nativa aplicada ({m.NativoW}x{m.NativoH})");
            }
            else if (m.MaxHzNativo > 0 && m.AtualHz < m.MaxHzNativo - 20)
            {
                L($"  {m.Nome}: subindo para {m.MaxHzNativo}Hz na resolução atual...");
                // Passes a copy whose native width and height equal the current ones, so the
                // requested mode is the current size at the maximum refresh.
                L("  " + DisplayAudit.ApplyNativeResolution(new DisplayAudit.MonitorInfo
                    {
                        DeviceName = m.DeviceName, Nome = m.Nome,
                        AtualW = m.AtualW, AtualH = m.AtualH, AtualHz = m.AtualHz,
                        NativoW = m.AtualW, NativoH = m.AtualH, MaxHzNativo = m.MaxHzNativo
                    }));
                executed.Add($"Refresh {m.MaxHzNativo}Hz aplicado");
            }
            else
            {
                L($"  {m.Nome}: {m.AtualW}x{m.AtualH}@{m.AtualHz}Hz — já na configuração ideal.");
            }

            // Scale is raised only when it is 25 or more points under the recommended value. For
            // example, 100% against 125% gives 100 < 101, so it is raised to 125%.
            if (m.DpiPct < m.DpiRecomendado - 24)
            {
                L($"  Letras pequenas ({m.DpiPct}%) — ajustando escala para {m.DpiRecomendado}%...");
                L("  " + DisplayAudit.ApplyRecommendedDpi(m.DpiRecomendado));
                executed.Add($"Escala de texto {m.DpiRecomendado}% (vale após logoff)");
            }
            else if (m.DpiPct > m.DpiRecomendado + 49)
            {
                // Escala bem acima do recomendado é preservada — pode ser usuário que
                // pediu texto maior de propósito.
                L($"  Escala {m.DpiPct}% acima do recomendado ({m.DpiRecomendado}%) — mantida (pode ser preferência do usuário).");
            }
        }

        // ---- BitLocker (desativação via manage-bde, como o PowerShell) ---
        foreach (var b in blActive)
        {
            // Runs once per volume the caller found with BitLocker active. An empty list skips
            // this step.
            L("  Desativando BitLocker em " + b.Volume + "...");
            var blOut = await WindowsTweaks.DisableBitLockerAsync(b.Volume);
            L("  " + SummarizeProcOutput(blOut, new[] { "decryption", "descriptograf", "off", "desativad", "error", "erro" }));
            // Any of the keywords in any case counts as decryption started; otherwise the label
            // asks for a manual check.
            bool started = blOut.Contains("descriptograf", StringComparison.OrdinalIgnoreCase) ||
                           blOut.Contains("decryption", StringComparison.OrdinalIgnoreCase) ||
                           blOut.Contains("off", StringComparison.OrdinalIgnoreCase) ||
                           blOut.Contains("desativad", StringComparison.OrdinalIgnoreCase);
            executed.Add(started
                ? "BitLocker desativado em " + b.Volume + " (descriptografia em andamento)"
                : "BitLocker em " + b.Volume + ": desativação não confirmada — verificar manualmente");
        }

        // ---- Proteção térmica (PowerShell Limitar-Desempenho-CPU).
        if (tempAtual >= 85)
        {
            // The limit applies at 85 °C or above and also disables turbo boost.
            L($"  Temperatura alta agora ({tempAtual:F0}°C) — limitando CPU a 90% (desativa turbo boost)...");
            L("  " + await WindowsTweaks.LimitCpuPerformance(90));
            // The marker file records, with a round-trip timestamp, that this app applied the
            // limit. Later runs check for it before reverting. A failed write is ignored.
            var throttlePath = System.IO.Path.Combine(ReportWriter.ReportDir, "cpu_throttle.marker");
            try { System.IO.File.WriteAllText(throttlePath, DateTime.Now.ToString("o")); } catch { }
            executed.Add("CPU limitada a 90% — proteção térmica");
            L("  RECOMENDAÇÃO: limpeza de coolers + troca de pasta térmica.");
        }
        else
        {
            // A temperature of 0 or less is treated as no sensor reading.
            L(tempAtual > 0 ? $"  Temperatura atual {tempAtual:F0}°C — dentro do normal, sem limitação." :
                "  Sensor de temperatura inacessível — pulando proteção térmica.");
            // Se o diag anterior tinha limitado e a temp caiu abaixo de 80 °C, reverte
            var markerPath = System.IO.Path.Combine(ReportWriter.ReportDir, "cpu_throttle.marker");
            // Reverting needs both the marker and a real reading under 80 °C. At 82 °C, for
            // example, the limit is neither reapplied nor reverted, and the message below is
            // logged instead.
            if (System.IO.File.Exists(markerPath) && tempAtual > 0 && tempAtual < 80)
            {
                L("  Limite térmico anterior foi aplicado por este app — temperatura normal agora, revertendo...");
                L("  " + await WindowsTweaks.RestoreCpuPerformance());
                try { System.IO.File.Delete(markerPath); } catch { }
                executed.Add("Limite térmico da CPU revertido (100%) — temperatura normalizada");
            }
            else if (System.IO.File.Exists(markerPath))
            {
                L("  Limite térmico de 90% continua ativo (temperatura ainda elevada ou sem leitura).");
            }
        }

        // ---- Ferramentas OEM/drivers (PowerShell Instalar-Ferramenta-Oem-Drivers) ---
        var mfr = OemDriverAssistant.DetectManufacturer();
        // An empty manufacturer string is shown as "genérico".
        L("  Fabricante: " + (string.IsNullOrEmpty(mfr) ? "genérico" : mfr));
        // A null tool means no vendor tool is known for this manufacturer, and the generic helpers
        // are tried instead.
        var tool = OemDriverAssistant.PickTool(mfr);
        if (tool != null)
        {
            L("  Instalando ferramenta " + tool.Vendor + "...");
            var msg = await OemDriverAssistant.InstallToolAsync(tool);
            L(msg);
            // Only tools with a silent mode run the update here; otherwise the label tells the
            // user to finish the update in the tool. The label does not depend on the returned
            // messages.
            if (tool.HasSilentMode)
            {
                msg = await OemDriverAssistant.RunSilentUpdateAsync(tool);
                L(msg);
                executed.Add("Drivers atualizados via " + tool.Vendor);
            }
            else
            {
                executed.Add("Ferramenta " + tool.Vendor + " instalada (conclua a atualização nela)");
            }
        }
        else
        {
            // Each generic helper is installed and then run silently. An empty list leads to the
            // advice to use the manufacturer's site.
            var helpers = OemDriverAssistant.GenericHelpers();
            if (helpers.Count == 0)
                L("  Máquina sem ferramenta de drivers automatizável — atualize pelo site do fabricante.");
            foreach (var h in helpers)
            {
                L("  Sem ferramenta do fabricante — tentando " + h.Vendor + "...");
                var msg = await OemDriverAssistant.InstallToolAsync(h);
                L(msg);
                msg = await OemDriverAssistant.RunSilentUpdateAsync(h);
                L(msg);
                executed.Add("Ferramenta " + h.Vendor + " instalada");
            }
        }

        // ---- Serviços essenciais + Windows Update normalizado ---------------
        L("  Normalizando Windows Update (remove pausa; instalações às 03:00)...");
        // The label is added unless the result contains "Falha".
        var wuOut = await WindowsTweaks.ConfigureWindowsUpdateAsync(0);
        L("  " + wuOut.Replace("\n", "\n  ").TrimEnd());
        if (!wuOut.Contains("Falha"))
            executed.Add("Windows Update normalizado (sem pausa, instalações às 03:00)");

        // ---- Rede: reset de Winsock + TCP/IP + flush DNS ---------------------
        Report(94, "Reset de rede...");
        L("  Reset de rede (Winsock + TCP/IP + flush DNS)...");
        // Success is inferred from "concluído", "sucesso" or "completed" in the output; otherwise
        // the reset is only logged.
        var netOut = await WindowsTweaks.ResetNetworkAsync();
        L("  " + netOut.Replace("\n", "\n  "));
        if (netOut.Contains("concluído") || netOut.Contains("sucesso") || netOut.Contains("completed"))
            executed.Add("Reset de rede aplicado");

        // ---- Drivers órfãos: remove dispositivos que não existem mais ------------
        Report(96, "Removendo drivers órfãos...");
        L("  Removendo drivers órfãos (dispositivos que não existem mais)...");
        // The label is added only if the output mentions a removal in Portuguese or English.
        var orphanOut = await WindowsTweaks.RemoveOrphanDriversAsync();
        L("  " + orphanOut.Replace("\n", "\n  "));
        if (orphanOut.Contains("removid") || orphanOut.Contains("removed"))
            executed.Add("Drivers órfãos removidos");

        // ---- NTFS scan (chkdsk /scan apenas — /f agenda no boot, /r é longo demais no app) ---
        Report(98, "Verificação NTFS do disco...");
        L("  Verificação NTFS do volume do sistema (chkdsk /scan)...");
        // Derives the system drive root from SystemDir, with "C:\" as the fallback. Trimming the
        // trailing backslash turns a root such as "D:\" into "D:" for the chkdsk argument.
        var sysDrive = System.IO.Path.GetPathRoot(SystemDir) ?? "C:\\";
        // Only /scan runs, with a 5-minute limit. Its summary is logged but no label is added to
        // the executed list.
        var chkdskOut = await RunProc("chkdsk.exe", sysDrive.TrimEnd('\\') + " /scan", 300_000);
        L("  " + SummarizeProcOutput(chkdskOut, new[] { "não encontrou problemas", "found no problems", "problemas encontrados", "found problems", "corruptions" }));

        // ---- Backup da biblioteca BRAVOFEN: drivers desta máquina pro acervo da loja ----
        Report(99, "Enviando drivers para a biblioteca BRAVOFEN...");
        L("  Salvando drivers desta máquina na biblioteca da loja...");
        try
        {
            // Uploads this machine's drivers using the saved token. It honours cancellation, and
            // any exception is logged rather than ending the run.
            var backupOut = await DriverBackup.BackupAsync(
                DiagPcApi.SavedToken, s => L("  " + s), ct);
            foreach (var line in backupOut.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(15))
                L("  " + line.Trim());
            // The same zero guard as the library step applies: " 0 pacote(s) enviados" adds no
            // label, while "10 pacote(s) enviados" does.
            if (backupOut.Contains("pacote(s) enviados") && !backupOut.Contains(" 0 pacote(s) enviados"))
                executed.Add("Drivers salvos na biblioteca BRAVOFEN");
        }
        catch (Exception ex) { L("  Backup de drivers falhou: " + ex.Message); }

        // Every label was added in step order, so the list reads in the order the repairs ran.
        return (sb.ToString(), executed);
    }

    /// <summary>
    /// Extrai do output do SFC/DISM/CHKDSK apenas as linhas relevantes (que contêm um dos
    /// keywords passados). Descarta: barras de progresso (%%…), caracteres NUL e avisos
    /// conhecidos de configuração padrão (DNS sufix, unidades de alocação, mídia desconectada)
    /// que aparecem em TODA máquina mas não indicam problema real.
    /// </summary>
    private static readonly Regex RxProgressSpam =
        new(@"^\s*\D{0,25}\d+\s*%\s*(conclu[íi]d[ao]|complet[ea]|complete)\.?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matched case-insensitively against each trimmed line. The alternatives marked with ^ must
    /// start the line; all the others match anywhere in it. For example, "Sufixo DNS específico de
    /// conexão" is dropped.
    /// </summary>
    internal static readonly Regex RxNoise = new(
        @"unidades de aloca|bytes em cada unidade|allocation units|m[ií]dia desconectada|media disconnected|" +
        @"estado da m[ií]dia|sufixo dns|connection-specific dns|^adaptador |^adaptador$|adapter .+:$|" +
        @"para limpeza completa|^\s*\d+\s*(kb|mb) (no disco|in \d)|arquivos processados|files processed",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Parte do texto antes do primeiro travessão, sem espaços nas pontas.</summary>
    internal static string TextBeforeDash(string h) => h.Split('—')[0].Trim();

    /// <summary>
    /// Used for SFC, DISM, chkdsk and BitLocker output; it always returns text, even when no
    /// keyword is found.
    /// </summary>
    private static string SummarizeProcOutput(string output, string[] keywords)
    {
        // Strips NUL characters and keeps only lines longer than 3 characters. Lines such as
        // "Verificação 45% concluída." are dropped, being up to 25 non-digit characters, a
        // percentage and a completion word.
        var lines = output.Split('\n')
            .Select(l => l.Trim().Replace("\0", "").Trim())
            .Where(l => l.Length > 3 && !RxProgressSpam.IsMatch(l) && !RxNoise.IsMatch(l))
            .ToList();
        // tenta extrair só as que combinam com keywords; senão, pega as 4 últimas não-vazias
        var matched = lines.Where(l => keywords.Any(k => l.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();
        // With no keyword match, the last four filtered lines stand in as the summary. Empty
        // output yields an empty string.
        if (matched.Count == 0) matched = lines.TakeLast(4).ToList();
        // Distinct drops repeated lines. The join adds the two-space indent after each line break
        // so that the callers' leading "  " lines the block up.
        return string.Join("\n  ", matched.Distinct());
    }

    /// <summary>
    /// A null encoding is passed through unchanged, leaving the choice to WindowsTweaks.RunProc.
    /// </summary>
    private static Task<string> RunProc(string file, string args, int timeoutMs, Encoding? enc = null) =>
        WindowsTweaks.RunProc(file, args, timeoutMs, enc);

    // Saída curta, tempo limite ou falha ao iniciar (mensagens do RunProc): nada foi verificado.
    private static bool Inconclusive(string output) =>
        output.Trim().Length < 40 || output.Contains("s excedido — processo encerrado") || output.StartsWith("Falha ao executar ");

    /// <summary>Tempo do último boot via Diagnostics-Performance/EventID 100 — o MESMO evento que o Windows
    /// usa para medir boot time, então bate com o que o usuário vê. Média dos últimos 20.</summary>
    private static (Grade Nota, string PcLine, string Tip, int Seconds) MeasureBootTime()
    {
        // Any failure, such as a missing log or denied access, falls into the catch below instead
        // of throwing.
        try
        {
            // ReverseDirection reads the newest events first, so the first usable sample is the
            // latest boot.
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "Microsoft-Windows-Diagnostics-Performance/Operational",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[(EventID=100)]]")
            { ReverseDirection = true };

            var samples = new List<double>();
            string? lastEventDate = null;
            using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
            {
                System.Diagnostics.Eventing.Reader.EventRecord? rec;
                // Stops after 20 usable samples or at the end of the log, whichever comes first.
                while (samples.Count < 20 && (rec = reader.ReadEvent()) != null)
                {
                    using (rec)
                    {
                        var xml = rec.ToXml();
                        // BootTime is taken from the event XML in milliseconds; events without
                        // that field are skipped and do not count toward the 20.
                        var m = Regex.Match(xml, @"<Data Name=""BootTime"">(\d+)");
                        if (!m.Success) continue;
                        // Only the newest usable event's date is kept, for the tip line.
                        if (lastEventDate == null) lastEventDate = rec.TimeCreated?.ToString("dd/MM/yyyy HH:mm") ?? "";
                        // Converts milliseconds to seconds, e.g. 52300 becomes 52.3.
                        samples.Add(double.Parse(m.Groups[1].Value) / 1000.0);
                    }
                }
            }
            // -1 seconds signals that no measurement exists; the grade is kept neutral.
            if (samples.Count == 0)
                return (Grade.Bom, "Sem eventos de boot recentes", "", -1);

            // The grade uses the latest boot, not the average. For example, 52.3 s is Bom, since
            // it is over 45 and at most 90, and Seconds rounds to 52.
            var last = samples[0];
            var avg = samples.Average();
            return (
                last <= 45 ? Grade.Excelente : last <= 90 ? Grade.Bom : Grade.Atencao,
                $"Último boot: {last:F1}s (média dos últimos {samples.Count}: {avg:F1}s)",
                $"Evento: {lastEventDate} — {last * 1000.0:F0}ms",
                (int)Math.Round(last)
            );
        }
        catch (Exception ex)
        {
            // The exception message goes into the tip slot, and -1 again marks that there is no
            // measurement.
            return (Grade.Bom, "Não foi possível medir o tempo de boot", ex.Message, -1);
        }
    }

    /// <summary>Conta itens de inicialização de registro (HKCU/HKLM RUN) + pasta Startup.
    /// Critério do PowerShell Resumo-Final-PC-v2: itens extras atrasam o boot.</summary>
    private static (int Count, List<string> Names) CountStartupItems()
    {
        // Entries gathered before an exception are kept and still counted, since the catch below
        // swallows the error.
        var names = new List<string>();
        try
        {
            // Scans three Run keys: the current user's, the machine's, and the 32-bit view on
            // 64-bit Windows.
            foreach (var sub in new[] { "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run",
                                        "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Run",
                                        "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run" })
            {
                // The prefix picks the hive. Substring(5) removes the five characters "HKCU\" or
                // "HKLM\" to leave the subkey path.
                using var k = (sub.StartsWith("HKCU") ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine)
                              .OpenSubKey(sub.Substring(5));
                // A Run key that does not exist is skipped.
                if (k == null) continue;
                foreach (var n in k.GetValueNames())
                {
                    // OneDrive, SecurityHealth e o próprio DiagPC não entram na contagem
                    if (n.StartsWith("OneDrive") || n.StartsWith("SecurityHealth") || n.StartsWith("DiagPC"))
                        continue;
                    // Each name is stored with its hive prefix, e.g. "HKLM\<value name>", so
                    // identical names from different hives stay separate.
                    names.Add($"{sub.Split('\\')[0]}\\{n}");
                }
            }
            // Pasta Startup all users
            var startupDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            // Only the all-users Startup folder is scanned. Every file in it counts as one item,
            // by file name.
            if (System.IO.Directory.Exists(startupDir))
                names.AddRange(System.IO.Directory.GetFiles(startupDir).Select(System.IO.Path.GetFileName)!);
        }
        catch { }
        // The count always equals the list length; it is returned separately for callers that need
        // only the number.
        return (names.Count, names);
    }

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role. Under
    /// UAC, an unelevated process reports false.
    /// </summary>
    private static bool IsAdmin()
    {
        var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
