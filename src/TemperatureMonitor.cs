/*
 * Reads hardware temperatures through LibreHardwareMonitor's Computer, and falls back to WMI
 * thermal-zone and storage-reliability queries when that yields nothing. Opening the sensors is
 * wrapped in a crash guard. A stage marker ("gpu" or "base") is written to a JSON file before the
 * open and cleared by EndProbe after a read, a failed open or Dispose. If a marker is still on
 * disk at the next start, Guard() turns it into a lasting block on the GPU or on the whole
 * library. The guard state and probe counter are static, shared by all instances and protected by
 * one lock. ReadConsolidated reduces ReadAll's readings to one per component and keeps
 * per-component peaks across calls.
 */
using System.IO;
using System.Management;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;

namespace DiagPC;

public class TemperatureMonitor : IDisposable
{
    /// <summary>
    /// Stays null until TryOpen succeeds, and is set back to null after a failed open or in
    /// Reinitialize.
    /// </summary>
    private Computer? _computer;
    private bool _initialized;
    /// <summary>
    /// Holds the last open exception message, which ReadAll appends to Status when no reading at
    /// all is found.
    /// </summary>
    private string? _initError;

    // Proteção contra reincidência de BSOD causado pelo driver WinRing0
    // (PAGE_FAULT no LHM\WinRing0x64.sys). O sentinela é gravado no disco
    // ANTES de abrir os sensores, com escopo único em Computer:
    //   "gpu"  -> abrindo com GPU (caminho padrão)
    //   "base" -> abrindo sem GPU (bloqueio parcial do LHM já decidido)
    //   null   -> sem probe pendente
    // Se o sentinela ainda está presente na inicialização seguinte, o
    // passo correspondente provocou crash do SO — o guarda é persistido
    // (sensor_guard.json na pasta de relatórios) e o saneamento nunca repete.
    // Estado em memória é COMPARTILHADO entre instâncias (cada instância
    // chama Initialize() — a 2ª releria o guarda velho e re-armaria o
    // driver). Disco continua sendo a fonte persistente entre execuções.
    private static GuardState? _sharedGuard;
    /// <summary>
    /// EndProbe clears the stage only when this count reaches zero, so one instance finishing
    /// cannot erase a marker while another is still opening.
    /// </summary>
    private static int _activeProbes;          // rastreia probes ativos
    /// <summary>
    /// Makes an instance add at most one count at a time, and stops the repeated EndProbe calls
    /// from ReadAll and Dispose from decrementing more than once.
    /// </summary>
    private bool _probeArmed;
    private static readonly object _guardLock = new();

    /// <summary>
    /// Serialized as JSON to GuardPath, and its property names are the keys in that file.
    /// </summary>
    private sealed class GuardState
    {
        public string? Stage { get; set; }
        public bool GpuBlocked { get; set; }
        public bool LhmBlocked { get; set; }
    }

    public bool SensorAvailable { get; private set; }
    public string Status { get; private set; } = "Não iniciado";
    public static bool SafeMode { get; set; }

    /// <summary>
    /// Reading either property calls Guard(), which on first use loads the file and may turn a
    /// leftover stage into a block.
    /// </summary>
    public static bool GpuSensorBlocked => Guard().GpuBlocked;
    public static bool LhmSensorBlocked => Guard().LhmBlocked;

    private static string GuardPath => Path.Combine(ReportWriter.ReportDir, "sensor_guard.json");

    /// <summary>Zera o guarda (acessado via "--reset-sensors" quando o usuário
    /// trocou de hardware ou quer voltar a tentar leitura completa).</summary>
    public static void ResetGuard()
    {
        lock (_guardLock)
        {
            // The new empty state becomes the cache, so Guard() will not reread the disk in this
            // process, and deleting the file makes later runs start unblocked.
            _sharedGuard = new GuardState();
            _activeProbes = 0;
            try { File.Delete(GuardPath); } catch { }
        }
    }

