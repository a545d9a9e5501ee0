using Microsoft.Win32;

namespace DiagPC;

/// <summary>
/// Catálogo de programas da bancada e a instalação de cada um, na ordem das fontes que a janela
/// mostra: kit técnico local → winget/Microsoft Store → download oficial → recurso do Windows.
/// </summary>
public static class ProgramInstaller
{
    public sealed class AppItem
    {
        public string Id = "", Nome = "", Categoria = "";
        public bool Comum;
        public string? WingetId, WebUrl, CmdInstall;
        /// <summary>Argumentos silenciosos do instalador .exe (kit ou download).</summary>
        public string Silencioso = "/S";
        /// <summary>Texto procurado no DisplayName das chaves Uninstall (padrão: Nome).</summary>
        public string? Detecta;
        /// <summary>Recurso do Windows: chave e valor DWORD que indicam que está ativo.</summary>
        public string? ChaveRecurso, ValorRecurso;
    }

    public static readonly IReadOnlyList<AppItem> Catalogo = new List<AppItem>
    {
        new() { Id = "dotnet-desktop-10", Nome = ".NET Desktop Runtime 10", Categoria = "Base", Comum = true,
                WingetId = "Microsoft.DotNet.DesktopRuntime.10", Detecta = "Windows Desktop Runtime - 10." },
        new() { Id = "vcredist-x64", Nome = "Visual C++ 2015-2022 x64", Categoria = "Base", Comum = true,
                WingetId = "Microsoft.VCRedist.2015+.x64", Detecta = "Visual C++ 2015-2022 Redistributable (x64)" },
        new() { Id = "7zip", Nome = "7-Zip", Categoria = "Utilitários", Comum = true, WingetId = "7zip.7zip" },
        new() { Id = "chrome", Nome = "Google Chrome", Categoria = "Navegadores", Comum = true, WingetId = "Google.Chrome" },
        new() { Id = "anydesk", Nome = "AnyDesk", Categoria = "Acesso remoto", WebUrl = "https://download.anydesk.com/AnyDesk.exe",
                Silencioso = "--install \"C:\\Program Files (x86)\\AnyDesk\" --silent" },
        new() { Id = "whatsapp", Nome = "WhatsApp", Categoria = "Comunicação", WingetId = "9NKSQGP7F2NH" },
        new() { Id = "netfx3", Nome = ".NET Framework 3.5", Categoria = "Base",
                CmdInstall = "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart",
                ChaveRecurso = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", ValorRecurso = "Install" },
    };

    static string KitRoot => Path.Combine(AppContext.BaseDirectory, "kit");
    internal static string KitProgramas => Path.Combine(KitRoot, "programas");
    internal static string KitDrivers => Path.Combine(KitRoot, "drivers");

    public static bool KitDisponivel() => Directory.Exists(KitProgramas);

    public static string InstallLogDir
    {
        get
        {
            var dir = Path.Combine(ReportWriter.ReportDir, "instalacoes");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }

    public static string? ResolveLocalPath(AppItem a)
    {
        if (!KitDisponivel()) return null;
        return new[] { ".msi", ".exe" }.Select(ext => Path.Combine(KitProgramas, a.Id + ext)).FirstOrDefault(File.Exists);
    }

    static readonly string[] UninstallKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    /// <summary>Pelo registro (chaves Uninstall de HKLM/HKCU; recurso do Windows pela sua chave) — rápido, roda na UI.</summary>
    public static bool IsInstalled(AppItem a)
    {
        try
        {
            if (a.ChaveRecurso != null)
            {
                using var k = Registry.LocalMachine.OpenSubKey(a.ChaveRecurso);
                return k?.GetValue(a.ValorRecurso ?? "Install") is int v && v == 1;
            }
            string alvo = a.Detecta ?? a.Nome;
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var path in UninstallKeys)
                {
                    using var un = root.OpenSubKey(path);
                    if (un == null) continue;
                    foreach (var sub in un.GetSubKeyNames())
                    {
                        using var k = un.OpenSubKey(sub);
                        if ((k?.GetValue("DisplayName") as string)?.Contains(alvo, StringComparison.OrdinalIgnoreCase) == true) return true;
                    }
                }
        }
        catch { }
        return false;
    }

    public static async Task<string> InstallAsync(AppItem a, Action<string> progress)
    {
        var log = new System.Text.StringBuilder();
        void P(string m) { log.AppendLine(m); progress(m); }
        string resultado;
        try { resultado = await InstallCoreAsync(a, P); }
        catch (Exception ex) { resultado = $"{a.Nome}: falha — {ex.Message}"; }
        log.AppendLine(resultado);
        try { File.WriteAllText(Path.Combine(InstallLogDir, $"{a.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.log"), log.ToString()); } catch { }
        return resultado;
    }

    static async Task<string> InstallCoreAsync(AppItem a, Action<string> P)
    {
        if (IsInstalled(a)) return $"{a.Nome}: instalado (já estava)";
        string saida;

        var local = ResolveLocalPath(a);
        if (local != null)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "DiagPC", Path.GetFileName(local));
            P($"Kit local: copiando {Path.GetFileName(local)}...");
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            File.Copy(local, tmp, true);
            P($"Kit local: executando o instalador de {a.Nome}...");
            saida = await RunInstallerAsync(tmp, a);
        }
        else if (!string.IsNullOrEmpty(a.WingetId))
        {
            bool store = a.WingetId!.Length == 12 && !a.WingetId.Contains('.');
            P($"Instalando via winget ({(store ? "Microsoft Store" : a.WingetId)})...");
            // A mesma chamada do winget (e regra de ID da Store) que instala as ferramentas de driver.
            saida = await OemDriverAssistant.InstallToolAsync(new OemDriverAssistant.OemTool(a.Nome, a.WingetId!, a.Nome, false));
        }
        else if (a.WebUrl != null)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "DiagPC", a.Id + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            P($"Fazendo download de {a.WebUrl}...");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                if (!await DriverLibraryInstaller.TryDownloadToFileAsync(http, DiagPcApi.LocalUrl(a.WebUrl), tmp))
                    return $"{a.Nome}: falha no download";
            saida = await RunInstallerAsync(tmp, a);
        }
        else if (!string.IsNullOrEmpty(a.CmdInstall))
        {
            P($"Ativando recurso do Windows ({a.Nome})...");
            saida = await WindowsTweaks.RunProc("dism.exe", a.CmdInstall!, 900_000);
            P("verificando o recurso...");
            return IsInstalled(a) || saida.Contains("completed successfully", StringComparison.OrdinalIgnoreCase)
                ? $"{a.Nome}: ativado com sucesso" : $"{a.Nome}: falha ao ativar — {Ultima(saida)}";
        }
        else return $"{a.Nome}: nenhuma fonte de instalação";

        if (saida.Contains("tempo limite")) P($"{a.Nome}: o instalador continua em segundo plano...");
        P("verificando a instalação...");
        return IsInstalled(a) ? $"{a.Nome}: instalado" : $"{a.Nome}: não confirmado — {Ultima(saida)}";
    }

    static Task<string> RunInstallerAsync(string file, AppItem a) =>
        file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? WindowsTweaks.RunProc("msiexec.exe", $"/i \"{file}\" /qn /norestart", 900_000)
            : WindowsTweaks.RunProc(file, a.Silencioso, 900_000);

    static string Ultima(string s) => s.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "sem saída";
}

