using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DiagPC;

public static class Updater
{
    // Endpoint que devolve JSON — campos:
    //   { "version": "1.8.10", "url": "https://...DiagPC.exe" }
    private static readonly string VersionJsonUrl = DiagPcApi.LocalUrl("https://updates.example/diagpc_version.php");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version LocalVersion
    {
        get
        {
            try
            {
                if (Version.TryParse(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion, out var fileV))
                    return fileV;
            }
            catch { }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        }
    }

    static string? _versaoRemotaPendente;

    public static async Task<string?> CheckForUpdateAsync()
    {
        try
        {
            // The timestamp query string varies every request so cached responses are not reused.
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(VersionJsonUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            var remotaVer = doc.RootElement.GetProperty("version").GetString()!;
            // new Version throws on a malformed string, which ends up returning null. Comparison
            // is numeric: 1.8.10 is newer than 1.8.9.
            if (new Version(remotaVer) <= LocalVersion) return null;

            // Marcador de versão travada: se já tentamos instalar ESSA versão
            // repetidas vezes (>= 2) sem o processo trocar, o download está
            // corrompido/bloqueado — não tenta de novo a cada boot.
            var (marcadoVer, tentativas) = VerTentativas();
            // After two recorded install attempts of this same version, it is no longer offered.
            if (marcadoVer == remotaVer && tentativas >= 2) return null;

            // Kept so DownloadAndApplyAsync knows which version to count in the marker.
            _versaoRemotaPendente = remotaVer;
            return doc.RootElement.GetProperty("url").GetString();
        }
        catch { return null; }
    }

    // Marcador em arquivo separado ao lado do executável, no formato
    // "versão:tentativas".
    static string VerMarkerPath => Application.ExecutablePath + ".updver";

    static (string ver, int tent) VerTentativas()
    {
        try
        {
            var parts = File.ReadAllText(VerMarkerPath).Trim().Split(':');
            // "1.8.10:2" → ("1.8.10", 2). A missing count gives 0; an unreadable file gives ("",
            // 0).
            return (parts[0], int.TryParse(parts.Length > 1 ? parts[1] : "0", out var t) ? t : 0);
        }
        catch { return ("", 0); }
    }

    /// <summary>Baixa o novo binário, valida o download e agenda, via script
    /// temporário, a troca do executável atual assim que o processo encerrar,
    /// reabrindo com --resume quando pedido.</summary>
    public static async Task<bool> DownloadAndApplyAsync(string url, bool reabrir = true, IProgress<int>? progresso = null)
    {
        try
        {
            var exe = Application.ExecutablePath;
            var novo = exe + ".new";

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var resp = await http.GetAsync(DiagPcApi.LocalUrl(url), HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // ContentLength is 0 when the header is absent. Progress is reported only with a known
            // length: 5 MB of 20 MB → 25.
            long esperado = resp.Content.Headers.ContentLength ?? 0;
            long gravado = 0;

            using (var s = await resp.Content.ReadAsStreamAsync())
            using (var fs = File.Create(novo))
            {
                var buf = new byte[256 * 1024];
                int n;
                while ((n = await s.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    gravado += n;
                    if (esperado > 0) progresso?.Report((int)(gravado * 100 / esperado));
                }
            }

            // Validação do download ANTES de tocar no exe instalado: tamanho
            // mínimo, Content-Length e a assinatura MZ do PE.
            bool invalido = gravado < 10 * 1024 * 1024 || (esperado > 0 && gravado != esperado);
            if (!invalido)
            {
                var mz = new byte[2];
                using (var fs = File.OpenRead(novo)) await fs.ReadAsync(mz);
                invalido = mz[0] != 'M' || mz[1] != 'Z';
            }
            if (invalido)
            {
                try { File.Delete(novo); } catch { }
                return false;
            }

            // Conta a tentativa ANTES de trocar: se a nova versão não subir,
            // os boots seguintes contam e travam em vez de baixar de novo pra sempre.
            try
            {
                // Increments the count for the same version, otherwise starts at 1. Nothing is
                // written when no version was recorded by CheckForUpdateAsync.
                var (tv, t) = VerTentativas();
                if (_versaoRemotaPendente != null && tv == _versaoRemotaPendente)
                    File.WriteAllText(VerMarkerPath, $"{tv}:{t + 1}");
                else if (_versaoRemotaPendente != null)
                    File.WriteAllText(VerMarkerPath, _versaoRemotaPendente + ":1");
            }
            catch { }

            // Script temporário: espera o processo atual liberar o .exe, substitui e reabre.
            string reabrirCmd = reabrir
                ? $"start \"\" \"{exe}\" --resume"
                : "rem não reabre em modo --auto";
            var batPath = Path.Combine(Path.GetTempPath(), "diagpc_upd_" + Guid.NewGuid().ToString("N") + ".bat");
            var pid = Environment.ProcessId;
            // Polls every second until this PID is gone, then retries the move every 2 seconds
            // while the .new file remains, bounded by the retries counter.
            var bat = $@"@echo off
:wait
tasklist /FI ""PID eq {pid}"" 2>nul | find ""{pid}"" >nul
if %errorlevel%==0 (timeout /t 1 /nobreak >nul & goto wait)
set retries=0
:moveretry
move /y ""{novo}"" ""{exe}"" >nul
if exist ""{novo}"" (
    set /a retries+=1
    if %retries% lss 5 (timeout /t 2 /nobreak >nul & goto moveretry)
)
{reabrirCmd}
del ""%~f0"" >nul 2>&1";
            // Written in the OEM code page so cmd reads paths with accented characters correctly.
            File.WriteAllText(batPath, bat, System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            // The caller must exit for the script's wait loop to end and the swap to happen.
            Process.Start(new ProcessStartInfo("cmd", "/c \"" + batPath + "\"") { CreateNoWindow = true, UseShellExecute = false });
            return true;
        }
        catch { return false; }
    }
}
