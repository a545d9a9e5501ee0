/*
 * Checks ProgramInstaller's three install paths against fake machine state: a winget install, a
 * setup from the local kit folder, and a Windows feature. It also checks DriverRollback putting a
 * backed-up driver back. Progress messages are collected through the callback, so each test can
 * see which path ran.
 */
namespace DiagPC.Tests;

/// <summary>The Apps window's installer (ProgramInstaller) and the driver rollback behind its button.</summary>
public class InstallerTests
{
    /// <summary>
    /// Single throws unless exactly one catalogue entry has the id, so a renamed or duplicated id
    /// fails here.
    /// </summary>
    static ProgramInstaller.AppItem App(string id) => ProgramInstaller.Catalogo.Single(a => a.Id == id);

    static async Task<(string Result, List<string> Progress)> Install(ProgramInstaller.AppItem app)
    {
        var progress = new List<string>();
        var result = await ProgramInstaller.InstallAsync(app, progress.Add);
        return (result, progress);
    }

    [Fact]
    public async Task Installs_from_winget_the_local_kit_and_windows_features()
    {
        var zip = App("7zip");
        Assert.False(ProgramInstaller.IsInstalled(zip));
        var (r, p) = await Install(zip);
        Assert.Equal("7-Zip: instalado", r);
        Assert.Contains(p, m => m.Contains("winget"));
        Assert.True(ProgramInstaller.IsInstalled(zip));
        // Installing an app that is already present again reports that it was there before, rather
        // than a fresh install.
        Assert.Equal("7-Zip: instalado (já estava)", (await Install(zip)).Result);
        Assert.NotEmpty(Directory.GetFiles(ProgramInstaller.InstallLogDir, "7zip_*.log"));

        // The kit comes first even for an app that winget also has.
        var chrome = App("chrome");
        var kit = Path.Combine(AppContext.BaseDirectory, "kit", "programas");
        Directory.CreateDirectory(kit);
        try
        {
            var setup = Path.Combine(kit, "chrome.exe");
            // The fake setup is a shell script. It exits with 2 unless called with /S, then writes
            // the uninstall registry entry that makes IsInstalled see Chrome. The chmod below
            // makes it executable.
            File.WriteAllText(setup, "#!/bin/bash\n[ \"$1\" = /S ] || exit 2\n. _state.sh\n" +
                "reg_set 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Chrome' DisplayName 'Google Chrome'\n");
            System.Diagnostics.Process.Start("chmod", $"+x \"{setup}\"")!.WaitForExit();
            Assert.True(ProgramInstaller.KitDisponivel());
            Assert.Equal(setup, ProgramInstaller.ResolveLocalPath(chrome));
            Assert.False(ProgramInstaller.IsInstalled(chrome));
            (r, p) = await Install(chrome);
            Assert.Equal("Google Chrome: instalado", r);
            // The first progress line shows that the kit path ran, and no line mentions winget.
            Assert.StartsWith("Kit local: copiando", p[0]);
            Assert.DoesNotContain(p, m => m.Contains("winget"));
            Assert.True(ProgramInstaller.IsInstalled(chrome));
        }
        finally { Directory.Delete(Path.Combine(AppContext.BaseDirectory, "kit"), true); }

        var netfx3 = App("netfx3");
        Assert.False(ProgramInstaller.IsInstalled(netfx3));
        Assert.Equal(".NET Framework 3.5: ativado com sucesso", (await Install(netfx3)).Result);
        Assert.Contains("NetFx3", File.ReadAllText(Path.Combine(TestHost.State, "features")));
        Assert.True(ProgramInstaller.IsInstalled(netfx3));
    }

    [Fact]
    public async Task Rollback_lists_the_driver_install_and_puts_the_old_driver_back()
    {
        // The backup folder holds the old driver's .inf and .sys. The .inf declares the Display
        // class and the older version that Before names.
        var backup = Path.Combine(ReportWriter.ReportDir, "driver_backup", "20260101_000000_oem2");
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(backup, "video_antigo.inf"), "[Version]\nClass=Display\nDriverVer=01/01/2020,26.20.100.7000\n");
        File.WriteAllText(Path.Combine(backup, "video_antigo.sys"), "MZ");
        var entry = new DriverRollback.MapEntry
        {
            When = DateTime.Now, PnpId = "PCI\\VEN_8086&DEV_9BC4\\3&11583659&0&10", DeviceName = "Intel UHD Graphics", Class = "Display",
            Before = new("oem9.inf", "26.20.100.7000", "01/01/2020", "Intel"), After = new("oem2.inf", "27.20.100.9316", "03/04/2021", "Intel"),
            BackupDir = backup, Source = "biblioteca",
        };
        DriverRollback.Record(entry);
        // The test expects the entry it just recorded at index 0 of the list.
        var listed = DriverRollback.ListEntries()[0];
        Assert.Equal(entry.PnpId, listed.PnpId);

        var log = await DriverRollback.RollbackAsync(listed);
        Assert.Contains("Removendo driver novo (oem2.inf v27.20.100.9316)", log);
        Assert.DoesNotContain("NÃO foi publicado", log);
        // After the rollback, the fake driver store must no longer hold Intel_UHD_Graphics.inf and
        // must hold the backed-up video_antigo.inf.
        var store = Path.Combine(TestHost.State, "driverstore");
        var infs = Directory.GetFiles(store, "*.inf", SearchOption.AllDirectories).Select(Path.GetFileName).ToList();
        Assert.DoesNotContain("Intel_UHD_Graphics.inf", infs);
        Assert.Contains("video_antigo.inf", infs);
    }
}
