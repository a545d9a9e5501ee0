/*
 * Starts the built DiagPC.exe under mono as a separate process with command-line flags, then
 * checks what it leaves behind: the last auto.log line, report files in ReportWriter.ReportDir,
 * the server's state through TestHost.Server, window titles read with xdotool and command lines
 * read from /proc. Run waits for the program to exit and requires exit code 0. Start is used alone
 * for programs that stay open, and each of those is killed in a finally block. Server counts are
 * taken before each run, so the assertions compare the change rather than absolute totals.
 */
using System.Diagnostics;

namespace DiagPC.Tests;

/// <summary>The program started as a user or the Task Scheduler starts it: `mono DiagPC.exe` with its flags.</summary>
public class ProgramTests
{
    /// <summary>
    /// The exe path is quoted so a path with spaces stays one mono argument. By default it runs
    /// DiagPC.exe from beside the test assembly. Both output streams are redirected so Run can read
    /// them.
    /// </summary>
    static Process Start(string args, string? exe = null) => Process.Start(new ProcessStartInfo("mono", $"\"{exe ?? Path.Combine(AppContext.BaseDirectory, "DiagPC.exe")}\" {args}")
    {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
    })!;

    static int Run(string args, string? exe = null)
    {
        using var p = Start(args, exe);
        // Both streams are read asynchronously before the wait, so a child that fills one pipe
        // cannot block while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        // 300_000 ms is five minutes. A hung program fails the test instead of stalling the suite.
        Assert.True(p.WaitForExit(300_000), "the program did not end");
        p.WaitForExit();
        // The failure message carries both captured streams, so a nonzero exit shows what the
        // program printed.
        Assert.True(p.ExitCode == 0, $"exit code {p.ExitCode}:\n{output.Result}\n{errors.Result}");
        return p.ExitCode;
    }

    /// <summary>
    /// Reread on every access, so it always gives the newest auto.log line.
    /// </summary>
    static string AutoLog => File.ReadAllLines(Path.Combine(ReportWriter.ReportDir, "auto.log")).Last();

    static void Until(Func<bool> ok, int seconds)
    {
        // Checks at most seconds × 10 times, 100 ms apart; for example, 60 seconds allows 600
        // checks. The final Assert then reports a condition that never came true.
        for (int i = 0; i < seconds * 10 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok());
    }

    /// <summary>
    /// Matches by prefix, so "crash_" counts every crash event kind.
    /// </summary>
    static int Logged(string evento) => TestHost.Server()["log"]!.AsArray().Count(e => ((string)e!["evento"]!).StartsWith(evento));

    static string[] WindowTitles()
    {
        // Lists the names of windows whose title matches "^DiagPC v", one per line.
        using var x = Process.Start(new ProcessStartInfo("xdotool", "search --name \"^DiagPC v\" getwindowname") { UseShellExecute = false, RedirectStandardOutput = true })!;
        return x.StandardOutput.ReadToEnd().Split('\n');
    }

    [Fact]
    public void Auto_runs_the_full_diagnosis_syncs_it_and_notifies_the_admin()
    {
        // Clears interrupted reports so --auto starts a fresh diagnosis instead of resuming one.
        MainFormTests.NoInterruptedRun();
        Directory.CreateDirectory(ReportWriter.ReportDir);
        // A guard file with both blocks set, which --reset-sensors must remove.
        File.WriteAllText(Path.Combine(ReportWriter.ReportDir, "sensor_guard.json"), "{\"Stage\":null,\"GpuBlocked\":true,\"LhmBlocked\":true}");
        int notices = TestHost.Server()["outbox"]!.AsArray().Count(m => (string)m!["tipo"]! == "admin");

        Assert.Equal(0, Run("--auto --safe --reset-sensors"));

        Assert.Contains("--auto concluído → ", AutoLog);
        // The auto.log line ends with "→ " followed by the report's txt path.
        var txt = File.ReadAllText(AutoLog.Split(new[] { "→ " }, StringSplitOptions.None)[1].Trim());
        Assert.Contains("Testes de estresse incluídos: SIM", txt);
        // --reset-sensors removed the guard and --safe kept the sensors from being probed (a probe writes it again).
        Assert.False(File.Exists(Path.Combine(ReportWriter.ReportDir, "sensor_guard.json")));
        // The [SESSAO:…] marker holds the key under which the server stores this report.
        var sessao = System.Text.RegularExpressions.Regex.Match(txt, @"\[SESSAO:(.+?)\]").Groups[1].Value;
        Assert.Equal("concluido", (string)TestHost.Server()["reports"]![sessao]!["status"]!);
        Assert.Equal(notices + 1, TestHost.Server()["outbox"]!.AsArray().Count(m => (string)m!["tipo"]! == "admin"));
        Assert.Contains("=== sessao v1.0.0.0 iniciada", File.ReadAllText(Path.Combine(ReportWriter.ReportDir, "crash.log")));

        // The next start finds the --auto session ended cleanly (no crash report) and shows the version in its title.
        int crashes = Logged("crash_"), starts = Logged("app_start");
        // --skip-update lets the window open without an update check.
        using (var window = Start("--skip-update"))
            try
            {
                Until(() => Logged("app_start") > starts, 60);
                Until(() => WindowTitles().Any(t => t.StartsWith("DiagPC v1.0.0 — ")), 10);
            }
            finally { window.Kill(); }
        Assert.Equal(crashes, Logged("crash_"));
    }

