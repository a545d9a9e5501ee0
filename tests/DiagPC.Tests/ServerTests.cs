/*
 * Calls DiagPcApi, DriverBackup, DriverLibraryInstaller, Updater and Program's crash reporting
 * against the technician's server, and checks both the return values and the server's stored state
 * read through TestHost.Server. Private static members are reached by reflection with
 * TestHost.CallStatic. The update test relies on the file named by DIAGPC_UPDATE_FILE, which is
 * created and deleted inside that test.
 */
using System.Text.Json.Nodes;

namespace DiagPC.Tests;

/// <summary>The program's calls to the technician's server (the stand-in started by test.sh).</summary>
public class ServerTests
{
    [Fact]
    public async Task Login_balance_credits_and_logout_on_an_invalid_token()
    {
        // Six hex characters from a new Guid give each run a contact that was never registered
        // before.
        var contato = "tecnico" + Guid.NewGuid().ToString("N")[..6] + "@oficina.com";
        var (token, gratis, _) = await DiagPcApi.LoginAsync(contato, "4321", cadastrar: true);
        // A wrong PIN raises a plain Exception carrying this exact message.
        var ex = await Assert.ThrowsAsync<Exception>(() => DiagPcApi.LoginAsync(contato, "0000", false));
        Assert.Equal("Contato ou PIN incorreto.", ex.Message);
        Assert.Equal(token.Length, (await DiagPcApi.LoginAsync(contato, "4321", false)).token.Length);

        Assert.Equal((gratis, 0, contato), await DiagPcApi.BalanceAsync(token));
        // Each use lowers the balance by one; for example, gratis = 3 gives 2, 1, then 0.
        for (int i = gratis; i > 0; i--)
            Assert.Equal(i - 1, (await DiagPcApi.UseAsync(token)).info1);
        // With the balance at zero the next use is refused. A token the server does not know
        // raises SessionExpiredException.
        await Assert.ThrowsAsync<NoCreditsException>(() => DiagPcApi.UseAsync(token));
        await Assert.ThrowsAsync<SessionExpiredException>(() => DiagPcApi.BalanceAsync("token-de-outro-cadastro"));
    }

    [Fact]
    public async Task Report_sync_is_stored_by_session_and_follows_the_run()
    {
        // Begin and Step leave the report in progress, which the server stores as "andamento".
        var w = new ReportWriter { Pedido = "OS-77" };
        w.Begin("Diagnóstico completo");
        w.Step("1/12 — Sistema e saúde dos discos (SMART)");
        await DiagPcApi.SyncReportFinalAsync("", w);
        var stored = TestHost.Server()["reports"]![w.Sessao]!;
        Assert.Equal("andamento", (string)stored["status"]!);
        Assert.Equal("OS-77", (string)stored["pedido"]!);
        Assert.Contains("[SESSAO:" + w.Sessao + "]", (string)stored["conteudo"]!);

        // The second sync after Complete replaces the entry under the same Sessao.
        w.Complete();
        await DiagPcApi.SyncReportFinalAsync("", w);
        Assert.True(DiagPcApi.SyncOk);
        stored = TestHost.Server()["reports"]![w.Sessao]!;
        Assert.Equal("concluido", (string)stored["status"]!);
        Assert.Contains("DIAGNÓSTICO CONCLUÍDO", (string)stored["conteudo"]!);
    }

