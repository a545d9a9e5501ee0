/*
 * Looks for pending driver updates through the Windows Update Agent COM objects, and can download
 * and install them. It reports progress through an optional log callback and returns text
 * summaries. A registry check warns when the Windows Update service is disabled. The search and
 * install methods each create their own late-bound update session on a background task bounded by
 * WaitAsync, so a timeout ends only the wait and not the work. After installing, pnputil re-scans
 * devices and the tail of its output is appended to the report.
 */
using System.Text;

namespace DiagPC;

/// <summary>
/// Atualização de drivers via Windows Update (COM) + re-scan pnputil.
/// </summary>
public static class DriverUpdater
{
    /// <summary>
    /// Returns a warning only when the service's Start value is the integer 4, which the Windows
    /// service registry uses for disabled. A missing key, a missing value, any other start type or
    /// a registry error all yield null.
    /// </summary>
    public static string? CheckWindowsUpdateService()
    {
        try
        {
            using var wu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wuauserv");
            var start = wu?.GetValue("Start");
            if (start is int s && s == 4)
                return "O serviço Windows Update está DESATIVADO — a busca de drivers não vai funcionar.";
        }
        catch { /* registro indisponível — segue */ }
        return null;
    }

    /// <summary>
    /// Failures do not throw but come back as list entries: an "ERRO na busca" line after any
    /// titles found so far, or a single timeout message. Callers always get text.
    /// </summary>
    public static async Task<List<string>> SearchDriversAsync(Action<string>? log = null)
    {
        try
        {
            // WaitAsync abandons the wait after four minutes but does not cancel the Task.Run
            // work, which may keep querying in the background.
            return await Task.Run(() =>
            {
                var drvs = new List<string>();
                try
                {
                    // The COM session is late-bound through dynamic, so members below are resolved
                    // at run time, and a missing member throws into the surrounding catch.
                    dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")!)!;
                    var searcher = session.CreateUpdateSearcher();
                    log?.Invoke("Consultando Windows Update por drivers...");
                    // The criteria select driver updates that are neither installed nor hidden.
                    // InstallDriversAsync uses the same string, so both methods see the same set.
                    var results = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
                    foreach (dynamic upd in results.Updates)
                    {
                        drvs.Add(upd.Title?.ToString() ?? "driver sem nome");
                    }
                }
                catch (Exception ex) { drvs.Add("ERRO na busca: " + ex.Message); }
                return drvs;
            }).WaitAsync(TimeSpan.FromMinutes(4));
        }
        catch (TimeoutException)
        {
            return new List<string> { "Busca de drivers excedeu 4 min — Windows Update lento/indisponível." };
        }
    }

