/*
 * Runs the Windows defrag.exe and schtasks.exe tools, analyzes volumes, picks an optimization for
 * each media type and reports everything as text. RunAsync is the single defrag runner. It streams
 * output line by line to Progress subscribers while collecting it, enforces a timeout and appends
 * stderr. AnalyzeVolumeAsync pulls a fragmentation percentage out of that text. OptimizeSmartAsync
 * first checks the scheduled maintenance task, then analyzes each volume in turn and chooses
 * re-TRIM, full defrag, no action or defrag's own optimizer. Some public methods turn exceptions
 * into "Erro:" text, while the per-volume actions let them propagate.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DiagPC;

/// <summary>Analisa e otimiza discos (HDD desfragmenta, SSD executa TRIM) via defrag.exe nativo.</summary>
public class DefragTool
{
    /// <summary>
    /// Shared by both process launches so that accented console text from defrag and schtasks
    /// decodes correctly.
    /// </summary>
    static readonly Encoding Oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
    /// <summary>
    /// Raised from a thread-pool thread inside Task.Run, so UI subscribers must marshal to their
    /// own thread; it only receives trimmed, non-blank lines.
    /// </summary>
    public event Action<string>? Progress;

    async Task<string> RunAsync(string args, int timeoutMs = 600_000)
    {
        return await Task.Run(async () =>
        {
            var psi = new ProcessStartInfo("defrag.exe", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                // defrag.exe grava saída em OEM (CP850 etc.); forçar UTF-8 quebraria acentos.
                StandardOutputEncoding = Oem
            };
            // With UseShellExecute false, a start failure throws, and that exception reaches the
            // caller of RunAsync.
            using var p = Process.Start(psi)!;
            var sb = new StringBuilder();
            // Lê stdout e stderr concorrentemente — ler em sequência trava se um buffer encher.
            var errTask = p.StandardError.ReadToEndAsync();
            // Reading line by line rather than ReadToEnd lets Progress report each line as soon as
            // defrag prints it.
            while (!p.StandardOutput.EndOfStream)
            {
                var line = await p.StandardOutput.ReadLineAsync();
                if (line == null) continue;
                sb.AppendLine(line);
                if (!string.IsNullOrWhiteSpace(line)) Progress?.Invoke(line.Trim());
            }
            // The whole process tree is killed on timeout, and a note is appended to the output,
            // for example 120000 ms becomes "120s".
            try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)); }
            catch (TimeoutException)
            {
                try { p.Kill(true); } catch { }
                sb.AppendLine($"Tempo limite de {timeoutMs / 1000}s excedido — defrag encerrado.");
            }
            // Awaited only after the exit wait, so stderr drained in the background is complete
            // before it is appended.
            var err = await errTask;
            if (!string.IsNullOrWhiteSpace(err)) sb.AppendLine(err);
            return sb.ToString();
        });
    }

    /// <summary>
    /// /C analyzes all volumes with a 2-minute limit; any failure comes back as text with an
    /// administrator hint instead of an exception.
    /// </summary>
    public async Task<string> AnalyzeAllAsync() { try { return await RunAsync("/C /A /V", 120000); } catch (Exception ex) { return "Erro: " + ex.Message + "\nDica: execute o DiagPC como Administrador para analisar os volumes."; } }

    /// <summary>Retorna (percentual de fragmentação, saída bruta) para um volume.</summary>
    public async Task<(double Fragmentation, string Output)> AnalyzeVolumeAsync(char letter)
    {
        try
        {
            string o = await RunAsync($"{letter}: /A /V", 120000);
            // Used only as a fallback: the first integer percentage anywhere in the output.
            var anyPercent = Regex.Match(o, @"(\d+)\s*%", RegexOptions.IgnoreCase);
            // Prefers the integer just before a % sign that follows a word starting with
            // "fragment", which covers English and Portuguese wording.
            var fragPercent = Regex.Match(o, @"fragment\w*[^0-9]*(\d+)\s*%", RegexOptions.IgnoreCase);
            // -1 means no percentage was found, and OptimizeSmartAsync treats that value as
            // "analysis unavailable".
            double pct = fragPercent.Success ? double.Parse(fragPercent.Groups[1].Value) : (anyPercent.Success ? double.Parse(anyPercent.Groups[1].Value) : -1);
            return (pct, o);
        }
        catch (Exception ex) { return (-1, "Erro: " + ex.Message); }
    }

    /// <summary>
    /// Unlike AnalyzeAllAsync, this method and the next two do not catch exceptions, so failures to
    /// start defrag propagate to OptimizeSmartAsync's caller.
    /// </summary>
    public async Task<string> RetrimAsync(char letter) => await RunAsync($"{letter}: /L", 300_000);   // re-TRIM SSD

    public async Task<string> DefragVolumeAsync(char letter) => await RunAsync($"{letter}: /D /V", 600_000);  // desfrag completa (HDD)

    public async Task<string> OptimizeVolumeAsync(char letter) => await RunAsync($"{letter}: /O /V", 600_000);   // otimizador inteligente (escolhe por tipo)

    /// <summary>Verifica se a tarefa agendada 'Optimize Drives' está habilitada (schtasks no idioma do sistema).</summary>
    public async Task<bool?> IsScheduledDefragEnabledAsync()
    {
        try
        {
            // Task status words are localized, so the LIST output is matched below against English
            // and Portuguese terms.
            var psi = new ProcessStartInfo("schtasks.exe", @"/query /tn ""\Microsoft\Windows\Defrag\ScheduledDefrag"" /fo LIST")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Oem
            };
            using var p = Process.Start(psi)!;
            string output = await p.StandardOutput.ReadToEndAsync();
            // A 20-second hang returns null, meaning the status is unknown.
            try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) { try { p.Kill(true); } catch { } return null; }
            // Disabled words are checked first, so they win if both kinds appear; output in any
            // other language falls through to null.
            bool disabled = output.Contains("Disabled", StringComparison.OrdinalIgnoreCase)
                            || output.Contains("Desabilitada", StringComparison.OrdinalIgnoreCase)
                            || output.Contains("Desativada", StringComparison.OrdinalIgnoreCase);
            if (disabled) return false;
            bool enabled = output.Contains("Ready", StringComparison.OrdinalIgnoreCase)
                           || output.Contains("Pronta", StringComparison.OrdinalIgnoreCase)
                           || output.Contains("Running", StringComparison.OrdinalIgnoreCase)
                           || output.Contains("Em execução", StringComparison.OrdinalIgnoreCase);
            return enabled ? true : null;
        }
        catch { return null; }
    }

    /// <summary>Otimiza por tipo de mídia: SSD → re-TRIM; HDD fragmentado → desfragmentação; HDD limpo → deixa.</summary>
    public async Task<string> OptimizeSmartAsync(List<VolumeInfo> volumes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Otimização inteligente de discos ===");
        sb.AppendLine("Regra: SSD → só TRIM | HDD fragmentado → desfragmentação completa\n");
        var taskEnabled = await IsScheduledDefragEnabledAsync();
        // A null (unknown) result prints nothing.
        if (taskEnabled == false)
        {
            sb.AppendLine("ATENÇÃO: a tarefa 'Optimize Drives' do Windows está DESABILITADA — o disco não recebe manutenção automática. Recomendo reativar.");
        }
        else if (taskEnabled == true)
        {
            sb.AppendLine("Manutenção automática do Windows (Optimize Drives): habilitada.\n");
        }
        foreach (var v in volumes)
        {
            // "C:" becomes 'C'; an empty Letter string throws here.
            char letter = v.Letter.TrimEnd(':')[0];
            sb.AppendLine($"── Volume {v.Letter} ({v.MediaType}) ──");
            var (pct, raw) = await AnalyzeVolumeAsync(letter);
            // FirstLine shows the first non-blank line of the failure text, and the volume is
            // skipped.
            if (pct < 0) { sb.AppendLine("  Análise indisponível (sem admin?): " + FirstLine(raw)); continue; }
            sb.AppendLine($"  Fragmentação: {pct:F0}%");
            // MediaType is compared exactly and case-sensitively; any other value goes to defrag's
            // /O optimizer.
            if (v.MediaType == "SSD")
            {
                sb.AppendLine("  SSD detectado → executando apenas TRIM/retrim.");
                var r = await RetrimAsync(letter);
                sb.AppendLine("  " + LastLines(r));
                // The alert uses the percentage measured before the TRIM ran.
                if (pct >= 20)
                {
                    sb.AppendLine($"  ALERTA: fragmentação alta em SSD — a manutenção automática do Windows provavelmente está desativada. Verifique 'Otimizar Unidades' no agendador.");
                }
            }
            else if (v.MediaType == "HDD")
            {
                // The parsed value is an integer, so 9 leaves the disk alone and 10 triggers a
                // full defrag.
                if (pct >= 10)
                {
                    sb.AppendLine($"  HDD com {pct:F0}% fragmentado → desfragmentando (pode levar minutos)...");
                    var r = await DefragVolumeAsync(letter);
                    sb.AppendLine("  " + LastLines(r));
                }
                else sb.AppendLine("  Fragmentação baixa — nada a fazer.");
            }
            else
            {
                sb.AppendLine("  Tipo de média desconhecido — usando otimização padrão do Windows.");
                var r = await OptimizeVolumeAsync(letter);
                sb.AppendLine("  " + LastLines(r));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
    static string FirstLine(string s) => s.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "";
    /// <summary>
    /// Keeps the last three non-blank lines, trimmed of any trailing \r, for example A,B,C,D gives
    /// "B | C | D".
    /// </summary>
    static string LastLines(string s) => string.Join(" | ", s.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(3).Select(l => l.Trim()));
    /// <summary>
    /// Optimizes every volume (/C /O) with a 10-minute limit and returns errors as text.
    /// </summary>
    public async Task<string> OptimizeAllAsync() { try { return await RunAsync("/C /O /V", 600_000); } catch (Exception ex) { return "Erro: " + ex.Message; } }
}
