/*
 * Checks what is read from the machine: temperature sensors faked through TestHost, the GPU memory
 * stress with no adapter present, and memory figures from /proc/meminfo. The temperature test also
 * drives the sensor guard, a JSON file in the report folder. The stage recorded there decides at
 * the next start whether the GPU sensors are left out. The guard and the static SafeMode flag are
 * reset in finally, so later tests see the default state.
 */
namespace DiagPC.Tests;

/// <summary>What the program reads from the machine: sensors, GPU, memory.</summary>
public class HostTests
{
    static string GuardFile => Path.Combine(ReportWriter.ReportDir, "sensor_guard.json");

    [Fact]
    public void Temperatures_levels_peaks_and_the_sensor_guard()
    {
        // Sensor values are in thousandths of a degree, so 45000 reads as 45 °C.
        TestHost.Sensor("hwmon0", "coretemp", 1, "Package id 0", 45000);
        TestHost.Sensor("hwmon0", "coretemp", 2, "Core 0", 52000);
        TestHost.Sensor("hwmon1", "nvme", 1, "Composite", 38000);
        TestHost.Sensor("hwmon2", "amdgpu", 1, "edge", 96000);
        Directory.CreateDirectory(ReportWriter.ReportDir);          // Program.Main makes it at start
        try
        {
            TemperatureMonitor.ResetGuard();
            using (var m = new TemperatureMonitor())
            {
                Assert.True(m.Initialize());
                Assert.Equal("Sensores de hardware ativos", m.Status);
                var t = m.ReadConsolidated();
                Assert.Equal(new[] { "GPU (amdgpu)", "CPU (coretemp)", "NVMe" }, t.Select(x => x.Component));
                Assert.Equal(TempLevel.Critical, t[0].Level);
                // "2 sensores" counts both coretemp entries, even though only the package value is
                // shown.
                Assert.Equal((45, "2 sensores"), (t[1].Celsius, t[1].Sensor));   // the package sensor wins over a hotter core
                Assert.Equal(TempLevel.Ok, t[2].Level);

                TestHost.Sensor("hwmon0", "coretemp", 1, "Package id 0", 88000);
                Assert.Equal((88, TempLevel.Hot), m.ReadConsolidated().Where(x => x.Kind == "Cpu").Select(x => (x.Celsius, x.Level)).Single());
                TestHost.Sensor("hwmon0", "coretemp", 1, "Package id 0", 50000);
                var cpu = m.ReadConsolidated().Single(x => x.Kind == "Cpu");
                // The monitor instance keeps the peak across reads, so it still holds 88 after the
                // current reading falls to 50.
                Assert.Equal((50, 88), (cpu.Celsius, cpu.Peak));
                // After normal reads, the guard file records no open stage.
                Assert.Contains("\"Stage\":null", File.ReadAllText(GuardFile));
            }

            // The PC died while the GPU probe was open: the next start leaves the GPU out.
            File.WriteAllText(GuardFile, "{\"Stage\":\"gpu\",\"GpuBlocked\":false,\"LhmBlocked\":false}");
            // Clearing the cached static guard makes the next monitor reload it from the file just
            // written, instead of using the copy in memory.
            typeof(TemperatureMonitor).GetField("_sharedGuard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
            using (var m = new TemperatureMonitor())
            {
                Assert.True(m.Initialize());
                Assert.True(TemperatureMonitor.GpuSensorBlocked);
                Assert.StartsWith("Sensores ativos sem GPU", m.Status);
                Assert.DoesNotContain(m.ReadConsolidated(), x => x.Kind.StartsWith("Gpu"));
            }
            TemperatureMonitor.ResetGuard();
            Assert.False(TemperatureMonitor.GpuSensorBlocked);

            TemperatureMonitor.SafeMode = true;
            using (var m = new TemperatureMonitor())
            {
                Assert.False(m.Initialize());
                Assert.Equal("Modo --safe — sensores de hardware desligados nesta sessão.", m.Status);
                Assert.Empty(m.ReadConsolidated());
            }
        }
        finally
        {
            TemperatureMonitor.SafeMode = false;
            TemperatureMonitor.ResetGuard();
            TestHost.NoFakeSensors();
        }
    }

    [Fact]
    public async Task Gpu_vram_test_reports_that_there_is_no_adapter()
    {
        var r = await new StressTester().StressGpuVramAsync(5);
        Assert.False(r.Success);
        Assert.Equal("Nenhum adaptador de vídeo encontrado.", r.Error);
    }

    [Fact]
    public void Memory_figures_come_from_the_machine()
    {
        // MemTotal is given in kB, so dividing by 1024 gives the MB figure that Collect must
        // report.
        var total = long.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        var info = MemoryOptimizer.Collect();
        Assert.Equal(total, info.RamMb);
        Assert.InRange(info.AvailRamMb, 1, total);
        Assert.True(MemoryOptimizer.TrimAllWorkingSets() >= 0);
    }
}
