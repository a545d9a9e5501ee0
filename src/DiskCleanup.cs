using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiagPC;

/// <summary>
/// Limpeza de arquivos temporários (%TEMP%, Windows\Temp, LiveKernelReports), dumps antigos e
/// cache de componentes do Windows Update via DISM. O hiberfil.sys só é relatado, não removido.
/// </summary>
public static class DiskCleanup
{
    public static async Task<string> CleanAsync(Action<string>? progress = null)
    {
        var sb = new StringBuilder();
        long totalFreed = 0;

        string[] roots = { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "LiveKernelReports") };
        foreach (var dir in roots)
        {
            progress?.Invoke($"Limpando {dir}");
            long freed = await Task.Run(() => CleanDir(dir));
            totalFreed += freed;
            if (freed > 0) sb.AppendLine($"  {ShortDir(dir)}: liberados {freed / 1024 / 1024} MB");
        }

        // Dumps de mais de 90 dias.
        progress?.Invoke("Removendo dumps antigos...");
        try
        {
            var dumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
            foreach (var f in Directory.GetFiles(dumpDir, "*.dmp").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-90)))
            {
                try
                {
                    long len = new FileInfo(f).Length;
                    File.Delete(f);
                    totalFreed += len;
                    sb.AppendLine($"  Dump antigo removido: {Path.GetFileName(f)}");
                }
                catch { }   // dump em uso ou sem permissão fica; os demais seguem
            }
        }
        catch { }

        // Hibernação — NÃO desligar sem instrução (hiberfil.sys pode ser usado pela
        // Inicialização Rápida); fica como sugestão/relatório, não no caminho automático.
        progress?.Invoke("Verificando arquivo de hibernação...");
        try
        {
            var hiber = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))!, "hiberfil.sys");
            if (File.Exists(hiber))
            {
                long size = new FileInfo(hiber).Length;
                sb.AppendLine($"  hiberfil.sys ocupa {size / 1024 / 1024 / 1024.0:F1} GB — removível com 'powercfg /h off'");
                sb.AppendLine("  (NÃO removido automaticamente: desligaria a Inicialização Rápida — decisão do técnico)");
            }
        }
        catch { }

        // Windows Update cache — via DISM (não mexe em SoftwareDistribution\Download à mão,
        // que pode estar em uso pelo serviço).
        progress?.Invoke("Limpando cache do Windows Update (DISM)...");
        try
        {
            var r = await WindowsTweaks.RunProc("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup", 600_000);
            foreach (var ln in r.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(3)) sb.AppendLine("  " + ln.Trim());
        }
        catch (Exception ex) { sb.AppendLine($"  DISM falhou: {ex.Message}"); }

        sb.Insert(0, $"Limpeza concluída — ~{totalFreed / 1024 / 1024} MB liberados em arquivos temporários.\n");
        return sb.ToString();
    }

    /// <summary>
    /// Remove arquivos com mais de 24h e depois as subpastas de primeiro nível que ficaram vazias.
    /// Cada item tem seu próprio try/catch, então um arquivo em uso não interrompe o resto.
    /// </summary>
    private static long CleanDir(string dir)
    {
        long freed = 0;

        if (!Directory.Exists(dir)) return 0;
        var cutoff = DateTime.Now.AddDays(-1);
        var files = new List<string>();
        ListFiles(dir, files);   // subpasta ilegível é pulada, o resto da pasta é limpo
        foreach (var f in files)
        {
            try
            {
                var fi = new FileInfo(f);
                if (fi.LastWriteTime < cutoff)
                { long len = fi.Length; fi.Delete(); freed += len; }
            }
            catch { }
        }

        // Pastas vazias (ignora erro — pasta em uso ou sem permissão simplesmente fica).
        IEnumerable<string> dirs;
        try { dirs = Directory.EnumerateDirectories(dir).ToList(); }
        catch { dirs = Enumerable.Empty<string>(); }
        foreach (var d in dirs)
        {
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }

        return freed;
    }

    private static void ListFiles(string dir, List<string> files)
    {
        try { files.AddRange(Directory.GetFiles(dir)); foreach (var d in Directory.GetDirectories(dir)) ListFiles(d, files); }
        catch { }
    }

    private static string ShortDir(string dir)
    {
        var tmp = Path.GetTempPath();
        if (dir.StartsWith(tmp, StringComparison.OrdinalIgnoreCase)) return "%TEMP%";
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return dir.StartsWith(win, StringComparison.OrdinalIgnoreCase) ? dir[win.Length..].TrimStart('\\') : dir;
    }
}
