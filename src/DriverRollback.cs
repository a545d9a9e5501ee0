/*
 * Records per-device driver swaps so they can be undone later. BackupDeviceDriverAsync reads the
 * device's current driver through WMI with QueryState and exports that package with pnputil into
 * its own folder under the report directory. Record appends a MapEntry to a JSON list.
 * RollbackAsync takes one entry and checks its backup. It deletes the newer package when it
 * differs from the old one, reinstalls the backed-up .inf, rescans and re-queries the device to
 * choose an outcome. PersistUpdate then writes that outcome back into the list.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiagPC;

// ── Backup + rollback de driver por dispositivo ───────────────────────────────
// Antes de trocar o driver de um dispositivo, exportamos o driver ATUAL
// (oemNN.inf + binários) para uma pasta e registramos o estado antes/depois
// num mapa. Reverter = remover o pacote novo e reinstalar o .inf do backup.
public static class DriverRollback
{
    /// <summary>
    /// The whole entry list lives in this one file as an indented JSON array, and every read and
    /// write rewrites it in full.
    /// </summary>
    static string MapPath => Path.Combine(ReportWriter.ReportDir, "driver_map.json");
    static string BackupRoot => Path.Combine(ReportWriter.ReportDir, "driver_backup");

    /// <summary>
    /// Date holds the text built by QueryState, day/month/year when the WMI value is long enough,
    /// otherwise the raw string.
    /// </summary>
    public record DriverState(string Inf, string Version, string Date, string Provider);
    public class MapEntry
    {
        public DateTime When { get; set; }
        public string PnpId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string Class { get; set; } = "";
        public DriverState? Before { get; set; }
        public DriverState? After { get; set; }
        public string Source { get; set; } = "";
        public string BackupDir { get; set; } = "";
        public string Outcome { get; set; } = "";   // rollback_falhou | revertido | revertido_pendente_reboot
        /// <summary>
        /// Set only when the re-queried version matches Before, so entries left pending a reboot or
        /// marked as failed can be rolled back again.
        /// </summary>
        public bool Reverted { get; set; }
    }

    public static DriverState? QueryState(string pnpId)
    {
        try
        {
            // WQL string literals treat backslash as an escape, and device IDs are full of
            // backslashes, so both backslashes and single quotes are escaped before being
            // embedded.
            string esc = pnpId.Replace("\\", "\\\\").Replace("'", "\\'");
            using var s = new System.Management.ManagementObjectSearcher(
                $"SELECT InfName, DriverVersion, DriverDate, DriverProviderName FROM Win32_PnPSignedDriver WHERE DeviceID = '{esc}'");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                string inf = o["InfName"]?.ToString() ?? "";
                // Only the first matching row is used; an empty InfName, no match, or any WMI
                // exception all yield null.
                if (inf == "") return null;
                string dt = o["DriverDate"]?.ToString() ?? "";
                // The WMI datetime begins with yyyyMMdd, so a value starting 20230415 becomes
                // 15/04/2023.
                string date = dt.Length >= 8 ? $"{dt.Substring(6,2)}/{dt.Substring(4,2)}/{dt.Substring(0,4)}" : dt;
                return new DriverState(inf, o["DriverVersion"]?.ToString() ?? "?", date, o["DriverProviderName"]?.ToString() ?? "?");
            }
        }
        catch { }
        return null;
    }

    // exporta o driver atual do dispositivo para uma pasta de backup antes do
    // pnputil trocar pelo novo. Retorna (pasta, estadoAtual) ou null se não há
    // estado atual / backup falhou.
    public static async Task<(string dir, DriverState state)?> BackupDeviceDriverAsync(string pnpId, Action<string>? log = null)
    {
        var state = await Task.Run(() => QueryState(pnpId));
        if (state == null) return null;
        // The folder name is a timestamp plus the inf name without its extension, such as oem42,
        // which keeps repeated backups of one package apart.
        string dir = Path.Combine(BackupRoot, $"{DateTime.Now:yyyyMMdd_HHmmss}_{state.Inf.Replace(".inf", "")}");
        try
        {
            Directory.CreateDirectory(dir);
            // pnputil's exit text is not trusted for success; the presence of at least one
            // exported .inf is what decides.
            string output = await WindowsTweaks.RunProc("pnputil.exe", $"/export-driver \"{state.Inf}\" \"{dir}\"", 120_000);
            if (Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories).Length == 0)
            {
                log?.Invoke("    backup do driver atual falhou (" + TrimOut(output) + ") — instalação abortada por segurança");
                try { Directory.Delete(dir, true); } catch { }
                return null;
            }
            log?.Invoke($"    driver atual preservado ({state.Inf} v{state.Version} de {state.Provider})");
            return (dir, state);
        }
        catch (Exception ex) { log?.Invoke("    backup do driver atual falhou: " + ex.Message); return null; }
    }

    public static void Record(MapEntry entry)
    {
        try
        {
            Directory.CreateDirectory(ReportWriter.ReportDir);
            // A missing, unreadable or corrupt map reads as empty, so the next write replaces it
            // with just the new entry.
            var all = ListEntriesRaw();
            all.Add(entry);
            // Only the newest 500 entries survive; with 501 the oldest one is skipped.
            if (all.Count > 500) all = all.Skip(all.Count - 500).ToList();
            string json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(MapPath, json);
        }
        catch { }
    }

    static List<MapEntry> ListEntriesRaw()
    {
        try
        {
            if (File.Exists(MapPath))
            {
                var l = JsonSerializer.Deserialize<List<MapEntry>>(File.ReadAllText(MapPath));
                if (l != null) return l;
            }
        }
        catch { }
        return new List<MapEntry>();
    }

    /// <summary>
    /// Record appends, so reversing gives newest first.
    /// </summary>
    public static List<MapEntry> ListEntries() { var l = ListEntriesRaw(); l.Reverse(); return l; }

    // Reverte uma entrada específica.
    public static async Task<string> RollbackAsync(MapEntry e, Action<string>? log = null)
    {
        var sb = new System.Text.StringBuilder();
        // Every message goes both to the optional live log and to the transcript returned to the
        // caller.
        void L(string s) { sb.AppendLine(s); log?.Invoke(s); }

        if (e.Reverted) { L("  Esta instalação já foi revertida anteriormente."); return sb.ToString(); }
        if (!Directory.Exists(e.BackupDir)) { L("  Pasta de backup não existe mais — reversão impossível."); return sb.ToString(); }
        // The first .inf found anchors the backup, and binaries are then searched only under its
        // folder.
        string? oldInf = Directory.GetFiles(e.BackupDir, "*.inf", SearchOption.AllDirectories).FirstOrDefault();
        if (oldInf == null) { L("  Backup sem .inf — reversão impossível (driver novo NÃO foi tocado)."); return sb.ToString(); }
        var oldDir = Path.GetDirectoryName(oldInf)!;
        bool hasBin = Directory.GetFiles(oldDir, "*.sys", SearchOption.AllDirectories).Length > 0
                   || Directory.GetFiles(oldDir, "*.dll", SearchOption.AllDirectories).Length > 0
                   || Directory.GetFiles(oldDir, "*.cat", SearchOption.AllDirectories).Length > 0;
        if (!hasBin) { L("  Backup parece incompleto (sem binários/.cat) — reversão abortada por segurança."); return sb.ToString(); }

        // Deletion is skipped when the new state is unknown or uses the same inf as before, since
        // removing it would delete the very package about to be reinstalled.
        if (e.After != null && e.After.Inf != ""
            && e.After.Inf != e.Before?.Inf)
        {
            L($"  Removendo driver novo ({e.After.Inf} v{e.After.Version})...");
            string del = await WindowsTweaks.RunProc("pnputil.exe",
                $"/delete-driver \"{e.After.Inf}\" /uninstall /force", 120_000);
            L("    " + TrimOut(del));
            // A substring check on Portuguese and English output; it only warns and the reinstall
            // still runs.
            if (del.Contains("não foi possível", StringComparison.OrdinalIgnoreCase) ||
                del.Contains("could not", StringComparison.OrdinalIgnoreCase) ||
                del.Contains("Falha", StringComparison.OrdinalIgnoreCase))
                L("    aviso: remoção do pacote novo pode ter falhado — rollback pode não colar");
        }

        L($"  Reinstalando driver anterior ({e.Before?.Version ?? "?"} de {e.Before?.Date ?? "?"})...");
        string add = await WindowsTweaks.RunProc("pnputil.exe", $"/add-driver \"{oldInf}\" /install", 180_000);
        L("    " + TrimOut(add));
        // pnputil imprime "Publicado como oemNNN.inf" mesmo no caminho já-existente
        if (!Regex.IsMatch(add, @"oem\d+\.inf", RegexOptions.IgnoreCase))
        {
            // The entry is saved with a failed outcome but stays unreverted, so the user can
            // retry.
            L("  ✘ O driver anterior NÃO foi publicado — reversão falhou.");
            L("    O driver novo foi removido; verifique o dispositivo no Gerenciador de Dispositivos.");
            L("    Tente a reversão novamente ou reinstale pela biblioteca.");
            e.Outcome = "rollback_falhou";
            PersistUpdate(e);
            return sb.ToString();
        }
        // A rescan makes the device pick up the reinstalled package before its state is read
        // again.
        await WindowsTweaks.RunProc("pnputil.exe", "/scan-devices", 120_000);

        var after = await Task.Run(() => QueryState(e.PnpId));
        // Success is judged only by the version string matching the saved Before version.
        if (after != null && e.Before != null && after.Version == e.Before.Version)
        {
            L($"  ✔ Revertido — {e.DeviceName} voltou para v{after.Version} ({after.Date}).");
            e.Outcome = "revertido"; e.Reverted = true;
            PersistUpdate(e);
        }
        else if (after != null)
        {
            L($"  Estado atual: v{after.Version} ({after.Date}) — pode exigir reinício para completar.");
            L("  Se após reiniciar o dispositivo não voltar ao driver anterior, tente reverter novamente.");
            e.Outcome = "revertido_pendente_reboot";
            PersistUpdate(e);
        }
        else
            L("  Não consegui confirmar o estado do dispositivo — verifique o Gerenciador de Dispositivos.");
        // When the state cannot be read, the entry is not persisted and keeps its previous
        // outcome.
        return sb.ToString();
    }

    static void PersistUpdate(MapEntry entry)
    {
        try
        {
            var all = ListEntriesRaw();
            // Entries are matched by When plus PnpId; if the entry was already trimmed by the 500
            // cap, nothing is written.
            int i = all.FindIndex(x => x.When == entry.When && x.PnpId == entry.PnpId);
            if (i >= 0) { all[i] = entry; File.WriteAllText(MapPath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true })); }
        }
        catch { }
    }

    static string TrimOut(string s)
    {
        // Keeps the first three trimmed lines longer than two characters, dropping blank and
        // near-empty lines of pnputil output.
        var lines = s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 2).Take(3);
        return string.Join(" | ", lines);
    }
}
