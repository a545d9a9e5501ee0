/*
 * Checks the grading rules behind several diagnosis steps. Each test writes fake machine state
 * through TestHost: an exported event log, crash dump files, or battery and fragmentation figures.
 * It then runs one RunContext step on that state and asserts the step's grade and summary. Some
 * tests pass the resulting report to RulesEngine.Diagnose and check the leading suspect and its
 * confidence. Fake state is cleared and dump files are deleted in finally blocks, so later tests
 * start without them.
 */
using System.Text;

namespace DiagPC.Tests;

/// <summary>The grading rules the diagnosis steps rest on, each through its RunContext step.</summary>
public class GradingTests
{
    /// <summary>
    /// Builds one event in the exported Windows event XML shape: provider, event ID, a UTC time
    /// with milliseconds and a trailing Z, and one unnamed Data element per value, in order.
    /// Concatenated events form the System.xml log that the scan reads.
    /// </summary>
    static string Event(string provider, int id, DateTime when, params string[] data) =>
        $"<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"{provider}\"/><EventID>{id}</EventID>" +
        $"<TimeCreated SystemTime=\"{when.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}\"/></System><EventData>" +
        string.Concat(data.Select(d => $"<Data>{d}</Data>")) + "</EventData></Event>";

    [Fact]
    public async Task Events_grade_hardware_errors_and_feed_the_suspects()
    {
        Directory.CreateDirectory(Path.Combine(TestHost.State, "eventlog"));
        var now = DateTime.Now;
        // The crash events fall one to five days back. They are written before the 5000 DCOM
        // entries, which are 60 days old.
        TestHost.SetState("eventlog/System.xml",
            Event("Microsoft-Windows-WHEA-Logger", 18, now.AddDays(-2), "3") +
            string.Concat(Enumerable.Range(1, 5).Select(i => Event("Microsoft-Windows-Kernel-Power", 41, now.AddDays(-i), "0", "0", "0", "0", "0"))) +
            Event("Display", 4101, now.AddDays(-1), "nvlddmkm") +
            // Older routine entries, more than the 5000 read: the newest events above still count.
            string.Concat(Enumerable.Range(0, 5000).Select(i => Event("Microsoft-Windows-DistributedCOM", 10016, now.AddDays(-60)))));
        try
        {
            var ctx = TestHost.Context();
            await ctx.ScanEventsAsync();
            var step = ctx.r.Step("Histórico de falhas (Event Viewer)");
            Assert.Equal(Grade.Ruim, step.Grade);                  // one WHEA outranks five abrupt shutdowns
            Assert.Equal("1 WHEA, 0 erros de disco", step.Summary);
            Assert.True(EventLogAnalyzer.HasRecentDisplayTdr());

            // Index 0 is taken as the leading suspect, built from the WHEA error and the five
            // abrupt shutdowns read above.
            var top = RulesEngine.Diagnose(ctx.r)[0];
            Assert.Equal(SuspectCategory.CpuPower, top.Category);
            Assert.Equal(15 + 50, top.Confidence);                 // WHEA 15 + shutdowns capped at 50

            // Windows' own layouts: Kernel-Power 41 carries the bug check first, BugCheck 1001 "0x… (parameters)".
            TestHost.SetState("eventlog/System.xml",
                Event("Microsoft-Windows-Kernel-Power", 41, now.AddDays(-6), "278", "3", "0", "0", "0") +
                Event("BugCheck", 1001, now.AddDays(-6), "0x00000116 (0xffffa00000001000, 0xfffff80000002000, 0x0000000000000000, 0x0000000000000002)", @"C:\Windows\Minidump\x.dmp"));
            // Both entries carry the same code, dated six days back: 278 is 0x116 in decimal.
            // Kernel-Power yields the code as given, while BugCheck 1001 yields it in hex with its
            // name and the parameter list split off into the detail. A new EventLogAnalyzer reads
            // the replaced file directly.
            var crash = new EventLogAnalyzer().Scan();
            Assert.Contains(crash, e => e.Summary == "O sistema desligou após uma tela azul" && e.Detail == "BugcheckCode reportado: 278");
            Assert.Contains(crash, e => e.Summary == "Tela azul com código 0x00000116 (VIDEO_TDR_FAILURE)" && e.Detail!.StartsWith("Parâmetros: 0xffffa00000001000,"));
        }
        finally { TestHost.SetState("eventlog/System.xml", null); }
    }