    private static GuardState Guard()
    {
        lock (_guardLock)
        {
            // The file is read at most once per process; after that the cached state is
            // authoritative.
            if (_sharedGuard != null) return _sharedGuard;

            var g = new GuardState();
            try
            {
                // A missing file, unreadable JSON or a null result all leave an empty state with
                // nothing blocked.
                if (File.Exists(GuardPath))
                    g = JsonSerializer.Deserialize<GuardState>(File.ReadAllText(GuardPath)) ?? g;
            }
            catch { }

            // A stage still on disk means the previous run set it and never reached EndProbe. For
            // example, {"Stage":"gpu","GpuBlocked":false} becomes GpuBlocked=true and the next
            // open skips the GPU, while "base" sets LhmBlocked and Initialize goes straight to
            // WMI.
            if (g.Stage == "gpu" && !g.GpuBlocked)
            {
                g.GpuBlocked = true;
                DiagPcApi.LogClient("sensor_bsod",
                    "probe com GPU — sensor de GPU bloqueado nesta máquina");
            }
            else if (g.Stage == "base" && !g.LhmBlocked)
            {
                g.LhmBlocked = true;
                DiagPcApi.LogClient("sensor_bsod",
                    "probe sem GPU — LibreHardwareMonitor bloqueado nesta máquina");
            }
            // The stage is cleared and saved at once, so the conversion happens only once; the
            // block flags persist until ResetGuard.
            g.Stage = null;
            SaveGuard(g);
            return _sharedGuard = g;
        }
    }

    private static void SaveGuard(GuardState g)
    {
        // Write errors are swallowed, and in that case no marker exists for the next run to
        // detect.
        try { File.WriteAllText(GuardPath, JsonSerializer.Serialize(g)); } catch { }
    }

    private void BeginProbe(string stage)
    {
        lock (_guardLock)
        {
            var g = _sharedGuard ??= new GuardState();
            g.Stage = stage;
            if (!_probeArmed) { _probeArmed = true; _activeProbes++; }
            // Saving before Computer.Open puts the marker on disk even if the system goes down
            // during the open.
            SaveGuard(g);
        }
    }

    private void EndProbe()
    {
        lock (_guardLock)
        {
            if (!_probeArmed) return;
            _probeArmed = false;
            // Other instances are still between BeginProbe and EndProbe, so the stage stays on
            // disk.
            if (--_activeProbes > 0) return;   // ainda há instâncias abrindo → mantém Stage
            if (_sharedGuard is null) return;
            _sharedGuard.Stage = null;
            SaveGuard(_sharedGuard);
        }
    }

    public bool Initialize()
    {
        // A repeated call returns the cached result without reopening; Reinitialize resets the
        // flag.
        if (_initialized) return SensorAvailable;
        _initialized = true;

        if (SafeMode)
        {
            SensorAvailable = false;
            Status = "Modo --safe — sensores de hardware desligados nesta sessão.";
            return false;
        }

        var guard = Guard();
        if (guard.LhmBlocked)
        {
            SensorAvailable = false;
            Status = "Sensores avançados bloqueados — a leitura de hardware travou esta máquina antes; usando WMI básico. --reset-sensors reabilita.";
            return false;
        }

        // The first attempt includes the GPU unless it is blocked. If that attempt throws, the GPU
        // is blocked and saved permanently, and the open is retried without it. The elevation
        // message below is reached only when every attempt made has failed.
        if (TryOpen(withGpu: !guard.GpuBlocked)) return true;
        if (!guard.GpuBlocked)
        {
            guard.GpuBlocked = true;
            SaveGuard(guard);
            if (TryOpen(withGpu: false)) return true;
        }

        Status = "Sensores indisponíveis sem elevação — usando WMI básico.";
        return false;
    }

