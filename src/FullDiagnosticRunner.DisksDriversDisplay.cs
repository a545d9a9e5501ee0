/*
 * Runs four diagnostic steps of the shared RunContext: system and SMART health, a disk benchmark,
 * a driver audit, and a display check. Each step reports progress through runner.Report, writes
 * report lines through w, and ends with RecordStep, which takes a grade, a summary, a detail text
 * and a suggestion. The health step awaits pa.AnalyzeAsync, which fills pa.Volumes. The benchmark
 * then reads pa.Volumes, or measures only the system drive if that list is empty. Shared state
 * touched here includes r.Health, r.Warnings and benchDiskMbs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DiagPC;

public partial class FullDiagnosticRunner
{
internal sealed partial class RunContext
{
    /// <summary>
    /// Fills r.Health through SmartChecker and analyzes volumes before printing, so every line
    /// below reads data gathered at the top.
    /// </summary>
    internal async Task RunSystemHealthAsync()
    {
        runner.Report(5, "Sistema e SMART...");
        SmartChecker.Fill(r.Health);
        await pa.AnalyzeAsync();
        w.Line("Sistema: " + r.Health.OsInfo);
        w.Line($"Tipo: {(r.Health.IsNotebook ? "Notebook" : "Desktop")} | Tempo ligado: {r.Health.UptimeHours}h");
        if (!string.IsNullOrEmpty(r.Health.BatterySummary))
            w.Line("  " + r.Health.BatterySummary);
        if (r.Health.AntivirusProducts.Count > 0)
            w.Line("  Antivírus: " + string.Join(", ", r.Health.AntivirusProducts));
        foreach (var line in r.Health.DiskHealth)
            w.Line("  " + line);
        foreach (var v in pa.Volumes)
            w.Line($"  Volume {v.Letter} ({v.MediaType}): {v.FreeGb} GB livres de {v.TotalGb} GB");
        // The `is < 50` pattern is false when the percentage is null, so a machine with no battery
        // data gets no warning.
        if (r.Health.BatteryHealthPercent is < 50)
            r.Warnings.Add($"Bateria muito desgastada ({r.Health.BatteryHealthPercent:F0}% da capacidade) — considere troca.");

        // Entries containing "Defender" are not counted, so the warning needs at least two other
        // antivirus products.
        if (r.Health.AntivirusProducts.Count(a => !a.Contains("Defender", StringComparison.OrdinalIgnoreCase)) > 1)
            r.Warnings.Add("Mais de um antivírus de terceiros instalado — causa clássica de lentidão; mantenha apenas um.");

        // Only the first character of the root is compared with each volume letter. "C:" is used
        // when GetPathRoot returns null.
        var sysLetter = Path.GetPathRoot(SystemDir) ?? "C:";
        var systemVolume = pa.Volumes.FirstOrDefault(v => v.Letter.StartsWith(sysLetter[0]));
        var isHdd = systemVolume?.MediaType == "HDD";
        var smartFailed = r.Health.SmartOk == false;
        // SMART failure outranks an HDD system disk. SmartOk true gives Otimo, and an unknown
        // (null) SmartOk gives Bom.
        var smartGrade = smartFailed ? Grade.Critico
            : isHdd ? Grade.Alerta
            : r.Health.SmartOk.HasValue ? Grade.Otimo : Grade.Bom;
        RecordStep("Saúde dos discos (SMART)", smartGrade,
            smartFailed ? "SMART indica falha iminente no disco"
                : isHdd ? $"Windows instalado em HDD mecânico ({systemVolume.Letter})"
                : systemVolume?.MediaType == "SSD" ? $"Disco do sistema é SSD ({systemVolume.Letter}) — saudável"
                : "Discos aparentemente saudáveis",
            detail: string.Join("\n", r.Health.DiskHealth),
            suggestion: smartFailed ? "Faça backup AGORA e substitua o disco — pode falhar a qualquer momento."
                : isHdd ? "UPGRADE recomendado: trocar o HDD por um SSD é a melhoria com maior impacto (boot e programas até 10x mais rápidos)." : "");
    }

    /// <summary>
    /// Measures each volume with DiskBench, then runs winsat on the system drive. A winsat figure
    /// takes precedence over the live measurement as the graded read speed.
    /// </summary>
    internal async Task RunDiskBenchmarkAsync()
    {
        // For example, "C:\" becomes "C:". That form is what winsat's -drive argument receives
        // later.
        var sysDrive = Path.GetPathRoot(SystemDir)?.TrimEnd('\\') ?? "C:";
        double sysWriteMbs = 0, sysReadMbs = 0;
        var perVolume = new List<string>();
        // With no analyzed volumes, a single entry for the system drive stands in so at least one
        // measurement is attempted.
        var volumes = pa.Volumes.Count > 0 ? pa.Volumes : new List<VolumeInfo> { new VolumeInfo { Letter = sysDrive } };
        foreach (var volume in volumes)
        {
            // "D:\" becomes "D"; an empty result cannot form a drive path and is skipped.
            var letter = volume.Letter.TrimEnd('\\', ':');
            if (letter.Length == 0)
                continue;
            long freeMb;
            try
            {
                // Converts bytes to MiB (1048576 bytes each).
                freeMb = new DriveInfo(letter + ":\\").AvailableFreeSpace / 1048576L;
            }
            catch
            {
                // A drive that throws here, such as one not ready, is skipped with no per-volume
                // line.
                continue;
            }
            // Volumes with 900 MB free or less are not written to; the message shows the space in
            // GB, for example 800 MB as 0.8.
            if (freeMb <= 900)
            {
                perVolume.Add($"{letter}: pulado — só {freeMb / 1024d:F1} GB livres");
                continue;
            }
            try
            {
                // The test size is at most 384 MB and keeps at least 500 MB free. For example, 901
                // MB free gives sizeMb 401 and limitMb 301. 5000 MB free gives sizeMb 384.
                var sizeMb = (int)Math.Min(384L, freeMb - 500);
                var limitMb = freeMb - 600;
                var swLive = Stopwatch.StartNew();
                double lastRep = 0;
                // lastRep is captured by the lambda, so its value persists across progress
                // callbacks and is passed by ref to ReportLiveBench.
                var (writeMbs, readMbs) = await DiskBench.RunAsync(letter[0], sizeMb, limitMb,
                    (stage, value) => ReportLiveBench(letter, swLive, ref lastRep, stage, value), ct);
                perVolume.Add($"{letter}: leitura {readMbs:F0} MB/s · escrita {writeMbs:F0} MB/s");
                // Compares bare letters, for example "C" with "C:" trimmed to "C", to keep the
                // system drive's numbers for the summary.
                if (letter == sysDrive.TrimEnd(':'))
                {
                    sysWriteMbs = writeMbs;
                    sysReadMbs = readMbs;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate. Any other error becomes a "falhou" line
                // and the loop moves to the next volume.
                perVolume.Add(letter + ": falhou — " + ex.Message);
            }
        }
        foreach (var line in perVolume)
            w.Line("  Medição ao vivo — " + line);

        runner.Report(52, "winsat (avaliação oficial do Windows)...");
        var output = await RunProc("winsat.exe", "disk -drive " + sysDrive + " -seq -read", 120000);
        // Takes the first number with a decimal separator that is followed by "MB/s". Either '.'
        // or ',' is accepted as the separator.
        var match = Regex.Match(output, @"(\d+[\.,]\d+)\s*MB/s");
        // Keeps at most the last three lines that mention a speed, for the report body.
        var speedLines = output.Split('\n')
            .Where(l => l.Contains("MB/s") || l.Contains("Sequential"))
            .TakeLast(3)
            .ToList();
        w.Line(speedLines.Count > 0 ? "  " + string.Join("\n  ", speedLines) : "  winsat não produziu saída de velocidade (saída bruta no detalhe).");
        // The comma is replaced so "245,7" parses as 245.7 under the invariant culture. Without a
        // match, the live read of the system drive is used, which is 0 if it was not measured.
        var readSpeed = match.Success
            ? double.Parse(match.Groups[1].Value.Replace(",", "."), CultureInfo.InvariantCulture)
            : sysReadMbs;
        // benchDiskMbs is only overwritten when a positive speed was obtained.
        if (readSpeed > 0)
            benchDiskMbs = readSpeed;
        // Above 500 MB/s gives Otimo, above 100 gives Bom, any lower positive speed gives Alerta.
        // No measurement (0) falls back to Bom, not Alerta.
        var grade = readSpeed > 500 ? Grade.Otimo : readSpeed > 100 ? Grade.Bom : readSpeed > 0 ? Grade.Alerta : Grade.Bom;
        RecordStep("Benchmark de disco", grade,
            readSpeed > 0
                ? $"Leitura: {readSpeed:F0} MB/s" + (sysReadMbs > 0 ? $" · escrita {sysWriteMbs:F0} MB/s" : "") + (perVolume.Count > 1 ? $" ({perVolume.Count} volumes medidos)" : "")
                : "nenhuma medição retornou velocidade — verifique logs",
            detail: (perVolume.Count > 0 ? "Medição por volume:\n  " + string.Join("\n  ", perVolume) + "\n\n" : "") + output,
            suggestion: grade == Grade.Alerta ? "Disco muito lento — se é HDD, troque por SSD. Se é SSD, verifique saúde SMART." : "");
    }

    internal async Task RunDriversAsync()
    {
        // Dispositivos/drivers
        runner.Report(84, "Auditando drivers...");
        // The device queries run on the thread pool; the token can only prevent a query that has
        // not started yet.
        var bad = await Task.Run(DriverLibraryInstaller.ProblemDevices, ct);
        foreach (var x in bad)
            w.Line("  ERRO: " + x);
        if (bad.Count == 0)
            w.Line("  Nenhum dispositivo com erro de driver.");

        var old = await Task.Run(DriverLibraryInstaller.OutdatedDevices, ct);
        foreach (var x in old.Take(10))
            w.Line("  ANTIGO: " + x);
        if (old.Count > 10)
            w.Line($"  ... +{old.Count - 10} drivers antigos");
        if (old.Count == 0)
            w.Line("  Nenhum driver crítico muito antigo.");

        var pending = new List<string>();
        var wu = DriverUpdater.CheckWindowsUpdateService();
        // A non-null result is printed as the reason the Windows Update search is skipped; the
        // search runs only when it is null and the process is elevated.
        if (wu == null && IsAdmin())
        {
            runner.Report(84, "Consultando Windows Update por drivers pendentes...");
            pending = await DriverUpdater.SearchDriversAsync(null);
            // Lines starting with "ERRO" are dropped from the output and from pending, so they do
            // not affect the grade.
            var nonErr = pending.Where(x => !x.StartsWith("ERRO")).ToList();
            foreach (var x in nonErr.Take(10))
                w.Line("  PENDENTE WU: " + x);
            if (nonErr.Count > 10)
                w.Line($"  ... +{nonErr.Count - 10} drivers pendentes");
            if (nonErr.Count == 0)
                w.Line("  Nenhum driver pendente no Windows Update.");
            pending = nonErr;
        }
        else if (wu != null)
            w.Line("  " + wu);
        else
            w.Line("  Busca de drivers no Windows Update requer administrador — pulada.");

        // Three or more error devices give Ruim, and one or two give Alerta. Otherwise, 5 or more
        // pending or 6 or more old drivers give Alerta. For example, pending 2 with old 1 gives
        // Bom, pending 0 with old 2 gives Otimo, and old 6 gives Alerta.
        var drvGrade = bad.Count > 2 ? Grade.Ruim : bad.Count > 0 ? Grade.Alerta :
            pending.Count < 5 && old.Count < 6 ? (pending.Count > 0 || old.Count >= 3 ? Grade.Bom : Grade.Otimo) : Grade.Alerta;
        var drvIssues = new List<string>();
        if (bad.Count > 0) drvIssues.Add($"{bad.Count} dispositivo(s) com erro");
        if (pending.Count > 0) drvIssues.Add($"{pending.Count} driver(s) pendente(s) no Windows Update");
        if (old.Count > 0) drvIssues.Add($"{old.Count} driver(s) crítico(s) antigo(s)");
        RecordStep("Drivers", drvGrade,
            drvIssues.Count == 0 ? "Todos os drivers em ordem" : string.Join("; ", drvIssues),
            detail: string.Join("\n", bad.Select(x => $"ERRO: {x}").Concat(old.Select(x => $"ANTIGO: {x}")).Concat(pending.Select(x => $"PENDENTE WU: {x}"))),
            suggestion: drvGrade == Grade.Ruim ? "Vários dispositivos sem driver funcionando — instale drivers no 🔧 Correções ou pela ferramenta do fabricante."
                : drvGrade == Grade.Alerta ? "Atualize os drivers com erro — use o botão Correções (Windows Update + fabricante)."
                : drvGrade == Grade.Bom ? "Drivers disponíveis no Windows Update — atualize quando conveniente." : "");
    }

    internal async Task RunScreenCheckAsync()
    {
        runner.Report(85, "Verificando resolução e escala da tela...");
        var monitors = await Task.Run(DisplayAudit.Collect, ct);
        var grade = Grade.Otimo;
        var details = new List<string>();
        foreach (var m in monitors)
        {
            var line = $"  {m.Nome}: {m.AtualW}x{m.AtualH} @{m.AtualHz}Hz" +
                       (m.NativoW > 0 ? $" (nativa {m.NativoW}x{m.NativoH}@{m.MaxHzNativo}Hz)" : "") +
                       (m.DiagonalPol > 0 ? $" {m.DiagonalPol:F1}\"" : "") +
                       $" — escala {m.DpiPct}% (recomendada {m.DpiRecomendado}%)";
            w.Line(line);
            if (m.AbaixoDaNativa)
                details.Add($"{m.Nome} está em {m.AtualW}x{m.AtualH}, abaixo da nativa {m.NativoW}x{m.NativoH} — imagem borrada");
            // Scale more than 24 points below the recommendation is flagged; for example, 100%
            // against a recommended 125% is flagged because 100 < 101. Scale more than 49 points
            // above is flagged as too large.
            if (m.DpiPct < m.DpiRecomendado - 24)
                details.Add($"{m.Nome}: escala {m.DpiPct}% — letras muito pequenas para {m.NativoW}x{m.NativoH} em {m.DiagonalPol:F1}\"");
            else if (m.DpiPct > m.DpiRecomendado + 49)
                details.Add($"{m.Nome}: escala {m.DpiPct}% — letras/elementos grandes demais, perde área útil");
            // Refresh rate is flagged only when it is more than 20 Hz below the panel maximum, for
            // example 60 Hz on a 144 Hz panel.
            if (m.MaxHzNativo > 0 && m.AtualHz < m.MaxHzNativo - 20)
                details.Add($"{m.Nome}: {m.AtualHz}Hz aplicado, mas o painel suporta {m.MaxHzNativo}Hz");
        }
        grade = details.Any(p => p.Contains("abaixo da nativa") || p.Contains("suporta")) ? Grade.Alerta : (details.Count > 0 ? Grade.Bom : Grade.Otimo);
        RecordStep("Tela e resolução", grade,
            details.Count == 0 ? $"Resolução nativa e escala adequadas ({monitors.Count} monitor(es))" : string.Join("; ", details),
            detail: string.Join("\n", details),
            suggestion: grade == Grade.Alerta ? "As correções do DiagPC aplicam a resolução nativa e melhor Hz automaticamente."
                : grade == Grade.Bom ? "Ajuste a escala de texto nas correções para melhor leitura." : "");
    }
}
}
