/*
 * Finds devices that need a driver, asks the diagnostics server for matching packages and installs
 * them with pnputil. ProblemDevices and OutdatedDevices feed TryInstallAsync. For each device it
 * builds hardware IDs with DeviceHwids and queries LookupAsync. It then gets a package through
 * DownloadAsync, the local kit, or a server request followed by polling. It snapshots and backs up
 * the current driver, installs through InstallPackageAsync and reports the outcome. The reason
 * text that OutdatedDevices appends to the class string is parsed later by TryInstallAsync to spot
 * unstable video branches, and PreCacheDriversAsync fills the per-id cache folder that
 * DownloadAsync reads first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DiagPC;

/// <summary>
/// Biblioteca de drivers do próprio app. Antes do Windows Update, a máquina
/// consulta o servidor por dispositivos com erro ou com <b>driver oficial</b> desatualizado.
///
/// <para>O critério de "desatualizado" é a DATA DO DRIVER, não a versão.</para>
///
/// Só entram as classes IMPORTANTES (Display/Net/Media/Bluetooth/HDC/SCSIAdapter/Modem)
/// e driver publicado como INF de terceiro (oem###.inf). Desatualizado = data do driver
/// com mais de 5 anos; em vídeo, também driver genérico Microsoft, TDR recente ou
/// branch 32.x da Intel.
/// </summary>
public static class DriverLibraryInstaller
{
    // Servidor local de pacotes; a chave vai no header x-store-key.
    private static readonly string StoreBase = DiagPcApi.LocalUrl("http://203.0.113.10:8790").TrimEnd('/');
    /// <summary>
    /// Sent verbatim in the x-store-key header on every package-store request in
    /// PreCacheDriversAsync and DownloadAsync. StoreBase has its trailing slash trimmed, so
    /// "/_stat" and file paths join with a single slash.
    /// </summary>
    private const string StoreKey = "STORE_KEY_PLACEHOLDER";
    // Classes de dispositivo que importam para estabilidade.
    private static readonly HashSet<string> ClassesImportantes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Display", "Net", "Media", "Bluetooth", "HDC", "SCSIAdapter", "Modem"
    };

    /// <summary>
    /// ErrorCode carries the configuration manager code for error devices and 0 for outdated ones.
    /// For outdated devices Classe also holds the reason text, which later code parses.
    /// </summary>
    public record ProblemDevice(string PnpId, string Name, string? Classe, int ErrorCode)
    {
        /// <summary>
        /// The code is printed only when nonzero, so outdated entries show just the name and the
        /// class with its reason.
        /// </summary>
        public override string ToString() => ErrorCode != 0 ? $"{Name} ({Classe}) — código {ErrorCode}" : $"{Name} ({Classe})";
    }

    /// <summary>Dispositivos atualmente com erro + IDs para consultar a biblioteca.</summary>
    public static List<ProblemDevice> ProblemDevices()
    {
        var outp = new List<ProblemDevice>();
        // Any WMI failure is swallowed, so the caller gets whatever was collected before it,
        // possibly an empty list.
        try
        {
            // Only entities with a nonzero error code are returned. The class is not filtered
            // here, unlike OutdatedDevices.
            using var searcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID, Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            foreach (ManagementBaseObject o in searcher.Get())
            {
                string id = o["PNPDeviceID"]?.ToString() ?? "";
                // An entry without a device ID cannot drive the hardware-ID and registry lookups
                // that follow, so it is dropped.
                if (id.Length == 0) continue;
                // If the code cannot be parsed it stays 0, which ToString then leaves out.
                int.TryParse(o["ConfigManagerErrorCode"]?.ToString(), out int code);
                outp.Add(new ProblemDevice(id, o["Name"]?.ToString() ?? "Dispositivo desconhecido",
                    o["PNPClass"]?.ToString(), code));
            }
        }
        catch { }
        return outp;
    }

    /// <summary>
    /// Dispositivos das classes importantes cujo driver <b>oficial</b> está desatualizado.
    /// O critério é a data do driver, nunca a versão.
    ///
    /// <para>Em vídeo, o driver entra independentemente da data quando o provider é
    /// "Microsoft" (genérico), quando o Registro de Eventos mostra TDR recente, ou quando
    /// é Intel no branch 32.x.</para>
    /// </summary>
    public static List<ProblemDevice> OutdatedDevices()
    {
        var outp = new List<ProblemDevice>();
        try
        {
            // Only signed-driver rows that have a driver date can be aged, so the query excludes
            // the rest.
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, DeviceName, DeviceClass, DriverDate, InfName, DriverProviderName, DriverVersion " +
                "FROM Win32_PnPSignedDriver WHERE DriverDate IS NOT NULL");
            foreach (ManagementBaseObject o in searcher.Get())
            {
                string cls = o["DeviceClass"]?.ToString() ?? "";
                // The case-insensitive set check drops rows of other classes before any date
                // parsing.
                if (!ClassesImportantes.Contains(cls)) continue;

                // Data do driver (formato WMI DMTF: yyyyMMddHHmmss.ffffff±UUU).
                string dr = o["DriverDate"]?.ToString() ?? "";
                // Only the first six characters are read: four for the year and two for the month.
                // A shorter string, non-numeric fields or a month outside 1–12 skip the row.
                if (dr.Length < 8
                    || !int.TryParse(dr.AsSpan(0, 4), out int ano)
                    || !int.TryParse(dr.AsSpan(4, 2), out int mes)
                    || mes < 1 || mes > 12)
                    continue;

                // Vídeo: driver genérico Microsoft, TDR recente ou branch 32.x da Intel
                // entram mesmo sem a idade mínima.
                bool gpu    = cls.Equals("Display", StringComparison.OrdinalIgnoreCase);
                string prov = o["DriverProviderName"]?.ToString() ?? "";
                string vers = o["DriverVersion"]?.ToString() ?? "";
                bool gpuGenerica  = gpu && prov.Equals("Microsoft", StringComparison.OrdinalIgnoreCase);
                // The result does not depend on this row, so one positive answer flags every
                // display row in the same pass.
                bool gpuInstavel  = gpu && EventLogAnalyzer.HasRecentDisplayTdr(7);
                bool gpuBranchVelho = gpu
                                   && prov.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                                   && vers.StartsWith("32.");

                // Any of the three video flags bypasses the age test entirely.
                if (!gpuGenerica && !gpuInstavel && !gpuBranchVelho)
                {
                    // The driver date becomes the first day of its month. The row survives only if
                    // that day is not later than five years before now in UTC. Example: a driver
                    // from month 3, checked on day 15 of month 3 five years later, becomes day 1
                    // of month 3. That is earlier than the cutoff, so the driver counts as
                    // outdated.
                    if (new DateTime(ano, mes, 1) > DateTime.UtcNow.AddYears(-5)) continue;
                }

                string id = o["DeviceID"]?.ToString() ?? "";
                // Software-enumerated and root-enumerated devices are never returned, even when a
                // video flag is set, because this check is not bypassed.
                if (id.Length == 0
                    || id.StartsWith("SWD\\", StringComparison.OrdinalIgnoreCase)
                    || id.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase))
                    continue;

                string inf = o["InfName"]?.ToString() ?? "";
                // Without a video flag, only third-party packages published as oem*.inf qualify,
                // and inbox INFs are skipped.
                if (!inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase) && !gpuGenerica && !gpuInstavel && !gpuBranchVelho) continue;

                // Motivo registrado junto da classe, para o técnico e para o servidor.
                string motivo = gpuGenerica ? ", genérico Microsoft"
                              : gpuInstavel ? ", queda TDR detectada"
                              : gpuBranchVelho ? ", branch 32.x instável"
                              : "";
                // The class text ends up as, for example, "Display (driver de <year>, queda TDR
                // detectada)". TryInstallAsync splits it on the first space to recover the bare
                // class. It also looks for "TDR" or "32.x" to treat the device as an unstable GPU.
                outp.Add(new ProblemDevice(id,
                    o["DeviceName"]?.ToString() ?? "?",
                    cls + " (driver de " + ano + motivo + ")", 0));
            }
        }
        catch { }
        return outp;
    }

    /// <summary>IDs de hardware do aparelho (do mais específico para o mais amplo).</summary>
    public static List<string> DeviceHwids(string pnpId)
    {
        var ids = new List<string>();
        // A filter shared by all three sources. It trims each value, keeps only values longer than
        // 3 and at most 200 characters, and drops case-insensitive duplicates, so the first
        // occurrence fixes the order.
        void add(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;
            string t = v.Trim();
            if (t.Length > 3 && t.Length <= 200 && !ids.Contains(t, StringComparer.OrdinalIgnoreCase)) ids.Add(t);
        }

        // 1) prefixo do ID do dispositivo (sem a instância).
        int slash = pnpId.LastIndexOf('\\');
        // For "PCI\VEN_1&DEV_2\3&ABC" this adds "PCI\VEN_1&DEV_2" ahead of the full instance path.
        // An ID without a backslash adds nothing here.
        if (slash > 0) add(pnpId[..slash]);
        // 2) o do próprio dispositivo.
        add(pnpId);
        // 3) HardwareID / CompatibleIDs na chave do PnP detectado pelo Windows.
        try
        {
            // The instance path is used directly as a registry subkey. If the key is missing or
            // unreadable, the list keeps only the one or two IDs taken from the device ID.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnpId);
            if (key != null)
            {
                // Both values are multi-strings. The cast yields null when a value is absent, and
                // a value of another type throws into the catch below, which keeps what was
                // already added.
                string[] hw = (string[]?)key.GetValue("HardwareID") ?? Array.Empty<string>();
                foreach (string x in hw) add(x);
                string[] cp = (string[]?)key.GetValue("CompatibleIDs") ?? Array.Empty<string>();
                foreach (string x in cp) add(x);
            }
        }
        catch { }

        // Callers send this list to the server in order, and LookupAsync passes only the first 12
        // entries.
        return ids;
    }

    /// <summary>
    /// The two-state result of InstallPackageAsync, which TryInstallAsync maps to its ok and fail
    /// counters and to the rollback record.
    /// </summary>
    private enum InstallResult { Ok, Fail }

    /// <summary>Versões de driver já instaladas por dispositivo (DeviceID -> DriverVersion).</summary>
    private static Dictionary<string, string> InstalledDriverVersions()
    {
        // Keys ignore case, and when a device appears in several rows the first version seen is
        // kept.
        var outp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // On a WMI failure the map is empty, so the later same-version checks see every installed
        // version as unknown.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, DriverVersion FROM Win32_PnPSignedDriver WHERE DriverVersion IS NOT NULL");
            foreach (ManagementBaseObject o in searcher.Get())
            {
                string dev = o["DeviceID"]?.ToString() ?? "";
                string ver = o["DriverVersion"]?.ToString() ?? "";
                if (dev.Length > 0 && ver.Length > 0 && !outp.ContainsKey(dev)) outp[dev] = ver;
            }
        }
        catch { }
        return outp;
    }

    /// <summary>Branch = prefixo antes do primeiro ponto (GPU Intel: 32.0.101.8621 → "32").</summary>
    private static string BranchOf(string ver)
    {
        // A null or empty input gives an empty string. Callers guard against that by checking
        // lengths before comparing branches.
        if (string.IsNullOrEmpty(ver)) return "";
        int dot = ver.IndexOf('.');
        // A version with no dot, or starting with a dot, is returned whole. For example ".5" stays
        // ".5" because the dot index must be greater than 0.
        return dot > 0 ? ver[..dot] : ver;
    }

    /// <summary>
    /// Consulta o servidor e instala os drivers disponíveis. Devolve log.
    /// </summary>
    public static async Task<string> TryInstallAsync(string? token, Action<string>? log = null)
    {
        var sb = new StringBuilder();

        // Every message goes both to the returned text and, if given, to the live callback, so
        // both receive the same lines.
        void L(string s)
        {
            sb.AppendLine(s);
            log?.Invoke(s);
        }

        // Dispositivos com erro primeiro; depois até 8 drivers críticos desatualizados
        // que ainda não estão na lista.
        var devices = await Task.Run(ProblemDevices);
        // The error-device count is captured before outdated devices are appended and is used only
        // in the summary line.
        int comErro = devices.Count;

        // A case-insensitive set of queued IDs, so an erroring device that is also outdated is
        // processed once, as an error device.
        var jaListados = new HashSet<string>(
            devices.Select(d => d.PnpId),
            StringComparer.OrdinalIgnoreCase);


        var desatualizados = await Task.Run(OutdatedDevices);


        // At most 8 outdated devices are added, in WMI order, after all error devices.
        var desatualizadosNovos = desatualizados.Where(d => !jaListados.Contains(d.PnpId)).Take(8).ToList();
        devices.AddRange(desatualizadosNovos);

        if (devices.Count == 0)
        {
            L("  Biblioteca de drivers: nenhum dispositivo com erro nem driver crítico desatualizado.");
            return sb.ToString();
        }
        // The combined count line is logged only when outdated devices were actually added.
        if (desatualizadosNovos.Count > 0) L($"  {comErro} dispositivo(s) com erro + {desatualizadosNovos.Count} driver(s) crítico(s) desatualizado(s) a verificar.");

        // ok counts packages installed. fail counts lookup, download and install failures plus
        // aborted backups. semMatch counts devices with no IDs or no usable candidate.
        int ok = 0, fail = 0, semMatch = 0;

        // Versão já instalada por dispositivo — evita reinstalar a mesma versão.
        var verInstaladas = await Task.Run(InstalledDriverVersions);

        foreach (var dev in devices)
        {
            // Hardware IDs do dispositivo (do mais específico para o mais amplo).
            var hwids = await Task.Run(() => DeviceHwids(dev.PnpId));
            // A device without hardware IDs cannot be queried, so it counts as unmatched.
            if (hwids.Count == 0) { semMatch++; continue; }

            JsonObject? resBiblioteca;
            try
            {
                // Only the first word of Classe is sent, so "Display (driver de ...)" is sent as
                // "Display".
                resBiblioteca = await LookupAsync(token, hwids, dev.Classe?.Split(' ')[0]);
            }
            catch (Exception ex)
            {
                L($"  {dev.Name}: consulta à biblioteca falhou ({ex.Message})");
                fail++; continue;
            }

            // A missing, non-array or empty drivers field counts as no match.
            if (resBiblioteca?["drivers"] is not JsonArray list || list.Count == 0)
            {
                L($"  {dev.Name}: sem entrada no catalogo — pedido WU registrado (busca automatica no Update Catalog).");
                // This runs without being awaited and its errors are discarded, so the loop moves
                // to the next device at once.
                _ = Task.Run(async () => {
                    try { await PedirWuAsync(token, hwids, dev.Name ?? "", dev.Classe?.Split(' ')[0] ?? ""); } catch {}
                });
                semMatch++; continue;
            }

            // The installed version comes from the snapshot taken before the loop. It is empty
            // when unknown, which turns off the same-version filters below.
            string verInst = verInstaladas.TryGetValue(dev.PnpId, out var vv) ? vv : "";
            // True only when OutdatedDevices tagged the device for a recent TDR or the 32.x
            // branch. Error-only devices carry plain class names and get false.
            bool? tdrGpu = dev.Classe != null && (dev.Classe.Contains("TDR") || dev.Classe.Contains("32.x"));
            var cands = list.OfType<JsonObject>().ToList();
            // For an unstable GPU, up to 3 candidates on the installed branch are reported to the
            // server as failed with reason tdr_gpu. Reports that throw are skipped and do not
            // count toward the 3.
            if (tdrGpu == true && verInst.Length > 0)
            {
                string branchInst = BranchOf(verInst);
                int reportados = 0;
                foreach (var c in cands)
                {
                    if (reportados >= 3) break;
                    string cv = c["versao"]?.GetValue<string>() ?? "";
                    if (cv.Length == 0 || BranchOf(cv) != branchInst) continue;
                    try { await ReportOutcomeAsync(token, c["id"]!.GetValue<int>(), hwids.FirstOrDefault() ?? "", dev.Name ?? "", false, null, null, "tdr_gpu"); reportados++; } catch {}
                }
                if (reportados > 0) L($"    branch {branchInst}.x reportado como instavel (TDR) — servidor rebaixa no ranking.");
            }
            var kept = cands
                .Where(cand =>
                {
                    string vd = cand["versao"]?.GetValue<string>() ?? "";
                    if (vd.Length > 0 && vd == verInst) return false; // já instalado
                    if (tdrGpu == true && vd.Length > 0 && verInst.Length > 0 && BranchOf(vd) == BranchOf(verInst)) return false;
                    return true;
                })
                .ToList();
            if (kept.Count == 0) { semMatch++; L($"  {dev.Name}: candidatos sao todos da versao/branch ja instalado — nada melhor na biblioteca."); continue; }

            // Primeiro candidato com arquivo no acervo.
            JsonObject? pick = kept.FirstOrDefault(c => c != null && (c["disponivel"]?.GetValue<bool>() ?? false));
            bool fromKit = false;               // true = extraído do Kit de Drivers local
            string? workDir;
            // Path A: the server holds a file for this candidate, so it is downloaded into a temp
            // folder named after the candidate id.
            if (pick != null)
            {
                int idCand = pick["id"]!.GetValue<int>();
                string nome = pick["nome"]?.GetValue<string>() ?? pick["provider"]?.GetValue<string>() ?? "driver";
                L($"  {dev.Name}: candidato '{nome}' (id {idCand}) — baixando...");

                // Extrai num diretório próprio, limpo antes de cada rodada.
                string extractDir = Path.Combine(Path.GetTempPath(), "DiagPC", "drv_" + idCand);
                try
                {
                    // Removes a folder left by an earlier run before recreating it. If that
                    // deletion fails, any extraction error that follows lands in the catch below
                    // and counts as a failure.
                    try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
                    Directory.CreateDirectory(extractDir);
                    // DownloadAsync returns false when no package could be fetched or the
                    // extracted package holds no INF.
                    if (!await DownloadAsync(token, idCand, pick["arquivo"]?.GetValue<string>(), extractDir))
                    {
                        L("    download falhou — próximo da cascata.");
                        fail++; continue;
                    }
                    workDir = extractDir;
                }
                catch (Exception ex)
                {
                    L($"    download/extração falhou: {ex.Message}");
                    fail++; continue;
                }
            }
            else
            {
                // Sem arquivo no acervo: tenta o kit local; sem kit, pede ao servidor e aguarda.
                var cand0 = kept.FirstOrDefault();
                string? pack = cand0?["pack"]?.GetValue<string>();      // caminho interno do pacote no Kit
                string? innerInf = cand0?["inf_path"]?.GetValue<string>(); // INF dentro do pacote
                // Both the kit path and the request path require the first kept candidate to carry
                // pack and inf_path. Otherwise the device counts as unmatched.
                if (cand0 == null || pack == null || innerInf == null) { semMatch++; continue; }
                if (KitDriverSource.Disponivel())
                {
                    L($"  {dev.Name}: sem pacote no servidor — extraindo do kit local ({pack})...");
                    // A null directory means the kit could not supply the package, and the device
                    // counts as unmatched.
                    string? dir = await KitDriverSource.ExtractDriverDirAsync(pack, innerInf, 480000);
                    if (dir == null) { semMatch++; continue; }
                    pick = cand0; workDir = dir; fromKit = true;
                }
                else {
                    L($"  {dev.Name}: pacote não está no servidor — solicitando à biblioteca BRAVOFEN...");
                    // Asks the server to fetch up to the first 3 kept candidates with positive
                    // ids, ignoring errors, then polls for any available driver.
                    var ids3 = kept.Take(3).Select(d => d["id"]?.GetValue<int>() ?? 0).Where(i => i > 0).ToList();
                    try { await PedirDriversAsync(token, ids3); } catch { }
                    var wait = await AguardarDriverAsync(token, hwids, L, dev.Classe?.Split(' ')[0]);
                    if (wait == null) { semMatch++; continue; }
                    string wv = wait["versao"]?.GetValue<string>() ?? "";
                    // The polled driver skipped the earlier filter, so the same-version and
                    // same-branch checks are repeated here.
                    if ((wv.Length > 0 && wv == verInst) ||
                        (tdrGpu == true && wv.Length > 0 && verInst.Length > 0 && BranchOf(wv) == BranchOf(verInst)))
                    { semMatch++; L("    biblioteca so oferece a propria versao/branch problematica — instalacao abortada."); continue; }
                    int idw = wait["id"]!.GetValue<int>();
                    string extractDir = Path.Combine(Path.GetTempPath(), "DiagPC", "drv_" + idw);
                    try
                    {
                        try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
                        Directory.CreateDirectory(extractDir);
                        // Failures on this path count as unmatched rather than as failures, unlike
                        // path A.
                        if (!await DownloadAsync(token, idw, wait["arquivo"]?.GetValue<string>(), extractDir)) { semMatch++; continue; }
                        pick = wait; workDir = extractDir;
                    }
                    catch { semMatch++; continue; }
                }
            }

            // Every path that did not continue has set pick and workDir by this point.
            int id = pick["id"]!.GetValue<int>();
            string nomeP = pick["nome"]?.GetValue<string>() ?? pick["provider"]?.GetValue<string>() ?? "driver";

            // Snapshot ANTES de tudo — a instalação precisa de reversão.
            DriverRollback.DriverState estadoAntes =
                await Task.Run(() => DriverRollback.QueryState(dev.PnpId));
            (string MapaDir, DriverRollback.DriverState State)? backup = null;
            // If the current state cannot be read, no backup is attempted and installation goes
            // ahead with Before left null. If it can be read, a failed backup aborts this device.
            if (estadoAntes != null)
            {
                backup = await DriverRollback.BackupDeviceDriverAsync(dev.PnpId, L);
                // Sem backup, NÃO instala.
                if (backup == null) { fail++; L("    instalação abortada — sem backup do driver atual não há reversão."); continue; }
            }

            try
            {
                // Vídeo: captura a resolução atual e a reaplica depois da instalação.
                bool ehVideo = string.Equals(dev.Classe?.Split(' ')[0], "DISPLAY",
                    StringComparison.OrdinalIgnoreCase);
                // Non-video devices carry a zero tuple that is never used later.
                var resAntes = ehVideo ? DisplayResolutionGuard.CapturarAtual() : (0, 0, 0);

                // The INF named by the server, if any, is tried first.
                var res = await InstallPackageAsync(workDir!, L, pick["inf"]?.GetValue<string>());

                // Snapshot POSTERIOR — alimenta o mapa de reversão e o resultado enviado ao servidor.
                DriverRollback.DriverState estadoDepois =
                    await Task.Run(() => DriverRollback.QueryState(dev.PnpId));
                // A rollback entry is recorded for both outcomes. BackupDir stays empty when no
                // backup was made.
                DriverRollback.Record(new DriverRollback.MapEntry
                {
                    When      = DateTime.Now,
                    PnpId     = dev.PnpId,
                    DeviceName = dev.Name ?? "",
                    Class     = dev.Classe ?? "",
                    Source    = "biblioteca",
                    Before    = backup?.State,
                    After     = estadoDepois,
                    BackupDir = backup?.MapaDir ?? "",
                    Outcome   = res == InstallResult.Ok ? "ok" : "falhou"
                });

                // O resultado volta para o servidor (best-effort).
                try
                {
                    // The first, most specific hardware ID identifies the device to the server.
                    string hwOut = hwids.FirstOrDefault() ?? "";
                    await ReportOutcomeAsync(token, id, hwOut, dev.Name ?? "",
                        ok: res == InstallResult.Ok,
                        antes: estadoAntes, depois: estadoDepois);
                }
                catch { }

                if (res == InstallResult.Ok)
                {
                    ok++;
                    // A version line is logged only when both snapshots exist and the driver date
                    // changed.
                    if (estadoAntes != null && estadoDepois != null && estadoAntes.Date != estadoDepois.Date)
                        L($"    versão {estadoAntes.Version} ({estadoAntes.Date}) → {estadoDepois.Version} ({estadoDepois.Date})");
                    L("    instalado — verificando dispositivo...");
                    var pickVer = pick["versao"]?.GetValue<string>() ?? "";
                    // If the chosen version differs from the old one but the active version did
                    // not change, Windows kept its ranked driver and a forced replacement is
                    // attempted. Its result is logged inside that method and not checked here.
                    if (pickVer.Length > 0 && estadoDepois != null && estadoAntes != null
                        && estadoDepois.Version == estadoAntes.Version && pickVer != estadoAntes.Version)
                    {
                        L("    ranking do Windows manteve o driver mais novo — forçando troca real...");
                        await ForceDowngradeAsync(dev.PnpId, pickVer, L);
                    }
                    // StillHasError returns true when the device cannot be found, so an unreadable
                    // state is reported as still in error.
                    bool ainda = await Task.Run(() => StillHasError(dev.PnpId));
                    L(ainda
                        ? "    instalado, mas o dispositivo ainda reporta erro (pode exigir reinício)."
                        : "    dispositivo resolvido.");
                    if (ehVideo)
                    {
                        await Task.Delay(4000);
                        await Task.Run(() =>
                            DisplayResolutionGuard.AplicarPosInstalacao(resAntes.Item1, resAntes.Item2, resAntes.Item3, L));
                    }

                    // Driver vindo do Kit local: envia o pacote à biblioteca do servidor,
                    // antes de apagar a pasta.
                    if (fromKit)
                    {
                        // The upload sits inside the try so that it runs before the finally block
                        // deletes workDir.
                        try { await DriverBackup.UploadFileAsync(token, id, workDir!); L("    pacote enviado à biblioteca do servidor."); } catch { }
                    }
                }
                else
                {
                    fail++;
                    L("    instalação falhou — próximo da cascata.");
                }
            }
            finally
            {
                // Apaga a pasta de trabalho sempre, ok ou falha.
                try { Directory.Delete(workDir!, true); } catch { }
            }
        }

        // Veredito da IA para o primeiro dispositivo de vídeo com versão conhecida e
        // coerente com o driver ativo (orientação para o técnico).
        foreach (var dev in devices)
        {
            // Only the first display device that passes the checks below goes out for a verdict.
            // The break after the try ends the loop whether or not a verdict arrived.
            if (dev.Classe != null && dev.Classe.StartsWith("DISPLAY", StringComparison.OrdinalIgnoreCase))
            {
                string verInstalada = verInstaladas.TryGetValue(dev.PnpId, out var vb) ? vb : "";
                string verAtiva = (await Task.Run(() => DriverRollback.QueryState(dev.PnpId)))?.Version ?? "";
                // verInstaladas was captured before installation, so a different active version
                // means this run changed the driver, and the device is skipped. When both versions
                // are unknown there is nothing to judge.
                if (verInstalada.Length > 0 && verAtiva.Length > 0 && verAtiva != verInstalada) continue;
                if (verInstalada.Length == 0 && verAtiva.Length == 0) continue;
                try
                {
                    var hwidsVideo = await Task.Run(() => DeviceHwids(dev.PnpId));
                    // The lookup is repeated for the display class to list up to 5 candidate
                    // versions with their availability, or "nenhum" when there are none.
                    var resposta = await LookupAsync(token, hwidsVideo, "DISPLAY") as JsonObject;
                    var candsVideo = (resposta?["drivers"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                    string candidatosTxt = string.Join("; ", candsVideo.Take(5).Select(d =>
                        (d["versao"]?.GetValue<string>() ?? "?") + (d["disponivel"]?.GetValue<bool>() == true ? " (disponivel)" : " (sem arquivo)")));
                    if (candidatosTxt.Length == 0) candidatosTxt = "nenhum";
                    // The whole Classe text, including any reason suffix, is passed as the motive.
                    // The active version is preferred over the pre-install one.
                    string? veredito = await VereditoDriverAsync(token, dev.Name ?? "", hwidsVideo.FirstOrDefault() ?? "",
                        verAtiva.Length > 0 ? verAtiva : verInstalada, dev.Classe, candidatosTxt);
                    if (veredito != null)
                    {
                        L("  Veredito da IA (orientacao para o tecnico):");
                        // The verdict is split into non-empty lines, each trimmed and indented in
                        // the log.
                        foreach (string linha in veredito.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                            L("    " + linha.Trim());
                    }
                }
                catch { }
                break;
            }
        }

        L($"  Biblioteca: {ok} resolvido(s), {fail} falha(s), {semMatch} sem candidato.");
        return sb.ToString();
    }

    /// <summary>
    /// Envia ao servidor o resultado da instalação de um driver (versão/data antes e depois).
    /// </summary>
    private static async Task ReportOutcomeAsync(string? token, int driverId, string hwid, string deviceName, bool ok, DriverRollback.DriverState? antes, DriverRollback.DriverState? depois, string? motivo = null)
    {
        // Each call creates its own client with a 15-second timeout. The response body is read and
        // discarded, and exceptions propagate, so every caller wraps this call in a try.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Null snapshots become empty strings. motivo is set only by the TDR branch report.
        var body = JsonSerializer.Serialize(new
        {
            action       = "driver_resultado",
            token        = token ?? "",
            device_key   = DiagPcApi.DeviceKey,
            machine_id   = DiagPcApi.MachineId,
            driver_id    = driverId,
            hwid         = hwid,
            device_name  = deviceName,
            ok           = ok,
            antes_versao = antes?.Version ?? "",
            antes_data   = antes?.Date ?? "",
            depois_versao = depois?.Version ?? "",
            depois_data  = depois?.Date ?? "",
            depois_provider = depois?.Provider ?? "",
            motivo       = motivo ?? ""
        });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        await (await http.PostAsync(DiagPcApi.ApiUrl, content)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// "Veredito da IA": pede ao servidor uma orientação para o técnico sobre o driver
    /// de um dispositivo, com fabricante, modelo e sistema da máquina.
    /// </summary>
    private static async Task<string?> VereditoDriverAsync(string? token, string device, string hwid, string versao, string motivo, string candidatos)
    {
        try
        {
            // Manufacturer, model, and OS caption with build number are read from WMI. If several
            // rows come back, the last one wins.
            string mfr = "", model = "", os = "";
            using (var cs = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                foreach (System.Management.ManagementBaseObject x in cs.Get()) { mfr = x["Manufacturer"]?.ToString() ?? ""; model = x["Model"]?.ToString() ?? ""; }
            using (var osr = new System.Management.ManagementObjectSearcher("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
                foreach (System.Management.ManagementBaseObject x in osr.Get()) os = (x["Caption"]?.ToString() ?? "") + " build " + (x["BuildNumber"]?.ToString() ?? "");
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            string body = JsonSerializer.Serialize(new
            {
                action = "driver_veredito",
                token = token ?? "",
                device_key = DiagPcApi.DeviceKey,
                device_name = device,
                hwid = hwid,
                versao = versao,
                motivo = motivo,
                candidatos = candidatos,
                classe = "",
                os = os,
                fabricante = mfr,
                modelo = model
            });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(DiagPcApi.ApiUrl, content);
            string txt = await resp.Content.ReadAsStringAsync();
            var root = JsonNode.Parse(txt) as JsonObject;
            // Returns null unless the reply is a JSON object whose ok field is exactly true. Any
            // exception, such as a parse error or timeout, also gives null.
            if (root == null || root["ok"]?.GetValue<bool>() != true) return null;
            return root["texto"]?.GetValue<string>();
        }
        catch { return null; }
    }

    // ---- solicitação ao servidor + consulta da biblioteca --------------------------------

    /// <summary>Pede ao servidor para trazer estes drivers do catálogo.</summary>
    private static async Task PedirDriversAsync(string? token, List<int> ids)
    {
        // An empty id list sends nothing.
        if (ids.Count == 0) return;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var body = JsonSerializer.Serialize(new { action = "driver_pedir", token = token ?? "", ids = ids, machine_id = DiagPcApi.MachineId, device_key = DiagPcApi.DeviceKey });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        // The server's reply is read only to finish the request, and its content is ignored.
        await (await http.PostAsync(DiagPcApi.ApiUrl, content)).Content.ReadAsStringAsync();
    }

    // Registra no servidor um pedido de busca no Update Catalog para estes hardware IDs.
    private static async Task PedirWuAsync(string? token, List<string> hwids, string device, string classe)
    {
        if (hwids.Count == 0) return;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // At most the first 6 hardware IDs are sent.
        var body = JsonSerializer.Serialize(new { action = "driver_wu_pedir", token = token ?? "", hwids = hwids.Take(6).ToArray(), device = device, classe = classe, machine_id = DiagPcApi.MachineId, device_key = DiagPcApi.DeviceKey });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        await (await http.PostAsync(DiagPcApi.ApiUrl, content)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Aguarda (até ~3 min, consultando a cada 15 s) a biblioteca ter um driver disponível
    /// para estes hardware IDs.
    /// </summary>
    private static async Task<JsonObject?> AguardarDriverAsync(string? token, List<string> hwids, Action<string> log, string? classe = null)
    {
        // The deadline is checked before each 15-second wait, so the last lookup can start
        // slightly after three minutes. That allows about a dozen lookups in total.
        DateTime limite = DateTime.UtcNow.AddMinutes(3);
        bool avisou = false;
        while (DateTime.UtcNow < limite)
        {
            await Task.Delay(15000);
            JsonObject? res;
            // A failed lookup simply moves on to the next round.
            try { res = await LookupAsync(token, hwids, classe); }
            catch { continue; }
            var pick = (res?["drivers"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(d => d["disponivel"]?.GetValue<bool>() == true);
            if (pick != null) return pick;
            // The waiting message is logged once, after the first round finds nothing.
            if (!avisou) { log("    aguardando a biblioteca preparar o pacote (watcher da loja)..."); avisou = true; }
        }
        // Nothing became available before the deadline, and callers count the device as unmatched.
        return null;
    }

    /// <summary>Pergunta ao servidor quais drivers ele tem para estes hardware IDs.</summary>
    private static async Task<JsonObject?> LookupAsync(string? token, List<string> hwids, string? classe = null)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Only the first 12 hardware IDs are sent, and a null class becomes an empty string.
        var body = JsonSerializer.Serialize(new { action = "driver_lookup", token = token ?? "", hwids = hwids.Take(12).ToArray(), classe = classe ?? "", device_key = DiagPcApi.DeviceKey });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PostAsync(DiagPcApi.ApiUrl, content);
        string txt = await resp.Content.ReadAsStringAsync();
        // A reply that is not a JSON object gives null. Malformed JSON and network errors throw to
        // the caller.
        return JsonNode.Parse(txt) as JsonObject;
    }

    /// <summary>
    /// Chamado quando o ranking do Windows manteve o driver anterior: remove o pacote OEM
    /// ativo do driver store e reinicia o dispositivo para que o alvo assuma (na hora ou
    /// no próximo reinício).
    /// </summary>
    private static async Task<bool> ForceDowngradeAsync(string pnpId, string targetVer, Action<string> log)
    {
        try
        {
            // Localiza o INF do driver ativo.
            string infName = "";
            // Quotes and backslashes are doubled before the ID is embedded in the WQL string
            // literal.
            string esc = pnpId.Replace("'", "''").Replace(@"\", @"\\");
            using (var s = new ManagementObjectSearcher(
                "SELECT InfName FROM Win32_PnPSignedDriver WHERE DeviceID='" + esc + "'"))
            {
                // Only the first row returned is used.
                foreach (ManagementBaseObject o in s.Get())
                {
                    infName = o["InfName"]?.ToString() ?? "";
                    break;
                }
            }
            // An empty or inbox INF means there is no third-party package to delete, so false is
            // returned.
            if (!infName.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
            {
                log("    downgrade: INF atual nao e de terceiro — nada a remover.");
                return false;
            }

            log("    removendo " + infName + " (branch problemático) do driver store...");
            // The output of both pnputil calls is not inspected. Success is judged only by the
            // state read afterwards.
            await WindowsTweaks.RunProc("pnputil.exe", "/delete-driver " + infName + " /uninstall /force", 60000);
            // Reinicia o dispositivo com o pacote OEM ausente.
            await WindowsTweaks.RunProc("pnputil.exe", "/restart-device \"" + pnpId + "\"", 60000);
            await Task.Delay(4000);

            var depois = DriverRollback.QueryState(pnpId);
            if (depois != null && depois.Version == targetVer)
            {
                log("    driver " + targetVer + " ativo imediatamente.");
                return true;
            }
            // Dispositivo em uso: a troca conclui no reinício.
            log("    driver alvo liga no proximo reinicio (GPU em uso nao troca a quente) — reinicie o computador para concluir a troca.");
            // Returns true both when the target is active now and when it is not. True therefore
            // means the removal ran, not that the swap finished. False comes only from a non-OEM
            // INF or an exception.
            return true;
        }
        catch (Exception ex)
        {
            log("    downgrade forcado falhou: " + ex.Message);
            return false;
        }
    }

    // ---- proteção da correção (politicas oficiais do Windows) ----------------------------

    /// <summary>
    /// Impede o Windows Update de trocar o driver que a biblioteca instalou: política oficial
    /// ExcludeWUDriversInQualityUpdate + SearchOrderConfig=0. Reversível zerando os valores.
    /// </summary>
    public static void ApplyWuDriverProtection(Action<string>? log = null)
    {
        try
        {
            // CreateSubKey opens the key or creates it. Writing under HKLM needs elevated rights,
            // and any failure is logged instead of thrown.
            using (var k = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"))
                k.SetValue("ExcludeWUDriversInQualityUpdate", 1, RegistryValueKind.DWord);
            using (var k = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching"))
                k.SetValue("SearchOrderConfig", 0, RegistryValueKind.DWord);
            log?.Invoke("  Protecao aplicada: Windows Update nao reinstala drivers por cima da correcao (politica oficial do Windows, reversivel).");
        }
        catch (Exception ex)
        {
            log?.Invoke("  protecao de drivers WU falhou: " + ex.Message);
        }
    }

    // ---- download / extração / instalação ------------------------------------------------

    private static string CacheDir(int id)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DiagPC", "drvcache", id.ToString());

    /// <summary>
    /// Pré-cache dos pacotes de vídeo, rede e áudio PCI a partir do servidor local de pacotes.
    /// Um probe _stat responde rápido quando o arquivo não existe ou o servidor está fora de alcance.
    /// </summary>
    public static async Task PreCacheDriversAsync(string? token)
    {
        try
        {
            // Three buckets keyed by the class names sent to the server, and every device goes
            // into exactly one of them.
            var cls = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
            {
                { "DISPLAY", new() }, { "NET", new() }, { "MEDIA", new() }
            };
            using (var searcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID, PNPClass FROM Win32_PnPEntity WHERE PNPClass='Display' OR PNPClass='Net' OR PNPClass='Media'"))
            {
                foreach (ManagementBaseObject o in searcher.Get())
                {
                    string? id = o["PNPDeviceID"]?.ToString();
                    // Only PCI-enumerated devices are cached.
                    if (string.IsNullOrEmpty(id) || !id.StartsWith(@"PCI\")) continue;
                    string c = o["PNPClass"]?.ToString() ?? "";
                    // Anything not Display or Media goes to NET, which under this query can only
                    // be Net.
                    string key = c.Equals("Display", StringComparison.OrdinalIgnoreCase) ? "DISPLAY"
                               : c.Equals("Media", StringComparison.OrdinalIgnoreCase) ? "MEDIA" : "NET";
                    cls[key].Add(id);
                }
            }
            foreach (var kv in cls)
            {
                if (kv.Value.Count == 0) continue;
                // One lookup per non-empty class. A thrown error reaches the outer catch and ends
                // the whole pre-cache.
                var res = await LookupAsync(token, kv.Value, kv.Key);
                // Pré-cache baixa só o que está disponível no acervo.
                var cands = (res?["candidatos"] as JsonArray)?.OfType<JsonObject>().ToList()
                         ?? (res?["drivers"] as JsonArray)?.OfType<JsonObject>().ToList();
                if (cands == null) continue;
                foreach (var c in cands)
                {
                    if (c == null) continue;
                    var disp = c["disponivel"] as JsonValue;
                    // Availability may arrive as integer 1 or boolean true, and anything else is
                    // skipped.
                    if (!((disp != null && disp.TryGetValue<int>(out int di) && di == 1) || (disp != null && disp.TryGetValue<bool>(out bool db) && db))) continue;
                    string? arq = c["arquivo"]?.GetValue<string>();
                    int id = c["id"]?.GetValue<int>() ?? 0;
                    if (string.IsNullOrEmpty(arq) || id <= 0) continue;
                    string dir = CacheDir(id);
                    string zipCache = Path.Combine(dir, "pkg.zip");
                    // A cached zip over 1,000,000 bytes is kept, and the next candidate is
                    // examined.
                    if (File.Exists(zipCache) && new FileInfo(zipCache).Length > 1_000_000) continue;
                    Directory.CreateDirectory(dir);
                    try
                    {
                        using var probe = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                        probe.DefaultRequestHeaders.TryAddWithoutValidation("x-store-key", StoreKey);
                        var s = await probe.GetStringAsync($"{StoreBase}/_stat?path={Uri.EscapeDataString(arq)}");
                        // If the store reports no size for this file, the whole class is abandoned
                        // instead of trying later candidates.
                        if (!s.Contains("\"size\"")) break;
                        string encPath = string.Join("/", arq.Split('/').Select(Uri.EscapeDataString));
                        using var big = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(12) };
                        big.DefaultRequestHeaders.TryAddWithoutValidation("x-store-key", StoreKey);
                        await TryDownloadToFileAsync(big, $"{StoreBase}/{encPath}", zipCache);
                        break; // um driver de cada tipo
                    }
                    catch
                    {
                        // A failed download removes the partial zip so DownloadAsync never copies
                        // it, and this class ends too.
                        try { if (File.Exists(zipCache)) File.Delete(zipCache); } catch { }
                        break;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Baixa e extrai o pacote: cache local → servidor local de pacotes → endpoint da biblioteca.
    /// </summary>
    private static async Task<bool> DownloadAsync(string? token, int id, string? arquivo, string destDir)
    {
        string zip = Path.Combine(destDir, "pkg.zip");
        string cache = Path.Combine(CacheDir(id), "pkg.zip"); // pré-cache
        // The cached copy is used only if it is larger than 1,000,000 bytes and no zip is already
        // in the destination.
        try { if (File.Exists(cache) && new FileInfo(cache).Length > 1_000_000 && !File.Exists(zip)) File.Copy(cache, zip); }
        catch { }
        // The same 1,000,000-byte threshold decides whether the copied file counts as downloaded.
        bool baixou = File.Exists(zip) && new FileInfo(zip).Length > 1_000_000;

        // Servidor local de pacotes primeiro, com probe rápido antes do download.
        if (!baixou && !string.IsNullOrEmpty(arquivo))
        {
            try
            {
                using var probe = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                probe.DefaultRequestHeaders.TryAddWithoutValidation("x-store-key", StoreKey);
                // A quick stat request with a 4-second timeout. A reply without a size field skips
                // the store and falls through to the API endpoint.
                var s = await probe.GetStringAsync($"{StoreBase}/_stat?path={Uri.EscapeDataString(arquivo)}");
                if (s.Contains("\"size\""))
                {
                    string encPath = string.Join("/", arquivo.Split('/').Select(Uri.EscapeDataString));
                    // Up to two attempts, each with a fresh 12-minute client. An attempt that
                    // throws deletes its partial zip.
                    for (int tentativa = 0; tentativa < 2 && !baixou; tentativa++)
                    {
                        try
                        {
                            using var big = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(12) };
                            big.DefaultRequestHeaders.TryAddWithoutValidation("x-store-key", StoreKey);
                            baixou = await TryDownloadToFileAsync(big, $"{StoreBase}/{encPath}", zip);
                        }
                        catch { try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
                    }
                }
            }
            catch { baixou = false; } // sem rede/fora do alcance — segue para o endpoint da biblioteca
        }

        if (!baixou)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(8) };
                // The token and device key travel URL-escaped in the query string.
                string url = $"{DiagPcApi.ApiUrl}?action=driver_file&id={id}&token={Uri.EscapeDataString(token ?? "")}&device_key={Uri.EscapeDataString(DiagPcApi.DeviceKey)}";
                baixou = await TryDownloadToFileAsync(http, url, zip); // stream direto ao disco
            }
            catch
            {
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                return false;
            }
        }
        // Final gate: the zip must exist and hold at least 100 bytes.
        if (!baixou || !File.Exists(zip) || new FileInfo(zip).Length < 100) return false;

        // Extraction errors are not caught here and reach the caller, which counts them as
        // failures.
        ZipFile.ExtractToDirectory(zip, destDir);
        try { File.Delete(zip); } catch { }
        // The package counts as usable only if some INF exists anywhere under the folder.
        return Directory.EnumerateFiles(destDir, "*.inf", SearchOption.AllDirectories).Any();
    }

    /// <summary>
    /// Streams the body straight to disk without buffering it in memory. A non-success status
    /// throws, and FileMode.Create truncates any existing file. Returns true only when more than
    /// 100 bytes were written.
    /// </summary>
    internal static async Task<bool> TryDownloadToFileAsync(System.Net.Http.HttpClient http, string url, string zip)
    {
        using var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        using var input = await resp.Content.ReadAsStreamAsync();
        using var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output);
        return output.Length > 100;
    }

    private static async Task<InstallResult> InstallPackageAsync(string dir, Action<string> log, string? preferredInf = null)
    {
        // Collects every INF under the folder in enumeration order. An empty list fails at once.
        var infs = Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).ToList();
        if (infs.Count == 0) return InstallResult.Fail;

        // O INF indicado pelo servidor vai primeiro.
        if (preferredInf != null)
        {
            string? exato = infs.FirstOrDefault(f => string.Equals(Path.GetFileName(f), preferredInf, StringComparison.OrdinalIgnoreCase));
            // Matched by file name ignoring case. If no file has that name, the order stays
            // unchanged.
            if (exato != null) { infs.Remove(exato); infs.Insert(0, exato); }
        }

        // Tenta até 16 INFs do pacote; qualquer um publicado conta como sucesso.
        int tentados = 0;
        bool qualquerOk = false;
        // Every INF up to the 16th is run, even after an earlier one has succeeded.
        foreach (string inf in infs.Take(16))
        {
            tentados++;
            string outp = await WindowsTweaks.RunProc("pnputil.exe", "/add-driver \"" + inf + "\" /install", 120000);
            // The summary is the last three trimmed output lines longer than 3 characters, joined
            // by " | ".
            string resumo = string.Join(" | ", outp.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 3).TakeLast(3));
            // Um "oem###.inf" publicado é o indicador confiável.
            if (System.Text.RegularExpressions.Regex.IsMatch(outp, @"oem\d+\.inf", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { qualquerOk = true; log("    " + Path.GetFileName(inf) + ": " + resumo); }
        }
        if (!qualquerOk) log($"    pnputil: nenhum dos {tentados} INF(s) publicou o pacote.");
        return qualquerOk ? InstallResult.Ok : InstallResult.Fail;
    }

    private static bool StillHasError(string pnpId)
    {
        try
        {
            string esc = pnpId.Replace("'", "''").Replace(@"\", @"\\");
            using var s = new ManagementObjectSearcher(
                "SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID='" + esc + "'");
            // The first matching row decides: any code other than "0", including a missing one,
            // means an error.
            foreach (ManagementBaseObject o in s.Get())
                return o["ConfigManagerErrorCode"]?.ToString() != "0";
        }
        catch { }
        // If no row matches, or WMI fails, the method returns true, so unknown counts as still
        // failing.
        return true;
    }
}
