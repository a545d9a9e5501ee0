using Microsoft.Win32;

namespace DiagPC;

/// <summary>Um componente de software base exigido e como descrevê-lo frente ao que está instalado.</summary>
public record SoftwareReq(string Series, string Nome)
{
    public string Compare(string? instalado) => instalado == null ? $"{Nome} — ausente" : $"{Nome} — instalado {instalado}";
}

/// <summary>.NET Desktop Runtime instalados (registro do instalador do dotnet).</summary>
public static class DotNetRuntimes
{
    public record Runtime(string Version)
    {
        public string Display => ".NET Desktop Runtime " + Version;
    }

    public static readonly List<SoftwareReq> Repo = new() { new("10.", ".NET Desktop Runtime 10") };

    static List<string> Versions()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
            return k?.GetValueNames().OrderBy(v => v).ToList() ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Runtimes das séries exigidas, e todas as versões encontradas.</summary>
    public static (List<Runtime> Runtimes, List<string> All) Check()
    {
        var all = Versions();
        return (all.Where(v => Repo.Any(r => v.StartsWith(r.Series))).Select(v => new Runtime(v)).ToList(), all);
    }

    public static string? Installed(string series) => Versions().LastOrDefault(v => v.StartsWith(series));
}

/// <summary>Visual C++ 2015-2022 Redistributable (x64/x86).</summary>
public static class VCRedist
{
    public static readonly List<SoftwareReq> Repo = new() { new("x64", "VC++ 2015-2022 x64"), new("x86", "VC++ 2015-2022 x86") };

    public static string? Installed(SoftwareReq req)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + req.Series)
                       ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\" + req.Series);
            return k?.GetValue("Installed") is int i && i == 1 ? k.GetValue("Version")?.ToString() ?? "?" : null;
        }
        catch { return null; }
    }

    public static List<string> Check() =>
        Repo.Select(r => (r, v: Installed(r))).Where(x => x.v != null).Select(x => x.r.Compare(x.v)).ToList();
}
