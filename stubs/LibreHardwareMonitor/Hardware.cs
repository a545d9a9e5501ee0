// Stand-in for the LibreHardwareMonitorLib package (not served for net48): only the members that
// TemperatureMonitor calls. It reads real temperatures from Linux's /sys/class/hwmon (else
// /sys/class/thermal); where neither exists it has no hardware. Open() never throws.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }

public enum SensorType { Temperature }

public interface ISensor
{
    SensorType SensorType { get; }
    float? Value { get; }
    string Name { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    /// <summary>Pasta que faz o papel de /sys/class (os testes apontam para uma árvore própria).</summary>
    public static string SysClassRoot { get; set; } = "/sys/class";

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        try
        {
            foreach (var dir in Dirs(Path.Combine(SysClassRoot, "hwmon"), "hwmon*"))
            {
                string name = ReadText(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
                var type = TypeOf(name);
                if (!Enabled(type)) continue;
                var sensors = Directory.GetFiles(dir, "temp*_input").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f =>
                    {
                        string label = ReadText(f.Replace("_input", "_label"))
                            ?? "Temperature " + Path.GetFileName(f).Substring(4).Replace("_input", "");
                        return new FileSensor(label, f, 1000f);
                    }).ToArray();
                if (sensors.Length > 0) Hardware.Add(new SysHardware(Display(name, type), type, sensors));
            }
            if (Hardware.Count == 0)
                foreach (var dir in Dirs(Path.Combine(SysClassRoot, "thermal"), "thermal_zone*"))
                {
                    string name = ReadText(Path.Combine(dir, "type")) ?? Path.GetFileName(dir);
                    var type = TypeOf(name);
                    if (!Enabled(type) || !File.Exists(Path.Combine(dir, "temp"))) continue;
                    Hardware.Add(new SysHardware(Display(name, type), type,
                        new ISensor[] { new FileSensor("Temperature", Path.Combine(dir, "temp"), 1000f) }));
                }
        }
        catch { Hardware.Clear(); }
    }

    public void Close() => Hardware.Clear();

    static IEnumerable<string> Dirs(string root, string pattern) =>
        Directory.Exists(root) ? Directory.GetDirectories(root, pattern).OrderBy(d => d, StringComparer.Ordinal) : Enumerable.Empty<string>();

    internal static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
    }

    static HardwareType TypeOf(string name)
    {
        name = name.ToLowerInvariant();
        if (name is "coretemp" or "k10temp" or "zenpower" || name.StartsWith("x86_pkg") || name.Contains("cpu")) return HardwareType.Cpu;
        if (name == "amdgpu") return HardwareType.GpuAmd;
        if (name == "nouveau") return HardwareType.GpuNvidia;
        if (name is "i915" or "xe") return HardwareType.GpuIntel;
        if (name is "nvme" or "drivetemp") return HardwareType.Storage;
        if (name is "jc42" or "spd5118") return HardwareType.Memory;
        return HardwareType.Motherboard;
    }

    static string Display(string name, HardwareType type) => type switch
    {
        HardwareType.Cpu => "CPU (" + name + ")",
        HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel => "GPU (" + name + ")",
        HardwareType.Storage => name == "nvme" ? "NVMe" : "Disco (" + name + ")",
        _ => name,
    };

    bool Enabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Storage => IsStorageEnabled,
        HardwareType.Memory => IsMemoryEnabled,
        _ => IsMotherboardEnabled,
    };

    sealed class SysHardware(string name, HardwareType type, ISensor[] sensors) : IHardware
    {
        public string Name => name;
        public HardwareType HardwareType => type;
        public IHardware[] SubHardware { get; } = new IHardware[0];
        public ISensor[] Sensors => sensors;
        public void Update() { foreach (FileSensor s in sensors) s.Read(); }
    }

    sealed class FileSensor(string name, string path, float divisor) : ISensor
    {
        public SensorType SensorType => SensorType.Temperature;
        public string Name => name;
        public float? Value { get; private set; }
        public void Read() => Value = float.TryParse(ReadText(path), out var v) ? v / divisor : null;
    }
}
