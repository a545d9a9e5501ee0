/*
 * Collects battery data by having powercfg write its battery report to a uniquely named temp HTML
 * file. Design and full-charge capacities are scraped from that file with regexes that accept
 * English or Portuguese labels, and the cycle count comes from a PowerShell WMI query. Both child
 * processes run through RunProc, which drains output and kills the process tree on timeout. Any
 * exception, or a missing design capacity, yields null.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace DiagPC;

public class BatteryInfo
{
    public int DesignMwh { get; set; }
    public int FullMwh { get; set; }
    /// <summary>
    /// -1 means the cycle count is unknown, and Summary then leaves the cycles out.
    /// </summary>
    public int CycleCount { get; set; } = -1;
    public string RecentUsagePercent { get; set; } = "";

    public double HealthPercent { get; set; }

    /// <summary>
    /// For example, Full 42000 and Design 50000 give HealthPercent 84 and "84% de saúde
    /// (42,000/50,000 mWh)", with group separators depending on culture.
    /// </summary>
    public string Summary =>
        HealthPercent > 0
            ? $"{HealthPercent:F0}% de saúde ({FullMwh:N0}/{DesignMwh:N0} mWh)" +
              (CycleCount >= 0 ? $" — {CycleCount} ciclos" : "")
            : "Bateria detectada mas sem dados de capacidade";
}

public static class BatteryReport
{
    public static async Task<BatteryInfo?> GetAsync()
    {
        try
        {
            var tmpHtml = Path.Combine(Path.GetTempPath(), "diagpc_battery_" + Guid.NewGuid().ToString("N") + ".html");
            await RunProc("powercfg.exe", $"/batteryreport /output \"{tmpHtml}\"", 30000);
            // If powercfg timed out or failed, no file exists and the result is null; RunProc's
            // return text is ignored here.
            if (!File.Exists(tmpHtml)) return null;
            var html = await File.ReadAllTextAsync(tmpHtml);
            File.Delete(tmpHtml);

            var info = new BatteryInfo();

            // Extract design capacity
            var mDesign = Regex.Match(html, @"(?:Design Capacity|Capacidade de projeto).*?([\d\.,]+)\s*mWh", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // Extract full charge
            var mFull = Regex.Match(html, @"(?:Full Charge Capacity|Capacidade de carga (?:total|completa)).*?([\d\.,]+)\s*mWh", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // Both separators are stripped, so "45.020" and "45,020" each parse as 45020.
            if (mDesign.Success)
                info.DesignMwh = int.Parse(mDesign.Groups[1].Value.Replace(",", "").Replace(".", ""));
            if (mFull.Success)
                info.FullMwh = int.Parse(mFull.Groups[1].Value.Replace(",", "").Replace(".", ""));
            if (info.DesignMwh > 0)
                info.HealthPercent = (double)info.FullMwh / info.DesignMwh * 100;

            info.CycleCount = await GetCycleCount();

            // Recent usage - find any battery percentage in table data
            var pcts = Regex.Matches(html, @"<td[^>]*>(\d+)%</td>");
            if (pcts.Count > 0)
                info.RecentUsagePercent = pcts[pcts.Count - 1].Groups[1].Value;

            // HealthPercent is set only when DesignMwh > 0, so in effect null is returned unless a
            // design capacity was parsed.
            return info.DesignMwh > 0 || info.HealthPercent > 0 ? info : null;
        }
        catch { return null; }
    }

    private static async Task<int> GetCycleCount()
    {
        try
        {
            // Ciclos de carga via WMI (root/wmi BatteryStaticData)
            var psOut = await RunProc("powershell.exe",
                "-NoProfile -Command \"Get-WmiObject -Class BatteryStaticData -Namespace 'root/wmi' | Select-Object -ExpandProperty CycleCount\"", 15000);
            // Takes the first run of digits. The timeout text has no digits, so it gives -1, and
            // an overflowing number is caught as -1.
            var m = Regex.Match(psOut.Trim(), @"\d+");
            if (m.Success) return int.Parse(m.Value);
            return -1;
        }
        catch { return -1; }
    }

    private static async Task<string> RunProc(string file, string args, int timeoutMs)
    {
        // As ferramentas nativas do Windows (powercfg, etc.) escrevem no OEM code page
        // do sistema (ex.: 850/1252 no Brasil). Decodificar como UTF-8 por padrão corrompe acentos em caminhos.
        var oemEnc = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = oemEnc
        };
        using var proc = Process.Start(psi)!;
        // Both streams are read before waiting, so a full pipe buffer cannot stall the child.
        var outTask = proc.StandardOutput.ReadToEndAsync();
        var errTask = proc.StandardError.ReadToEndAsync();
        try
        {
            // WaitAsync throws TimeoutException when the limit passes; the process tree is then
            // killed and a message is returned instead of output.
            await proc.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
        }
        catch (TimeoutException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            return $"{file}: tempo limite excedido — processo encerrado.";
        }
        var outStr = await outTask;
        await errTask;   // só a saída padrão: o texto de erro do PowerShell traz números de linha/coluna
        return outStr;
    }
}
