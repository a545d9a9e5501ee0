/*
 * Reads the installed memory modules from WMI Win32_PhysicalMemory into RamSlot objects and
 * formats them as a Portuguese summary with total capacity and a warning when speeds differ. Get
 * returns an empty list when the query fails, and Summarize turns that into a could-not-read
 * message.
 */
using System.Management;
using System.Text;

namespace DiagPC;

/// <summary>Pentes de memória instalados via WMI Win32_PhysicalMemory.</summary>
public class RamSlot
{
    public string Slot { get; set; } = ""; // DeviceLocator
    public double CapacityGb { get; set; }
    public uint SpeedMhz { get; set; } // configurada
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
}

public static class MemorySlots
{
    public static List<RamSlot> Get()
    {
        var list = new List<RamSlot>();
        try
        {
            using var s = new ManagementObjectSearcher("SELECT BankLabel, Capacity, Speed, Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory");
            foreach (ManagementObject o in s.Get())
            {
                // A missing Capacity becomes 0. Dividing by 1,073,741,824 gives binary GB, so
                // 8,589,934,592 bytes yields 8.0.
                ulong cap = (ulong)(o["Capacity"] ?? 0UL);
                // Slot prefers DeviceLocator, then BankLabel, then "?". Text fields are trimmed,
                // and null values become empty strings.
                list.Add(new RamSlot
                {
                    Slot = o["DeviceLocator"]?.ToString() ?? o["BankLabel"]?.ToString() ?? "?",
                    CapacityGb = cap / 1_073_741_824.0,
                    SpeedMhz = (uint)(o["Speed"] ?? 0U),
                    Manufacturer = o["Manufacturer"]?.ToString()?.Trim() ?? "",
                    PartNumber = o["PartNumber"]?.ToString()?.Trim() ?? "",
                });
            }
        }
        catch { }
        return list;
    }

    public static string Summarize(List<RamSlot> slots)
    {
        if (slots.Count == 0) return "Não foi possível ler os pentes de memória.";
        var sb = new StringBuilder();
        double totalGb = slots.Sum(s => s.CapacityGb);
        // Distinct speeds drive the mixed-speed warning: modules at 3200 and 2666 produce "3200 e
        // 2666 MHz".
        var speeds = slots.Select(s => s.SpeedMhz).Distinct().ToList();
        sb.AppendLine($"{slots.Count} pente(s), {totalGb:F0} GB total");
        // Capacities print with no decimals, so 7.9 GB shows as 8.
        foreach (var sl in slots)
            sb.AppendLine($"  {sl.Slot}: {sl.CapacityGb:F0} GB {sl.SpeedMhz} MHz {sl.Manufacturer} {sl.PartNumber}".Trim());
        if (speeds.Count > 1)
            sb.AppendLine($"⚠ Velocidades mistas: {string.Join(" e ", speeds)} MHz — a RAM roda no mais lento.");
        // TrimEnd drops the final line break that AppendLine added.
        return sb.ToString().TrimEnd();
    }
}