/// <summary>Drivers do kit técnico local (pasta kit\drivers ao lado do exe): pastas ou .zip de pacotes.</summary>
public static class KitDriverSource
{
    public static bool Disponivel() => Directory.Exists(ProgramInstaller.KitDrivers);

    /// <summary>Copia para uma pasta temporária só a pasta do INF indicado dentro do pacote; null se falhar.</summary>
    public static async Task<string?> ExtractDriverDirAsync(string pack, string innerInf, int timeoutMs)
    {
        var dest = Path.Combine(Path.GetTempPath(), "DiagPC", "kit_" + Guid.NewGuid().ToString("N"));
        var work = Task.Run(() =>
        {
            string src = Path.Combine(ProgramInstaller.KitDrivers, pack.Replace('\\', Path.DirectorySeparatorChar));
            string relDir = Path.GetDirectoryName(innerInf.Replace('\\', Path.DirectorySeparatorChar)) ?? "";
            if (File.Exists(src) && src.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(src);
                string prefix = relDir.Replace(Path.DirectorySeparatorChar, '/').Trim('/');
                foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var dir = Path.GetDirectoryName(e.FullName.Replace('\\', '/'))?.Replace('\\', '/') ?? "";
                    if (!dir.Equals(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(dest);
                    using (var input = e.Open()) using (var output = File.Create(Path.Combine(dest, e.Name))) input.CopyTo(output);
                }
            }
            else if (Directory.Exists(Path.Combine(src, relDir)))
            {
                Directory.CreateDirectory(dest);
                foreach (var f in Directory.GetFiles(Path.Combine(src, relDir)))
                    File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            }
            return Directory.Exists(dest) && Directory.EnumerateFiles(dest, "*.inf").Any() ? dest : null;
        });
        try { return await work.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)); }
        catch { return null; }
    }
}
