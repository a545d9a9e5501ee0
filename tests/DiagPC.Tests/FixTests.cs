using Microsoft.Win32;

namespace DiagPC.Tests;

/// <summary>CORREÇÃO (RunFixesAsync → ApplyFixesAsync) and the WindowsTweaks actions it rests on.</summary>
public class FixTests
{
    /// <summary>
    /// Runs against an empty report and returns the fix step together with the full text of the
    /// report file written to disk.
    /// </summary>
    static async Task<(StepResult Step, string Txt)> RunFixes()
    {
        var (r, path) = await new FullDiagnosticRunner().RunFixesAsync(new DiagnosisReport());
        return (r.Step("Correções automáticas"), File.ReadAllText(path));
    }

    [Fact]
    public async Task Fix_list_runs_to_its_end_through_the_windows_programs()
    {
        TestHost.SetState("sfc_repaired", null);
        TestHost.SetState("dism_repairable", "");
        TestHost.SetState("bitlocker", "C:|FullyEncrypted|On|XtsAes128\n");
        TestHost.SetState("devices_disconnected", "USB\\VID_0781&PID_5567\\4C530001|Pen drive antigo\n");
        var old = Path.Combine(Path.GetTempPath(), "velho.tmp");
        // 3 * 1024 * 1024 = 3,145,728 bytes, dated three days back, so cleanup has an old file to
        // delete. The test later asserts that the file is gone.
        File.WriteAllBytes(old, new byte[3 * 1024 * 1024]);
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));

        var (step, txt) = await RunFixes();

        // The summary joins each finished fix with "; ", so whole items can be matched exactly.
        var done = step.Summary.Split(new[] { "; " }, StringSplitOptions.None);
        Assert.Contains("SFC: reparou arquivos corrompidos", done);
        Assert.Contains("DISM: imagem do Windows reparada", done);
        Assert.Contains(done, d => d.StartsWith("Limpeza: ") && d.EndsWith(" MB liberados"));
        Assert.Contains("BitLocker desativado em C: (descriptografia em andamento)", done);
        Assert.Contains("Reset de rede aplicado", done);
        Assert.Contains("Drivers órfãos removidos", done);
        // Windows Update and the pagefile setting can't be reached here: neither is claimed as done.
        Assert.Contains("Windows Update: verificação de drivers com erro — verifique manualmente", done);
        Assert.Contains("Falha ao reativar pagefile gerenciado", txt);
        Assert.DoesNotContain("Pagefile gerenciado reativado (vale após reiniciar)", done);
        Assert.False(File.Exists(old));
        // Removing the orphan device empties the state file that listed it.
        Assert.Equal("", File.ReadAllText(Path.Combine(TestHost.State, "devices_disconnected")));
        Assert.DoesNotContain("[ERRO", txt);
        Assert.Contains("NOTA GERAL:", txt);

        // The second pass finds the repairs already made.
        var (again, _) = await RunFixes();
        Assert.Contains("SFC: Windows verificado", again.Summary);
        Assert.Contains("DISM: imagem íntegra", again.Summary);
        // Cleared here so the later runs and other tests don't see an encrypted C:.
        TestHost.SetState("bitlocker", null);

        // A /RestoreHealth that fails is not claimed as a repair.
        TestHost.SetState("dism_repairable", "");
        TestHost.SetState("dism_unrestorable", "");
        // The finally clears both DISM flags even if the assertion fails, so no other test
        // inherits them.
        try { Assert.Contains("DISM: reparo não concluído — verificar manualmente", (await RunFixes()).Step.Summary); }
        finally { TestHost.SetState("dism_repairable", null); TestHost.SetState("dism_unrestorable", null); }
    }

    [Fact]
    public async Task No_fix_step_throws_when_the_windows_programs_are_missing()
    {
        var path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(p => !p.EndsWith("stubs/bin"))));
        try
        {
            var (step, txt) = await RunFixes();
            foreach (var claim in new[] { "Reset de rede aplicado", "Drivers órfãos removidos", "TRIM executado em SSD", "HDD desfragmentado" })
                Assert.DoesNotContain(claim, step.Summary);
            Assert.Contains("SFC: resultado inconclusivo (timeout/falha) — verificar manualmente", step.Summary);
            Assert.Contains("DISM: inconclusivo — verificar manualmente", step.Summary);
            Assert.Contains("NOTA GERAL:", txt);
            Assert.DoesNotContain("[ERRO", txt);
            Assert.StartsWith("Não foi possível agendar: Falha ao executar schtasks.exe", await WindowsTweaks.ScheduleDailyAsync("09:00"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Daily_schedule_runs_this_exe_with_auto()
    {
        Assert.Equal("Agendado: diagnóstico diário às 09:00.", await WindowsTweaks.ScheduleDailyAsync("09:00"));
        var task = File.ReadAllText(Path.Combine(TestHost.State, "tasks", "DiagPC"));
        Assert.Contains($"Task To Run: \"{Application.ExecutablePath}\" --auto", task);
        Assert.Contains("Start Time: 09:00", task);
        // schtasks rejects 25:00, and its own error text is passed through after the prefix.
        Assert.Equal("Não foi possível agendar: ERROR: Invalid starttime value.", await WindowsTweaks.ScheduleDailyAsync("25:00"));
    }

    [Fact]
    public async Task Crash_persistence_and_windows_update_are_put_back_as_they_were()
    {
        // A value other than 0 and 1 shows that Disable puts back the earlier value and doesn't
        // just reset to a default.
        using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl"))
            k.SetValue("CrashDumpEnabled", 7, RegistryValueKind.DWord);
        var (ok, msg) = WindowsTweaks.EnableCrashPersistence();
        Assert.True(ok, msg);
        int Dump() { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl")!; return (int)k.GetValue("CrashDumpEnabled")!; }
        Assert.Equal(1, Dump());
        WindowsTweaks.DisableCrashPersistence();
        Assert.Equal(7, Dump());

        // Windows Update starts out disabled and stopped. Ensure switches it to demand start and
        // running, and Restore must return both parts.
        TestHost.SetState("svc_wuauserv", "DISABLED STOPPED");
        Assert.True(await WindowsTweaks.EnsureWindowsUpdateRunningAsync());
        Assert.Equal("DEMAND_START RUNNING", File.ReadAllText(Path.Combine(TestHost.State, "svc_wuauserv")).Trim());
        await WindowsTweaks.RestoreWindowsUpdateStateAsync();
        Assert.Equal("DISABLED STOPPED", File.ReadAllText(Path.Combine(TestHost.State, "svc_wuauserv")).Trim());
    }
}