    private bool TryOpen(bool withGpu)
    {
        try
        {
            // On success the probe stays armed until ReadAll, so a crash during the first sensor
            // read is also caught.
            BeginProbe(withGpu ? "gpu" : "base");
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = withGpu,
                IsMemoryEnabled = true,
                IsStorageEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = false,
                IsNetworkEnabled = false
            };
            _computer.Open();
            SensorAvailable = true;
            Status = withGpu
                ? "Sensores de hardware ativos"
                : "Sensores ativos sem GPU — probe de vídeo bloqueado após travamento anterior.";
            return true;
        }
        catch (Exception ex)
        {
            // A thrown exception means the system survived, so the marker is released and any
            // partially opened Computer is closed.
            EndProbe();
            try { _computer?.Close(); } catch { }
            _computer = null;
            _initError = ex.Message;
            SensorAvailable = false;
            return false;
        }
    }

    public void Reinitialize()
    {
        // The cached guard is reused and Initialize may arm a new probe, but the SafeMode and
        // LhmBlocked checks still apply.
        try { _computer?.Close(); } catch { }
        _computer = null;
        _initialized = false;
        _initError = null;
        Initialize();
    }

    /// <summary>
    /// Stores the highest Celsius seen for each component name. It is never cleared, not even by
    /// Reinitialize.
    /// </summary>
    private readonly Dictionary<string, double> _peaks = new();

    /// <summary>Uma leitura por sensor: escolhe o mais relevante de cada grupo,
    /// ordenado pelo mais quente. Pico do ciclo é mantido entre leituras.</summary>
    public List<TempReading> ReadConsolidated()
    {
        var raw = ReadAll();
        // Readings are grouped by component, and the highest Rank wins. Among ties, storage takes
        // the coolest reading and other kinds take the hottest: CPU "Core #1" 60 and "CPU Package"
        // 55 gives Package at 55.
        var list = raw
            .GroupBy(t => t.Component)
            .Select(g =>
            {
                // Prioriza Package/Tctl/Tdie/Core Max/Hot Spot/Composite > demais
                var best = g.OrderByDescending(t => Rank(t))
                            .ThenBy(t => t.Kind.StartsWith("Storage") ? t.Celsius : -t.Celsius).First();
                // A group with several readings shows a count such as "3 sensores", while Kind and
                // Celsius come from the chosen reading.
                return new TempReading
                {
                    Component = g.Key,
                    Sensor = g.Count() > 1 ? $"{g.Count()} sensores" : best.Sensor,
                    Kind = best.Kind,
                    Celsius = best.Celsius
                };
            })
            .OrderByDescending(t => t.Celsius)
            .ToList();

        // Aplica pico (HWiNFO-like)
        foreach (var t in list)
        {
            // Readings of 60, 72 and 65 over three calls give peaks of 60, 72 and 72.
            if (!_peaks.TryGetValue(t.Component, out var pk) || t.Celsius > pk) _peaks[t.Component] = t.Celsius;
            t.Peak = _peaks[t.Component];
        }
        return list;
    }

    private static int Rank(TempReading t)
    {
        // Preferred sensor names score 2 and everything else scores 0, so most choices are settled
        // by the ThenBy temperature order.
        var s = t.Sensor;
        if (t.Kind.StartsWith("Cpu") || t.Kind.StartsWith("Gpu"))
        {
            if (s.Contains("Package", StringComparison.OrdinalIgnoreCase) || s.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("Tdie", StringComparison.OrdinalIgnoreCase) || s.Contains("Core Max", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }
        if (t.Kind.StartsWith("Storage"))
        {
            if (s.Equals("Temperature", StringComparison.OrdinalIgnoreCase) || s.Contains("Composite", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("Drive", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }
        return 0;
    }

    public List<TempReading> ReadAll()
    {
        var list = new List<TempReading>();

        if (SensorAvailable && _computer != null)
        {
            try
            {
                foreach (var hw in _computer.Hardware)
                {
                    // Update refreshes the values before Sensors is enumerated, and sub-hardware
                    // needs its own Update.
                    hw.Update();
                    CollectSensors(hw, list);
                    foreach (var sub in hw.SubHardware)
                    {
                        sub.Update();
                        CollectSensors(sub, list);
                    }
                }
            }
            catch { }

            // Reaching this point means the open and first read did not bring the system down,
            // even if the read threw, so the marker can be cleared.
            EndProbe();   // saneamento confirmado — próxima execução não repete

            // Library readings are returned alone and WMI is queried only when they are empty, so
            // Status keeps the value Initialize set.
            if (list.Count > 0) return list;
        }

        // ---- WMI / ACPI fallback ----
        try
        {
            // CurrentTemperature is in tenths of a kelvin: 3032 gives 303.2 − 273.15 = 30.05 °C.
            // Values at or outside 5–110 are discarded.
            var scope = new ManagementScope(@"\\.\root\wmi");
            scope.Connect();
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT CurrentTemperature, InstanceName FROM MSAcpi_ThermalZoneTemperature"));
            foreach (ManagementBaseObject o in s.Get())
            {
                double celsius = Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15;
                if (celsius is > 5 and < 110)
                    list.Add(new TempReading { Component = "Zona térmica ACPI", Sensor = o["InstanceName"]?.ToString() ?? "TZ", Kind = "Acpi", Celsius = celsius });
            }
        }
        catch { }

        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Temperature, DeviceId FROM MSFT_StorageReliabilityCounter"));
            foreach (ManagementBaseObject o in s.Get())
            {
                var v = o["Temperature"];
                if (v == null) continue;
                double tc = Convert.ToDouble(v);
                // Values above 150 are taken as kelvin: 313 becomes 39.85, while 40 is kept as
                // Celsius. After that, only values strictly between 0 and 110 are kept.
                if (tc > 150) tc -= 273.15; // K→°C
                if (tc is > 0 and < 110)
                    list.Add(new TempReading { Component = "Disco NVMe", Sensor = $"DeviceId {o["DeviceId"]}", Kind = "Storage", Celsius = tc });
            }
        }
        catch { }

        // The second branch applies when only ACPI or disk readings came back. It also checks
        // whether the driver is present.
        if (list.Count == 0)
            Status = "Nenhum sensor acessível" + (_initError != null ? " (" + _initError + ")" : "") + ". Execute como Administrador para leitura completa.";
        else if (!list.Any(t => t.Kind.StartsWith("Cpu") || t.Kind.StartsWith("Gpu")))
            Status = IsPawnIoInstalled()
                ? "Somente sensores de disco lidos — CPU/GPU podem não ser suportados neste hardware."
                : "Apenas temperatura de disco lida — o DiagPC instala o driver PawnIO automaticamente na etapa de temperatura.";
        return list;
    }

    // PawnIO é o driver da CPU/GPU no LibreHardwareMonitor moderno (substituiu o
    // WinRing0, que o Defender bloqueia). Verifica se o driver está registrado
    // consultando Win32_SystemDriver.
    private static bool IsPawnIoInstalled()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT State FROM Win32_SystemDriver WHERE Name='PawnIO'");
            // Any matching row counts as installed, whatever its State.
            return s.Get().Count > 0;
        }
        catch { return false; }
    }


    private static void CollectSensors(IHardware hw, List<TempReading> list)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != SensorType.Temperature) continue;
            if (s.Value is null) continue;
            float v = s.Value.Value;
            // Only readings strictly between −10 and 118 are kept: 117.9 passes and 118.0 is
            // dropped.
            if (v <= -10 || v >= 118) continue;
            // The hardware name becomes the grouping key in ReadConsolidated, so two devices with
            // the same name merge into one entry.
            list.Add(new TempReading { Component = hw.Name, Sensor = s.Name, Kind = hw.HardwareType.ToString(), Celsius = v });
        }
    }

    public void Dispose()
    {
        // An instance that is disposed before any read still releases its marker, so a normal exit
        // is not taken as a crash next time.
        EndProbe();
        try { _computer?.Close(); } catch { }
    }
}
