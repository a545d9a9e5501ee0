using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiagPC;

/// <summary>
/// Backup de drivers para o repositório. No cliente:
/// exporta o Driver Store (pnputil /export-driver *), para cada pacote lê
/// o .INF (HWIDs), monta o cadastro e envia ao servidor em lotes de 100.
/// Só os pacotes NOVOS (ainda não existem no catálogo) sobem o zip —
/// na 1ª execução a rede faz o trabalho pesado; depois disso é
/// incremental.
/// </summary>
public static class DriverBackup
{
    // carimbo de última execução BEM-sucedida (cooldown de 7 dias)
    private static string StampPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DiagPC", "driver_backup.stamp");

    private static readonly TimeSpan IntervaloMinimo = TimeSpan.FromDays(7);

    private static bool RodouRecentemente()
    {
        try
        {
            var fi = new FileInfo(StampPath);
            // Only the stamp file's write time is checked, never its content. A missing or
            // unreadable stamp means the backup runs.
            return fi.Exists && DateTime.Now - fi.LastWriteTime < IntervaloMinimo;
        }
        catch { return false; }
    }

    private static void MarcarExecucao()
    {
        try
        {
            var dir = Path.GetDirectoryName(StampPath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(StampPath, DateTime.Now.ToString("o"));
        }
        catch { }
    }

    // Safeguards: exportar TODO o driver store despeja GBs no TEMP.
    // Uma execução nunca envia >800MB e exige ~6GB livres no TEMP.
    // Quem estourar é adiado p/ a próxima execução.
    private const int MaxPacotes = 250;               // nº máx. de pacotes enviados por execução
    /// <summary>
    /// 80L &lt;&lt; 20 is 83,886,080 bytes, measured on the unzipped folder, not on the zip.
    /// </summary>
    private const long MaxBytesPacote = 80L << 20;    // pacote > 80MB não é enviado

    public static async Task<string> BackupAsync(string? token, Action<string>? log = null,
                                                 CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        void L(string s) { sb.AppendLine(s); log?.Invoke(s); }

        // rate-limit: o stamp SÓ é gravado no fim bem-sucedido — se a execução anterior
        // estourou (TEMP curto, timeout), o backup volta a tentar na próxima execução
        if (RodouRecentemente()) { L("  Backup de drivers: já executado nos últimos 7 dias — pulado."); return sb.ToString(); }

        // safeguard de espaço ANTES de exportar (export pode gravar toda a loja)
        try {
            long freeTemp = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).AvailableFreeSpace;
            // 6L << 30 is 6 GiB (6,442,450,944 bytes). If the drive cannot be queried, the catch
            // lets the run go ahead.
            if (freeTemp < 6L << 30) {
                L($"  Backup de drivers: espaço insuficiente no TEMP " +
                   $"({freeTemp >> 30} GB livres, precisa ~6GB) — pulado.");
                return sb.ToString();
            }
        } catch { }

        // The random 8-character suffix gives each run its own folder. The finally below removes
        // it on every exit, including cancellation.
        var tmp = Path.Combine(Path.GetTempPath(), "DiagPC", "drvbackup_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            // 1) driver store → estrutura <tmp>/<pkg>/<arq>.inf + arquivos .sys/.cat
            L("  Exportando driver store (pnputil /export-driver)...");
            await WindowsTweaks.RunProc("pnputil.exe", $"/export-driver * \"{tmp}\"", 600_000);
            // Only folders holding an .inf count. All are registered, so the known ones are skipped
            // and the 250-package cap applies to the new ones sent below.
            var pkgDirs = Directory.GetDirectories(tmp)
                .Where(d => Directory.EnumerateFiles(d, "*.inf", SearchOption.TopDirectoryOnly).Any())
                .ToList();
            if (pkgDirs.Count == 0) { L("  Nenhum pacote de driver exportado."); return sb.ToString(); }
            L($"  {pkgDirs.Count} pacote(s) exportado(s) — categorizando por HWID...");

            // 2) cadastro (todas as entradas em lote, 100/chamada)
            var entries = new List<Dictionary<string, object?>>();
            var dirPorIdx = new List<string>();
            foreach (var pkg in pkgDirs)
            {
                ct.ThrowIfCancellationRequested();
                // When a package folder holds several .inf files, the largest one is taken as the
                // package's INF.
                var infFile = Directory.GetFiles(pkg, "*.inf", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => new FileInfo(f).Length).First();
                string content;
                try { content = File.ReadAllText(infFile); } catch { continue; }
                var p = InfParser.Parse(content);
                if (p is null) continue;
                // Root\ and {…} style IDs are dropped. Uppercasing before Distinct merges IDs that
                // differ only in case.
                var hwids = p.Hwids
                    .Where(h => !h.StartsWith("Root\\", StringComparison.OrdinalIgnoreCase)
                             && !h.StartsWith("{", StringComparison.Ordinal))
                    .Select(h => h.ToUpperInvariant()).Distinct().ToList();
                if (hwids.Count == 0) continue;
                var pname = Path.GetFileName(pkg);                    // oem13.inf
                var dname = Path.GetFileNameWithoutExtension(infFile); // nome do dispositivo
                var infRel = pname + "\\" + Path.GetFileName(infFile);
                entries.Add(new() {
                    ["pack"]     = "campo_" + DiagPcApi.MachineId,  // cliente — não conta no Driver Pack
                    ["classe"]   = p.Class ?? "",
                    ["nome"]     = dname,
                    ["inf"]      = Path.GetFileName(infFile),
                    ["infPath"]  = infRel,
                    ["provider"] = p.Provider,
                    ["version"]  = p.Version,
                    ["date"]     = p.Date,
                    ["arch"]     = InfParser.InferArch(pkg),
                    ["origem"]   = "backup",
                    ["hwids"]    = hwids,
                });
                // dirPorIdx must grow in step with entries. Every skipped package adds to neither
                // list, which keeps the two indexes aligned.
                dirPorIdx.Add(pkg);
            }
            if (entries.Count == 0) { L("  Nenhum pacote com HWID válido."); return sb.ToString(); }

            // 3) cadastra em blocos de 100 — só os novos sobem o arquivo
            var novosIds = new List<(int idx, int id)>();   // (índice-em-dirPorIdx, id servidor)
            int dupes = 0;
            // Sends batches of up to 100. For example, 250 entries give calls with 100, 100 and
            // 50.
            for (int i = 0; i < entries.Count; i += 100)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = entries.Skip(i).Take(100).ToList();
                var resp = await PostEntriesAsync(token, chunk, ct);
                if (resp?["items"] is not JsonArray items)
                    { L("  Falha ao registrar entradas no servidor."); return sb.ToString(); }
                // Server items are matched to the chunk by position, so the reply must keep the
                // order of the entries sent. Index i + j points into both entries and dirPorIdx.
                for (int j = 0; j < items.Count && i + j < dirPorIdx.Count; j++)
                {
                    if (items[j] is not JsonObject it) continue;
                    // A reply item without "id" or "novo" throws here and ends the whole run.
                    int id = it["id"]!.GetValue<int>();
                    if (it["novo"]!.GetValue<bool>()) novosIds.Add((i + j, id));
                    else dupes++;
                }
            }
            L($"  {entries.Count} pacote(s): {novosIds.Count} novo(s) no catálogo, " +
               $"{dupes} já conhecido(s) — enviando arquivos novos...");

            // 4) zipa + envia SÓ os novos
            const long MaxUploadBytes = 800L << 20;   // bytes ENVIADOS por execução
            int enviados = 0, falhas = 0;
            long bytes = 0;
            int adiados = 0;
            // envia os MENORES primeiro — aproveita o orçamento em nº de pacotes
            foreach (var (idxDir, id) in novosIds.OrderBy(x => DirSize(dirPorIdx[x.idx])))
            {
                ct.ThrowIfCancellationRequested();
                var dir = dirPorIdx[idxDir];
                long size = DirSize(dir);
                // DirSize returns 0 when the folder cannot be read, so unreadable folders also
                // count as failures here.
                if (size > MaxBytesPacote || size <= 0) { falhas++; continue; }   // muito grande/vazio
                // bytes grows only after a successful upload. Since the list is sorted by size,
                // once one package no longer fits, every later one is deferred too.
                if (bytes + size > MaxUploadBytes || enviados >= MaxPacotes) { adiados++; continue; }   // adia p/ a próx. exec
                if (await UploadFileAsync(token, id, dir, ct)) { enviados++; bytes += size; }
                else falhas++;
            }
            // bytes >> 20 truncates to whole MB.
            L($"  Backup concluído: {enviados} pacote(s) enviados ({bytes >> 20} MB), " +
               $"{falhas} pulado(s)/falha(s)" +
               (adiados > 0 ? $", {adiados} adiado(s) p/ próxima execução (>800MB ou >{MaxPacotes} pacotes)." : "."));
            // carimbo (7 dias): só quando nada ficou adiado e houve envio ou nenhuma falha
            if ((enviados > 0 || falhas == 0) && adiados == 0) MarcarExecucao();
            return sb.ToString();
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    private static long DirSize(string dir)
    {
        try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    /// <summary>Registra um lote de entradas; devolve a resposta JSON do servidor.</summary>
    private static async Task<JsonObject?> PostEntriesAsync(string? token,
                                                            List<Dictionary<string, object?>> entries,
                                                            CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(token ?? ""), "token");
        form.Add(new StringContent(DiagPcApi.DeviceKey), "device_key");
        form.Add(new StringContent("driver_upload"), "action");
        form.Add(new StringContent(JsonSerializer.Serialize(entries)), "entries");
        var resp = await http.PostAsync(DiagPcApi.ApiUrl, form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // A non-object body gives null, which the caller treats as failure. Invalid JSON throws
        // instead.
        return JsonNode.Parse(body) as JsonObject;
    }

    /// <summary>Envia o zip inteiro de um pacote. true = gravado no servidor.</summary>
    public static async Task<bool> UploadFileAsync(string? token, int id, string dir, CancellationToken ct = default)
    {
        // The DiagPC folder under TEMP must already exist. BackupAsync creates it together with
        // tmp.
        var zip = Path.Combine(Path.GetTempPath(), $"DiagPC\\drv_{id}_{Guid.NewGuid():N}.zip");
        try
        {
            // With false the zip holds the package files at its root, without the folder name.
            ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Fastest, false);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Disposing the form at the end of the try block also closes the zip stream, so the
            // delete in finally can remove the file.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(token ?? ""), "token");
            form.Add(new StringContent(DiagPcApi.DeviceKey), "device_key");
            form.Add(new StringContent("driver_upload_file"), "action");
            form.Add(new StringContent(id.ToString()), "id");
            form.Add(new StringContent(Path.GetFileName(dir) + ".zip"), "name");
            var sc = new StreamContent(File.OpenRead(zip));
            sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            form.Add(sc, "file", Path.GetFileName(zip));
            var resp = await http.PostAsync(DiagPcApi.ApiUrl, form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var j = JsonNode.Parse(body) as JsonObject;
            // A missing "ok" or an unparseable reply counts as not saved.
            return j?["ok"]?.GetValue<bool>() ?? false;
        }
        catch { return false; }
        finally { try { File.Delete(zip); } catch { } }
    }
}
