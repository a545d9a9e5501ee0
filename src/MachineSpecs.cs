using System.Management;

namespace DiagPC;

/// <summary>Configuração da máquina para o comparativo entre máquinas (valores negativos = ausente).</summary>
public class MachineSpecs
{
    public string Fabricante = "", Modelo = "", Cpu = "", Gpu = "", DiscoTipo = "", Os = "", Nota = "";
    public double RamGb, DiscoMbs;
    public double TempMax = -1;
    public int BootSeg = -1, MemPct = -1;

    static string Wmi(string query, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject o in s.Get()) return o[prop]?.ToString()?.Trim() ?? "";
        }
        catch { }
        return "";
    }

    public static MachineSpecs Collect()
    {
        var m = new MachineSpecs
        {
            Fabricante = Wmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer"),
            Modelo = Wmi("SELECT Model FROM Win32_ComputerSystem", "Model"),
            Cpu = Wmi("SELECT Name FROM Win32_Processor", "Name"),
        };
        var gpus = WindowsTweaks.DetectGpus();
        m.Gpu = (gpus.FirstOrDefault(g => g.IsDedicated) ?? gpus.FirstOrDefault())?.Name ?? "";
        var mem = MemoryOptimizer.Collect();
        if (mem.RamMb > 0)
        {
            m.RamGb = Math.Round(mem.RamMb / 1024.0, 1);
            m.MemPct = (int)Math.Round(100.0 * (mem.RamMb - mem.AvailRamMb) / mem.RamMb);
        }
        return m;
    }
}