    /// <summary>
    /// Runs a search, a download per driver, an install per driver, then a device re-scan, building
    /// one report in sb. Failures are caught and written to the report, so the method returns text
    /// rather than throwing.
    /// </summary>
    public static async Task<string> InstallDriversAsync(Action<string>? log = null)
    {
        var sb = new StringBuilder();
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")!)!;
                    var searcher = session.CreateUpdateSearcher();
                    log?.Invoke("Consultando Windows Update por drivers pendentes...");
                    var results = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
                    int found = results.Updates.Count;
                    // Returning here ends only the lambda; the pnputil re-scan below still runs.
                    if (found == 0) { sb.AppendLine("  Nenhum driver pendente no Windows Update."); return; }
                    sb.AppendLine($"  {found} driver(s) disponível(is):");
                    foreach (dynamic u in results.Updates)
                        sb.AppendLine($"    • {u.Title}");

                    // Baixa todos os drivers
                    var updateColl = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
                    // col gathers only updates confirmed as downloaded, and it alone feeds the
                    // install loop.
                    dynamic col = Activator.CreateInstance(updateColl!)!;
                    log?.Invoke($"Iniciando download de {found} driver(s) do Windows Update...");
                    int count = 0;
                    foreach (dynamic upd in results.Updates)
                    {
                        count++;
                        string name;
                        // Title is read defensively; if it throws, the driver is named by its
                        // position, for example "Driver #3" for the third update.
                        try { name = (string)upd.Title; } catch { name = $"Driver #{count}"; }
                        // AcceptEula — alguns drivers (Intel, etc.) exigem
                        try { if (upd.EulaAccepted == false) upd.AcceptEula(); } catch { }
                        log?.Invoke($"Baixando driver ({count}/{found}): {name}...");
                        try
                        {
                            // Each driver gets its own one-item collection and downloader, so a
                            // failing driver is reported by itself and the loop moves on to the
                            // next.
                            dynamic single = Activator.CreateInstance(updateColl!)!;
                            single.Add(upd);
                            dynamic dl = session.CreateUpdateDownloader();
                            dl.Updates = single;
                            var result = dl.Download();
                            // Success is judged by the update's IsDownloaded flag, not by the
                            // download result code, which is shown only when the flag is false.
                            if ((bool)upd.IsDownloaded)
                            {
                                col.Add(upd);
                                log?.Invoke($"✔ Baixado ({count}/{found}): {name}");
                                sb.AppendLine($"    ✔ Baixado: {name}");
                            }
                            else
                            {
                                log?.Invoke($"✘ Falha download ({count}/{found}): {name}");
                                sb.AppendLine($"    ✘ Falha download: {name} (código {result.ResultCode})");
                            }
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($"✘ Erro ao baixar ({count}/{found}): {name} — {ex.Message}");
                            sb.AppendLine($"    ✘ Erro ao baixar {name}: {ex.Message}");
                        }
                    }

                    // Instala os drivers baixados
                    int downloadedCount = col.Count;
                    if (downloadedCount == 0) { sb.AppendLine("  Nenhum driver baixado — instalação pulada."); return; }
                    log?.Invoke($"Instalando {downloadedCount} driver(s)...");
                    int installCount = 0;
                    bool reboot = false;
                    foreach (dynamic upd in col)
                    {
                        installCount++;
                        string name;
                        try { name = (string)upd.Title; } catch { name = $"Driver #{installCount}"; }
                        log?.Invoke($"Instalando driver ({installCount}/{downloadedCount}): {name}...");
                        try
                        {
                            dynamic single = Activator.CreateInstance(updateColl!)!;
                            single.Add(upd);
                            dynamic inst = session.CreateUpdateInstaller();
                            inst.Updates = single;
                            dynamic result = inst.Install();
                            // In the Windows Update Agent's OperationResultCode, 2 is succeeded
                            // and 3 is succeeded with errors; both are reported as installed.
                            if (((int)result.ResultCode) == 2 || ((int)result.ResultCode) == 3)
                            {
                                log?.Invoke($"✔ Instalado ({installCount}/{downloadedCount}): {name}");
                                sb.AppendLine($"    ✔ Instalado: {name} (código {result.ResultCode})");
                            }
                            else
                            {
                                log?.Invoke($"✘ Falha instalação ({installCount}/{downloadedCount}): {name}");
                                sb.AppendLine($"    ✘ Falha instalação: {name} (código {result.ResultCode})");
                            }
                            // The flag is set if any one driver asks for a reboot and is never
                            // cleared, so a single notice is written at the end.
                            if ((bool)result.RebootRequired)
                                reboot = true;
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($"✘ Erro ao instalar ({installCount}/{downloadedCount}): {name} — {ex.Message}");
                            sb.AppendLine($"    ✘ Erro ao instalar {name}: {ex.Message}");
                        }
                    }
                    // downloadedCount counts drivers attempted, not drivers installed.
                    sb.AppendLine($"  Instalação concluída: {downloadedCount} driver(s) processado(s).");
                    if (reboot)
                        sb.AppendLine("  REINICIALIZAÇÃO NECESSÁRIA para concluir drivers.");
                }
                catch (Exception ex) { sb.AppendLine("  Erro no Windows Update: " + ex.Message); }
            }).WaitAsync(TimeSpan.FromMinutes(25));
        }
        catch (TimeoutException)
        {
            // The 25-minute limit covers search, download and install together; only the wait ends
            // here.
            sb.AppendLine("  Windows Update excedeu 25 min — etapa encerrada (a instalação continua em segundo plano pelo serviço do Windows).");
        }

        // Re-scan dos dispositivos
        log?.Invoke("Re-enumerando dispositivos (pnputil)...");
        // The re-scan sits outside the try, so it runs after success, error or timeout alike.
        var scan = await WindowsTweaks.RunProc("pnputil.exe", "/scan-devices", 120000);
        // Only the last three non-blank output lines are kept. With five such lines, lines three
        // to five are appended, each trimmed and indented.
        foreach (var line in scan.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(3))
            sb.AppendLine("  " + line.Trim());

        return sb.ToString();
    }
}
