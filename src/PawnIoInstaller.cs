/*
 * Installs the PawnIO driver on demand and reports the outcome as a user-facing message instead of
 * throwing. EnsureInstalledAsync allows one attempt per process, tracked under a lock, and
 * requires administrator rights. It tries winget first and then the latest GitHub release asset.
 * Success is judged by IsInstalled finding the driver in Win32_SystemDriver, not by exit codes
 * alone. Every external program goes through Run, which captures output, enforces a timeout and
 * maps failures to code -1.
 */
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DiagPC;

/// <summary>
/// Garante o driver PawnIO instalado — base para ler temperatura de CPU/GPU.
/// Tenta primeiro o winget e depois o instalador oficial do GitHub. Nunca derruba o app.
/// </summary>
public static class PawnIoInstaller
{
    /// <summary>
    /// Guards _installAttempted so concurrent callers share a single attempt; the lock is released
    /// before any awaited work.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _installAttempted;

    public static bool IsInstalled()
    {
        try
        {
            // Driver registrado no sistema (WMI Win32_SystemDriver).
            using var searcher = new ManagementObjectSearcher("SELECT State FROM Win32_SystemDriver WHERE Name='PawnIO'");
            return searcher.Get().Count > 0;
        }
        catch { return false; }
    }

    public static async Task<string?> EnsureInstalledAsync(bool isAdmin, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (IsInstalled()) { _installAttempted = true; return "Driver PawnIO já instalado."; }
            if (_installAttempted) return "Instalação do PawnIO já foi tentada nesta sessão.";
            // The flag is set before the elevation check, so a non-admin call also uses up this
            // process's single attempt.
            _installAttempted = true;
        }
        if (!isAdmin) return "Sem elevação — instalação do driver de sensores requer Administrador.";

        DiagPcApi.LogClient("pawnio_inicio", "instalação automática");
        try
        {
            // 1) winget
            string? result = await InstallViaWingetAsync(ct);

            // 2) fallback: baixa o setup oficial do GitHub e roda silencioso (funciona mesmo sem winget
            //    e também quando o winget falhou)
            if (result is null || !IsInstalled()) result = await InstallViaGitHubAsync(ct) ?? result;

            // A message alone is not success: for example, winget exit 0 with no driver in WMI
            // falls through to the failure log.
            if (result is not null && IsInstalled())
            {
                DiagPcApi.LogClient("pawnio_ok", result);
                return result;
            }
            DiagPcApi.LogClient("pawnio_falha", result ?? "winget/GitHub indisponíveis");
            return result ?? "Não foi possível instalar o PawnIO (winget e GitHub indisponíveis). Temperaturas de CPU/GPU ficam limitadas — instale manualmente: winget install namazso.PawnIO";
        }
        catch (Exception ex)
        {
            DiagPcApi.LogClient("pawnio_falha", ex.Message);
            return $"Falha na instalação do PawnIO: {ex.Message}";
        }
    }

    /// <summary>Instala o PawnIO via winget; null se o winget não existir.</summary>
    private static async Task<string?> InstallViaWingetAsync(CancellationToken ct)
    {
        // Run yields -1 when winget cannot start, so any nonzero exit from the version probe
        // counts as winget missing.
        var (versionCode, _) = await Run("winget", "--version", 15_000, ct);
        if (versionCode != 0) return null; // winget não existe — pula para o fallback GitHub

        string args = "install --id namazso.PawnIO -e --silent --disable-interactivity "
                    + "--accept-package-agreements --accept-source-agreements";
        var (code, output) = await Run("winget", args, 180_000, ct);
        // Returning a message here instead of null still leads to the GitHub fallback, because the
        // caller re-checks IsInstalled.
        if (code != 0) return $"winget saiu com código {code} — tentando instalador direto.";
        return "PawnIO instalado via winget — sensores completos ativados.";
    }

    /// <summary>
    /// Baixa o setup.exe mais recente do PawnIO.Setup (GitHub) e executa em silêncio.
    /// Retorna null se não houver rede/GitHub ou se nenhum instalador for encontrado.
    /// </summary>
    private static async Task<string?> InstallViaGitHubAsync(CancellationToken ct)
    {
        string setupPath;
        byte[] bytes;
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DiagPC");
            string json = await http.GetStringAsync(
                DiagPcApi.LocalUrl("https://api.github.com/repos/namazso/PawnIO.Setup/releases/latest"), ct);
            // Takes the first download URL, in the release's asset order, that ends in setup.exe
            // or that contains PawnIO and ends in .exe.
            var asset = JsonNode.Parse(json)?["assets"]?.AsArray()
                .Select(a => a?["browser_download_url"]?.GetValue<string>())
                .FirstOrDefault(u => u is not null &&
                    (u.EndsWith("setup.exe", StringComparison.OrdinalIgnoreCase) ||
                     u.EndsWith("_setup.exe", StringComparison.OrdinalIgnoreCase) ||
                     (u.Contains("PawnIO") &&
                      u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))));
            // Only HTTPS URLs are downloaded; a missing asset or any other scheme returns null, so
            // the caller keeps the winget result.
            if (asset is null || !asset.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;

            // Uses a random directory per call, and FileMode.CreateNew throws if the file already
            // exists, which ends in the catch returning null.
            string dir = Path.Combine(Path.GetTempPath(), "PawnIO_" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            setupPath = Path.Combine(dir, "PawnIO_setup.exe");
            using var dl = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            bytes = await dl.GetByteArrayAsync(DiagPcApi.LocalUrl(asset), ct);
            using (var fs = new FileStream(setupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await fs.WriteAsync(bytes, ct);
            // Files under 200,000 bytes are treated as truncated; the message is non-null, so the
            // caller logs it as the failure reason.
            if (bytes.Length < 200_000) return "Download do PawnIO incompleto — ignorando.";
        }
        catch { return null; } // sem rede/GitHub

        // Mantém o arquivo aberto (somente leitura compartilhada) até o instalador terminar
        // e confere que o conteúdo em disco é exatamente o que foi baixado.
        FileStream locked;
        try
        {
            // Opening with FileShare.Read blocks other writers while the hash check and the
            // installer run, so the file executed is the one that was hashed and compared with the
            // downloaded bytes.
            locked = new FileStream(setupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch { return null; }

        using (locked)
        {
            byte[] onDisk;
            try { onDisk = SHA256.HashData(locked); }
            catch { return null; }
            if (!CryptographicOperations.FixedTimeEquals(onDisk, SHA256.HashData(bytes)))
                return "Instalador do PawnIO difere do download — ignorando.";

            // Runs the setup silently, without a reboot or message boxes, under a three-minute
            // limit; only its exit code is used.
            var (code, _) = await Run(setupPath, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES", 180_000, ct);
            return InstallerResult(code);
        }
    }

    private static string InstallerResult(int code)
    {
        return code == 0
            ? "PawnIO instalado via instalador oficial — sensores completos ativados."
            : $"Instalador do PawnIO retornou código {code}.";
    }

    private static async Task<(int Code, string Output)> Run(string file, string args, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var p = new System.Diagnostics.Process
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo(file, args)
                {
                    CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false,
                },
            };
            p.Start();
            // Both pipes are drained before waiting for exit, so a child that fills its stdout or
            // stderr buffer cannot block indefinitely.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait on either the caller's token or the per-call
            // timeout, for example 15,000 ms for the winget probe.
            cts.CancelAfter(timeoutMs);
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (-1, "tempo limite/cancelado — processo encerrado");
            }
            return (p.ExitCode, await outTask + await errTask);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