    [Fact]
    public async Task Drivers_backed_up_here_are_found_and_downloaded_from_the_library()
    {
        // The stamp is deleted so BackupAsync does not skip the backup.
        var stamp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagPC", "driver_backup.stamp");
        File.Delete(stamp);
        var log = await DriverBackup.BackupAsync("", null);
        Assert.Contains("Backup concluído:", log);

        // Hardware ids are listed from most to least specific, with the "Net" class.
        var found = (JsonObject)(await (Task<JsonObject?>)TestHost.CallStatic(typeof(DriverLibraryInstaller), "LookupAsync",
            "", new List<string> { "PCI\\VEN_10EC&DEV_8168&SUBSYS_1", "PCI\\VEN_10EC&DEV_8168" }, "Net")!)!;
        var best = found["drivers"]![0]!;
        Assert.Equal("Realtek_PCIe_GbE_Family_Controller.inf", (string)best["inf"]!);
        Assert.Equal("Realtek", (string)best["provider"]!);                         // %Mfg% from [Strings]
        Assert.True((bool)best["disponivel"]!);

        var dest = Path.Combine(Path.GetTempPath(), "drvdown");
        Directory.CreateDirectory(dest);
        // Downloads by id and file name. Exactly one .inf must end up under dest.
        Assert.True(await (Task<bool>)TestHost.CallStatic(typeof(DriverLibraryInstaller), "DownloadAsync",
            "", (int)best["id"]!, (string)best["arquivo"]!, dest)!);
        Assert.Single(Directory.GetFiles(dest, "*.inf", SearchOption.AllDirectories));

        // More new packages than one run sends (250): the rest go in the next run.
        var store = Path.Combine(TestHost.State, "driverstore");
        // Clones the oem1.inf package 251 times with distinct hex device ids; for example, i = 10
        // gives DEV_000A.
        var inf = File.ReadAllText(Directory.GetFiles(Path.Combine(store, "oem1.inf"), "*.inf")[0]);
        for (int i = 0; i < 251; i++)
        {
            var pkg = Directory.CreateDirectory(Path.Combine(store, $"ext{i}.inf")).FullName;
            File.WriteAllText(Path.Combine(pkg, $"Drv{i}.inf"), inf.Replace("DEV_8168", $"DEV_{i:X4}"));
        }
        try
        {
            File.Delete(stamp);
            Assert.Contains("250 pacote(s) enviados", await DriverBackup.BackupAsync("", null));
            // No stamp is written while packages are still unsent, so the next backup runs and
            // sends the one left.
            Assert.False(File.Exists(stamp));
            Assert.Contains("1 pacote(s) enviados", await DriverBackup.BackupAsync("", null));
        }
        finally { foreach (var d in Directory.GetDirectories(store, "ext*")) Directory.Delete(d, true); }
    }

    [Fact]
    public async Task Update_found_on_the_server_and_bad_downloads_refused()
    {
        var file = Environment.GetEnvironmentVariable("DIAGPC_UPDATE_FILE")!;
        // With no update file present, no update is offered.
        Assert.Null(await Updater.CheckForUpdateAsync());
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try
        {
            File.WriteAllText(file, "not an executable");
            var url = await Updater.CheckForUpdateAsync();
            Assert.EndsWith("/updates/DiagPC.exe", url);
            // This content is under 10 MiB.
            Assert.False(await Updater.DownloadAndApplyAsync(url!, false));          // under 10 MiB
            File.WriteAllBytes(file, new byte[11 * 1024 * 1024]);
            // 11 MiB of zeros passes the size check but has no MZ header.
            Assert.False(await Updater.DownloadAndApplyAsync(url!, false));          // no MZ header
            Assert.False(File.Exists(Application.ExecutablePath + ".new"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Crash_evidence_reports_the_previous_session_only()
    {
        var crashLog = Path.Combine(ReportWriter.ReportDir, "crash.log");
        var marker = crashLog + ".enviado";
        // Writes crash.log, then runs Program's private EnviarEvidenciaCrash on it.
        void Send(string log) { File.WriteAllText(crashLog, log); TestHost.CallStatic(typeof(Program), "EnviarEvidenciaCrash"); }
        const string now = "[13/12/2026 10:00] === sessao v1.0.0.0 iniciada pid=200 ===\n";
        File.Delete(marker);

        // The previous session ended with saida_limpa, so nothing is reported and no .enviado
        // marker is written.
        Send("[12/12/2026 09:00] === sessao v1.0.0.0 iniciada pid=100 ===\n[12/12/2026 09:30] saida_limpa\n" + now);
        Assert.False(File.Exists(marker));

        // Killed program sessions of other tests may have sent theirs already: wait for this one.
        int Sent() => TestHost.Server()["log"]!.AsArray().Count(e => (string)e!["evento"]! == "crash_morte_subita");
        int before = Sent();
        // A previous session without saida_limpa is reported, and the marker is written.
        Send("[12/12/2026 09:00] === sessao v1.0.0.0 iniciada pid=101 ===\n" + now);
        Assert.True(File.Exists(marker));
        // Polls for up to five seconds.
        for (int i = 0; i < 50 && Sent() == before; i++)
            await Task.Delay(100);
        var sent = TestHost.Server()["log"]!.AsArray().Last(e => (string)e!["evento"]! == "crash_morte_subita")!;
        // Only the previous session's block is sent, not the current one's.
        Assert.Contains("pid=101", (string)sent["detalhe"]!);
        Assert.DoesNotContain("pid=200", (string)sent["detalhe"]!);
        File.Delete(crashLog);
    }
}