    /// <summary>A minidump with one module and an exception inside it, as MinidumpParser reads it.</summary>
    static byte[] Minidump(uint bugCheck, string module, DateTime when)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        // The offsets follow from the sizes written. The header is 32 bytes, so the directory
        // starts at 32. Its two 12-byte entries end at 56, where the module list begins. A 4-byte
        // count and one 108-byte module entry put the name at 168. A 4-byte length plus 196 name
        // bytes end at 368, where the exception stream starts.
        const uint dir = 32, modules = 56, name = modules + 4 + 108, exception = name + 200;
        // Header: two fixed values, a stream count of 2, the directory offset and a zero, then the
        // time in Unix seconds and eight zero bytes.
        bw.Write(0x504D444Du); bw.Write(0xA793u); bw.Write(2u); bw.Write(dir); bw.Write(0u);
        bw.Write((uint)new DateTimeOffset(when).ToUnixTimeSeconds()); bw.Write(0UL);
        bw.Write(4); bw.Write(112u); bw.Write(modules);            // module list
        bw.Write(6); bw.Write(168u); bw.Write(exception);          // exception
        bw.Write(1u);
        // The single module has a base address, a size of 0x100000, two zeros and the offset of
        // its name. The padding fills the entry out to 108 bytes after the 24 bytes written.
        bw.Write(0xFFFFF80000000000UL); bw.Write(0x100000u); bw.Write(0u); bw.Write(0u); bw.Write(name);
        bw.Write(new byte[108 - 24]);
        var n = Encoding.Unicode.GetBytes(module);
        // The name is UTF-16 with a byte-length prefix, padded to 196 bytes. A module name over 98
        // characters would make the padding size negative and throw.
        bw.Write((uint)n.Length); bw.Write(n); bw.Write(new byte[196 - n.Length]);
        // Exception stream: the bug check sits in the exception-code slot. The address 0x1234 past
        // the module base lies within the module's 0x100000 size, which ties the crash to that
        // driver.
        bw.Write(0u); bw.Write(0u); bw.Write(bugCheck); bw.Write(0u); bw.Write(0UL);
        bw.Write(0xFFFFF80000001234UL); bw.Write(4u); bw.Write(0u);
        for (int i = 0; i < 15; i++) bw.Write((ulong)i);
        return ms.ToArray();
    }

    /// <summary>A kernel crash dump header (DUMP_HEADER64), as Windows writes to Minidump\ and MEMORY.DMP.</summary>
    static byte[] KernelDump(uint bugCheck, DateTime when)
    {
        // An 8 KiB zeroed buffer holding the text signature at 0, a 32-bit value at 0x0C, the bug
        // check at 0x38, its first parameter at 0x40 and a FILETIME at 0xFA8. The test reads the
        // last three back.
        var b = new byte[0x2000];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(b, 0);
        BitConverter.GetBytes(19041u).CopyTo(b, 0x0C);
        BitConverter.GetBytes(bugCheck).CopyTo(b, 0x38);
        BitConverter.GetBytes(0xFFFFA00000001000UL).CopyTo(b, 0x40);
        BitConverter.GetBytes(when.ToFileTime()).CopyTo(b, 0xFA8);
        return b;
    }

    [Fact]
    public void Dumps_count_only_parsed_ones_and_name_the_culprit_driver()
    {
        // Windows' folder is "" here, so the dumps are read from ./Minidump.
        Directory.CreateDirectory("Minidump");
        try
        {
            // The three parsed minidumps all name nvlddmkm.sys and are dated today, one day back
            // and two days back.
            for (int i = 0; i < 3; i++)
                File.WriteAllBytes($"Minidump/12{i}.dmp", Minidump(0x116, @"\SystemRoot\System32\drivers\nvlddmkm.sys", DateTime.Now.AddDays(-i)));
            File.WriteAllText("Minidump/broken.dmp", "not a dump");
            File.WriteAllBytes("Minidump/kernel.dmp", KernelDump(0x9F, DateTime.Now.AddDays(-40)));

            var ctx = TestHost.Context();
            ctx.AnalyzeMinidumps();
            var step = ctx.r.Step("Telas azuis (BSOD)");
            Assert.Equal(Grade.Critico, step.Grade);                // three in the last 30 days
            // Traced: five files are listed and four of them parse. Three of those four fall
            // within 30 days, since the kernel dump is 40 days old. The driver is named from the
            // three minidumps whose exception address lies inside it.
            Assert.Equal("4 tela(s) azul(is), 3 no último mês — provável causador: nvlddmkm.sys (3x)", step.Summary);
            // The unparsed text file is still listed, which is why Dumps holds five while the
            // summary counts four.
            Assert.Equal(5, ctx.r.Dumps.Count);
            var kernel = ctx.r.Dumps.Single(d => d.FilePath.EndsWith("kernel.dmp"));
            Assert.Equal((0x9Fu, 0xFFFFA00000001000UL, DateTime.Now.AddDays(-40).Date), (kernel.BugCheckCode, kernel.BugCheckParameters[0], kernel.Timestamp.Date));

            // Before the cap, the three video dumps add up to 195.
            var top = RulesEngine.Diagnose(ctx.r)[0];
            Assert.Equal(SuspectCategory.Gpu, top.Category);
            Assert.Equal(95, top.Confidence);                       // 3 x (30 + 35), capped
        }
        finally { Directory.Delete("Minidump", true); }
    }

    [Fact]
    public async Task Battery_health_from_the_powercfg_report()
    {
        var ctx = TestHost.Context();
        // The three values are design capacity, full-charge capacity and cycle count; 21000 /
        // 50000 gives 42%.
        TestHost.SetState("battery", "50000 21000 420");
        try { await ctx.CheckBatteryAsync(); }
        finally { TestHost.SetState("battery", null); }
        var step = ctx.r.Step("Bateria");
        Assert.Equal(Grade.Ruim, step.Grade);                       // 42% of the design capacity
        // The replace turns a comma group separator into a dot, so the text matches whichever of
        // the two the current culture uses for thousands.
        Assert.Contains("42% de saúde (21.000/50.000 mWh) — 420 ciclos", step.Summary.Replace(",", "."));
        Assert.Contains("troca", step.Suggestion);

        // No cycle count (PowerShell writes only an error with line/char numbers): none is shown.
        var noCycles = TestHost.Context();
        // Here there is 40000 of 50000 and no third value, so there is no cycle count to show.
        TestHost.SetState("battery", "50000 40000");
        try { await noCycles.CheckBatteryAsync(); }
        finally { TestHost.SetState("battery", null); }
        Assert.DoesNotContain("ciclos", noCycles.r.Step("Bateria").Summary);

        var desktop = TestHost.Context();
        await desktop.CheckBatteryAsync();
        Assert.Equal("Dados indisponíveis", desktop.r.Step("Bateria").Summary);
    }

    [Fact]
    public async Task Fragmentation_of_the_system_hdd_and_of_ssds()
    {
        // Each run gets a fresh context and report, with the volume list replaced by the volumes
        // given.
        async Task<StepResult> Run(params VolumeInfo[] volumes)
        {
            var ctx = TestHost.Context();
            ctx.pa.Volumes = volumes.ToList();
            await ctx.AnalyzeFragmentationAsync();
            return ctx.r.Step("Fragmentação de disco");
        }
        // Percentages are looked up by drive letter: frag_C for C: and frag_D for D:.
        TestHost.SetState("frag_C", "25");
        TestHost.SetState("frag_D", "31");
        try
        {
            var hdd = await Run(new VolumeInfo { Letter = "C:", MediaType = "HDD" });
            Assert.Equal(Grade.Alerta, hdd.Grade);
            Assert.Equal("HDD do sistema com 25% de fragmentação", hdd.Summary);

            // With C: dropped to 5%, only D: stays high.
            TestHost.SetState("frag_C", "5");
            var ssd = await Run(new VolumeInfo { Letter = "C:", MediaType = "SSD" }, new VolumeInfo { Letter = "D:", MediaType = "SSD" });
            Assert.Equal(Grade.Alerta, ssd.Grade);                  // D: at 31% although the system SSD is at 5%
            Assert.StartsWith("SSD fragmentado (5%)", ssd.Summary);

            // With no volumes, the step reports that it could not analyse and stays graded Bom.
            var none = await Run();
            Assert.Equal(Grade.Bom, none.Grade);
            Assert.Equal("Análise indisponível (pode exigir admin)", none.Summary);
        }
        finally { TestHost.SetState("frag_C", null); TestHost.SetState("frag_D", null); }
    }

    [Fact]
    public async Task Comparison_ranks_this_machine_against_the_stored_ones()
    {
        // Stores five machines through the API under new GUIDs, with disk speeds of 100 to 500
        // MB/s and boot times of 30 to 70 s. The store may also hold machines saved by earlier
        // tests.
        for (int i = 1; i <= 5; i++)
            await DiagPcApi.BenchmarkAsync("", Guid.NewGuid().ToString(), new MachineSpecs { DiscoMbs = i * 100, BootSeg = 20 + i * 10, Cpu = "cpu " + i });
        var ctx = TestHost.Context();
        ctx.benchDiskMbs = 99_999;     // faster than every stored machine
        ctx.benchBootSeg = 9_999;      // slower to boot than every stored machine
        await ctx.CompareMachinesAsync();

        var step = ctx.r.Step("Comparativo de máquinas");
        // The total is read from the server store after the comparison, so it counts every stored
        // machine.
        int total = TestHost.Server()["machines"]!.AsObject().Count;
        Assert.Contains("Leitura de disco (): 99999 MB/s — melhor que 100%", step.Detail);
        Assert.Contains("Tempo de boot: 9999s — melhor que 0%", step.Detail);
        var pcts = System.Text.RegularExpressions.Regex.Matches(step.Detail, @"melhor que (\d+)%").Cast<System.Text.RegularExpressions.Match>()
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // The average is recomputed from every "melhor que" percentage in the detail. With only
        // the two lines above, it would be (100 + 0) / 2 = 50, which the 70 and 40 thresholds
        // grade Bom.
        int avg = (int)Math.Round(pcts.Average());
        Assert.Equal($"Posição média: melhor que {avg}% das {total} máquinas testadas", step.Summary);
        Assert.Equal(avg >= 70 ? Grade.Otimo : avg >= 40 ? Grade.Bom : Grade.Alerta, step.Grade);
    }

    [Fact]
    public void Rules_cap_confidence_and_fall_back_to_unknown()
    {
        // A failing SMART status plus seven disk errors feed the disk suspect. Four WHEA errors
        // plus five Kernel-Power events feed the CPU/power suspect.
        var r = new DiagnosisReport { Health = { SmartOk = false } };
        r.Events.AddRange(Enumerable.Range(0, 7).Select(_ => new EventFinding { Category = "Erro de disco" }));
        r.Events.AddRange(Enumerable.Range(0, 4).Select(_ => new EventFinding { Category = "Erro de hardware (WHEA)" }));
        r.Events.AddRange(Enumerable.Range(0, 5).Select(_ => new EventFinding { Provider = "Microsoft-Windows-Kernel-Power" }));
        var s = RulesEngine.Diagnose(r);
        Assert.Equal(new[] { 95, 95 }, s.Select(x => x.Confidence));      // 55+50 and 60+50, both capped
        // Both confidences tie at 95, so the categories are sorted on both sides before comparing,
        // and the order Diagnose returns does not matter.
        Assert.Equal(new[] { SuspectCategory.CpuPower, SuspectCategory.Disk }.OrderBy(c => c), s.Select(x => x.Category).OrderBy(c => c));
        Assert.All(s, x => Assert.NotEmpty(x.Recommendations));

        var video = new DiagnosisReport();
        video.Dumps.Add(new DumpInfo { Parsed = true, BugCheckCode = 0x141 });     // VIDEO_ENGINE_TIMEOUT_DETECTED
        Assert.Equal(SuspectCategory.Gpu, Assert.Single(RulesEngine.Diagnose(video)).Category);

        var none = RulesEngine.Diagnose(new DiagnosisReport());
        Assert.Equal(SuspectCategory.Unknown, Assert.Single(none).Category);
    }
}
