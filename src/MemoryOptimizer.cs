/*
 * Gathers a snapshot of physical memory, commit charge, pagefile configuration and
 * memory-compression state. It also offers actions that return the pagefile to system management,
 * enable compression or trim working sets. Collect fills one Info object from
 * GlobalMemoryStatusEx, three WMI queries and a PowerShell call, each guarded separately so a
 * failure in one leaves only its own fields at their defaults. The action methods return a message
 * string instead of throwing, and TrimAllWorkingSets measures its effect through AvailPhysMb.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace DiagPC;

/// <summary>
/// Diagnóstico e ações de memória/pagefile. Pagefile fora do gerenciamento do sistema (AutomaticManagedPagefile desligado)
/// e compressão de memória desabilitada são causas clássicas de travamento em 8/16 GB.
/// </summary>
public static class MemoryOptimizer
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        /// <summary>
        /// GlobalMemoryStatusEx needs dwLength set to the structure size before the call, so the
        /// parameterless constructor fills it and every new MEMORYSTATUSEX() is ready to pass.
        /// </summary>
        public MEMORYSTATUSEX() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>(); }
    }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr hProcess);

    public class Info
    {
        /// <summary>
        /// Values are in MB as WMI reports them, summed over every pagefile row.
        /// </summary>
        public long PagefileTotalMb, PagefileUsadoMb;
        public bool Gerenciado;
        /// <summary>
        /// True as soon as Win32_PageFileSetting returns any row; PagefileFixoMaxMb keeps the
        /// largest MaximumSize among those rows.
        /// </summary>
        public bool PagefileFixo;
        public long PagefileFixoMaxMb;
        public double CommitPct;
        public long RamMb, AvailRamMb;
        /// <summary>
        /// Null means the state could not be read, which is distinct from false.
        /// </summary>
        public bool? CompressaoAtiva;
    }

    public static Info Collect()
    {
        var m = new Info();
        try
        {
            var ms = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(ref ms))
            {
                // Bytes become MB by integer division, so 17,179,869,184 / 1,048,576 gives 16384.
                m.RamMb = (long)(ms.ullTotalPhys / (1024 * 1024));
                m.AvailRamMb = (long)(ms.ullAvailPhys / (1024 * 1024));
                // ullTotalPageFile is the commit limit, and the guard avoids a division by zero. A
                // 20,000 MB limit with 5,000 available gives (1 - 0.25) * 100 = 75.
                if (ms.ullTotalPageFile > 0)
                    m.CommitPct = (1.0 - (double)ms.ullAvailPageFile / ms.ullTotalPageFile) * 100.0;
            }
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT AllocatedBaseSize, CurrentUsage FROM Win32_PageFileUsage");
            // A machine with several pagefiles returns one row each, so the sizes are accumulated.
            foreach (ManagementObject o in s.Get())
            { m.PagefileTotalMb += Convert.ToInt64(o["AllocatedBaseSize"]); m.PagefileUsadoMb += Convert.ToInt64(o["CurrentUsage"]); }
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem");
            var o = s.Get().Cast<ManagementObject>().FirstOrDefault();
            // Only the first Win32_ComputerSystem row is read; when there is none, Gerenciado
            // stays false.
            if (o != null) m.Gerenciado = Convert.ToBoolean(o["AutomaticManagedPagefile"]);
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT InitialSize, MaximumSize FROM Win32_PageFileSetting");
            foreach (ManagementObject o in s.Get())
            { m.PagefileFixo = true; m.PagefileFixoMaxMb = Math.Max(m.PagefileFixoMaxMb, Convert.ToInt64(o["MaximumSize"])); }
        }
        catch { }
        m.CompressaoAtiva = GetMemoryCompression();
        return m;
    }

    /// <summary>Consulta Get-MMAgent MemoryCompression. null se não descobrível (Server core, sem módulo).</summary>
    public static bool? GetMemoryCompression()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"(Get-MMAgent).MemoryCompression\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true });
            // After 15 seconds the whole process tree is killed and the state is reported as
            // unknown.
            if (!p!.WaitForExit(15000)) { try { p.Kill(true); } catch { } return null; }
            var outTxt = p.StandardOutput.ReadToEnd().Trim();
            // PowerShell prints True or False, and bool.TryParse ignores case. Any other output,
            // such as error text or an empty string, falls through to null.
            if (bool.TryParse(outTxt, out var b)) return b;
        }
        catch { }
        return null;
    }

    /// <summary>Reativa o gerenciamento pelo sistema do pagefile.</summary>
    public static string EnableManagedPagefile()
    {
        try
        {
            // The WMI path selects the local computer's instance by name. Get loads its current
            // properties so that Put writes the object back with only AutomaticManagedPagefile
            // changed.
            using var m = new ManagementObject("Win32_ComputerSystem.Name='" + Environment.MachineName + "'");
            m.Get();
            m["AutomaticManagedPagefile"] = true;
            m.Put();
            return "Pagefile gerenciado pelo sistema ATIVADO (vale após reiniciar).";
        }
        catch (Exception ex) { return "Falha ao reativar pagefile gerenciado: " + ex.Message; }
    }

    /// <summary>Ativa compressão de memória (Enable-MMAgent -MemoryCompression). Vale após reiniciar.</summary>
    public static string EnableMemoryCompression()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -Command \"Enable-MMAgent -MemoryCompression\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            if (!p!.WaitForExit(20000)) { try { p.Kill(true); } catch { } return "Enable-MMAgent excedeu 20s — processo encerrado."; }
            // Only exit code 0 counts as success; a timeout kills the process tree and returns its
            // own message.
            return p.ExitCode == 0
                ? "Compressão de memória ativada — o Windows guarda mais dados na RAM."
                : "Enable-MMAgent retornou código " + p.ExitCode;
        }
        catch (Exception ex) { return "Falha ao ativar compressão de memória: " + ex.Message; }
    }

    /// <summary>Libera working set de todos os processos. Retorna MB "virtuais" recuperados (variação do total físico disponível).</summary>
    public static long TrimAllWorkingSets()
    {
        long before = AvailPhysMb();
        int trimmed = 0;
        foreach (var p in Process.GetProcesses())
        {
            // Reading Handle throws for processes that cannot be opened, and those are skipped.
            // Every Process object is disposed either way.
            try { if (EmptyWorkingSet(p.Handle)) trimmed++; } catch { } finally { p.Dispose(); }
        }
        // The result is the rise in available physical MB, clamped at 0 because other activity can
        // use memory in the meantime. For example, 3000 before and 3450 after returns 450.
        return Math.Max(0, AvailPhysMb() - before);
    }

    public static long AvailPhysMb()
    {
        var ms = new MEMORYSTATUSEX();
        // Returns 0 when the API call fails.
        return GlobalMemoryStatusEx(ref ms) ? (long)(ms.ullAvailPhys / (1024 * 1024)) : 0;
    }
}