    [Fact]
    public void Auto_fix_resumes_the_interrupted_run_and_applies_the_fixes()
    {
        var path = TestHost.InterruptedRun();
        Assert.Equal(0, Run("--auto-fix"));
        // Skips the bracketed prefix and the space after it: IndexOf(']') + 2.
        Assert.Equal($"--auto-fix concluído → {path}", AutoLog.Substring(AutoLog.IndexOf(']') + 2));
        var txt = File.ReadAllText(path);
        Assert.StartsWith("[STATUS: CONCLUÍDO", txt);
        Assert.Contains("(mantido da sessão interrompida — já executada)", txt);
        Assert.Contains("CORREÇÕES APLICADAS", txt);
        Assert.Contains("[STEP_DONE:Correções automáticas]", txt);
    }

    [Fact]
    public void Resume_flag_continues_the_interrupted_run_when_the_window_opens()
    {
        var path = TestHost.InterruptedRun();
        // The program is expected to delete this copy when it starts.
        var oldCopy = Path.Combine(AppContext.BaseDirectory, "DiagPC (2).exe");   // left beside the exe by an earlier update
        File.Copy(Path.Combine(AppContext.BaseDirectory, "DiagPC.exe"), oldCopy, true);
        using var p = Start("--resume --skip-update");
        try { Until(() => File.ReadAllText(path).StartsWith("[STATUS: CONCLUÍDO"), 120); }
        finally { p.Kill(); }
        Assert.False(File.Exists(oldCopy));
        var txt = File.ReadAllText(path);
        Assert.Contains(">>> NOTA: CRÍTICO — Interrompida por travamento — principal suspeita", txt);
        Assert.Contains(TestHost.Server()["log"]!.AsArray(), e => (string)e!["evento"]! == "app_start" && ((string)e["detalhe"]!).EndsWith(" resume"));
    }

    [Fact]
    public void Update_found_at_start_is_applied_and_the_program_reopens()
    {
        MainFormTests.NoInterruptedRun();
        // Copies the whole build folder under HOME, so the update replaces that copy and not the
        // exe the other tests use.
        var app = Path.Combine(TestHost.Home, "app");
        Directory.CreateDirectory(app);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(app, Path.GetFileName(f)), true);
        var exe = Path.Combine(app, "DiagPC.exe");
        var update = Environment.GetEnvironmentVariable("DIAGPC_UPDATE_FILE")!;
        Directory.CreateDirectory(Path.GetDirectoryName(update)!);
        // The update the server offers is this exe itself.
        File.Copy(exe, update, true);
        int crashes = Logged("crash_"), starts = Logged("app_start");
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(TestHost.Home, "user temp")).FullName);   // a user name with a space
        try
        {
            Assert.Equal(0, Run("", exe));                          // the splash downloads, applies and exits
            // Waits until the exe at that path is larger than 10 MiB.
            Until(() => new FileInfo(exe).Length > 10 * 1024 * 1024, 30);
            Assert.Equal("9.9.9:1", File.ReadAllText(exe + ".updver"));
            // Finds the restarted program through its /proc command line.
            Until(() => Pids(exe + " --resume").Any(), 30);          // the updater's script starts it again
            // The session that exited for the update ended cleanly: the reopened one reports no crash.
            Until(() => Logged("app_start") > starts, 60);
            // Gives a late crash report time to reach the server before the count.
            Thread.Sleep(1000);
            Assert.Equal(crashes, Logged("crash_"));
        }
        finally
        {
            // Restores TMPDIR and removes the update so later checks find none, then kills every
            // process started from the copied exe.
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            File.Delete(update);
            foreach (var pid in Pids(exe)) try { Process.GetProcessById(pid).Kill(); } catch { }
        }
    }

    /// <summary>
    /// /proc entries with all-digit names are processes. cmdline separates arguments with NUL, so
    /// the bytes are joined with spaces before matching. A process that exits during the scan
    /// throws and is skipped.
    /// </summary>
    static IEnumerable<int> Pids(string commandLine) =>
        Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit)).Select(int.Parse)
            .Where(pid => { try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').Contains(commandLine); } catch { return false; } })
            .ToList();
}
