/*
 * Chooses a vendor update tool for the machine, installs it with winget, then runs it or tells the
 * user how to open it, and separately builds a GPU driver recommendation text. DetectManufacturer
 * reads WMI, PickTool maps the manufacturer string to a known vendor tool, and GenericHelpers adds
 * CPU or GPU vendor tools. InstallToolAsync and RunSilentUpdateAsync both take an OemTool and
 * return display text. RunSilentUpdateAsync switches on Vendor, so the Vendor strings set in
 * PickTool and GenericHelpers must match its case labels exactly. WMI, process and file search
 * failures are caught and become empty strings, null or message lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace DiagPC;

public static class OemDriverAssistant
{
    /// <summary>
    /// Vendor is the switch key in RunSilentUpdateAsync; an empty WingetId makes InstallToolAsync
    /// return a manual-install message instead of running winget.
    /// </summary>
    public record OemTool(string Vendor, string WingetId, string Descricao, bool HasSilentMode);

    /// <summary>
    /// Returns the trimmed manufacturer of the first Win32_ComputerSystem row; returns "" when the
    /// query throws or yields no rows, never null.
    /// </summary>
    public static string DetectManufacturer()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (ManagementObject o in s.Get())
                return (o["Manufacturer"]?.ToString() ?? "").Trim();
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Matching is by substring on lowercased text, tested in this order, so the first matching
    /// branch wins; e.g. "Dell Inc." gives the Dell tool. Returns null when nothing matches.
    /// </summary>
    public static OemTool? PickTool(string manufacturer)
    {
        var m = manufacturer.ToLowerInvariant();
        if (m.Contains("dell"))   return new OemTool("Dell",   "Dell.CommandUpdate.Universal",
                                                              "Dell Command | Update — drivers certificados Dell para o modelo exato", HasSilentMode: true);
        if (m.Contains("lenovo")) return new OemTool("Lenovo", "Lenovo.SystemUpdate",
                                                              "Lenovo System Update — drivers oficiais Lenovo/ThinkPad", HasSilentMode: true);
        if (m.Contains("hp") || m.Contains("hewlett")) return new OemTool("HP", "HP.ImageAssistant",
                                                              "HP Image Assistant — drivers e BIOS oficiais HP", HasSilentMode: true);
        if (m.Contains("msi") || m.Contains("micro-star")) return new OemTool("MSI", "MSI.MSICenter",
                                                              "MSI Center — drivers e firmware oficiais MSI", HasSilentMode: false);
        // The empty WingetId routes ASUS to the manual Microsoft Store message in
        // InstallToolAsync.
        if (m.Contains("asus") || m.Contains("asustek"))   return new OemTool("ASUS", "",
                                                              "MyASUS (instalar pela Microsoft Store)", HasSilentMode: false);
        // This ID has 12 characters and no dot, which InstallToolAsync treats as a Microsoft Store
        // ID and installs with --source msstore.
        if (m.Contains("samsung")) return new OemTool("Samsung", "9NQ3HDB99VBF",
                                                      "Samsung Update — drivers e firmwares oficiais Samsung", true);
        return null;
    }

    /// <summary>
    /// Adds at most one CPU vendor tool, with Intel tested before AMD, plus the NVIDIA tool when
    /// any detected GPU name contains NVIDIA; the list can be empty. The GPU check sits outside the
    /// try, so it runs even when the processor query fails.
    /// </summary>
    public static List<OemTool> GenericHelpers()
    {
        // Pro caso do fabricante não ser OEM grande, sugerir as ferramentas diretas do chip
        var helpers = new List<OemTool>();
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            // Only the first processor row's name is examined.
            var procName = s.Get().Cast<ManagementObject>().FirstOrDefault()?["Name"]?.ToString() ?? "";
            if (procName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                helpers.Add(new OemTool("Intel", "Intel.IntelDriverAndSupportAssistant",
                                        "Intel Driver & Support Assistant — drivers de chipset/Wi-Fi/BT/gráficos Intel", true));
            else if (procName.Contains("AMD", StringComparison.OrdinalIgnoreCase))
                helpers.Add(new OemTool("AMD", "AMD.Adrenalin",
                                        "AMD Software Adrenalin — drivers de chipset/GPU AMD", false));
        }
        catch { }

        if (WindowsTweaks.DetectGpus().Any(g => g.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)))
            helpers.Add(new OemTool("NVIDIA", "Nvidia.GeForceExperience",
                                    "GeForce Experience — atualiza o driver da GPU NVIDIA", false));

        return helpers;
    }

    /// <summary>
    /// Returns one indented status line. Success is inferred from phrases in the winget output
    /// text, not from an exit code.
    /// </summary>
    public static async Task<string> InstallToolAsync(OemTool tool)
    {
        if (string.IsNullOrEmpty(tool.WingetId))
            return $"  {tool.Vendor}: {tool.Descricao} — instalação manual necessária (Microsoft Store).";

        // IDs da Microsoft Store precisam de --source msstore
        bool isStoreApp = tool.WingetId.Length == 12 && !tool.WingetId.Contains('.');
        var storeFlag = isStoreApp ? "--source msstore" : "";

        // 300,000 ms allows winget up to five minutes.
        var r = await WindowsTweaks.RunProc("winget.exe",
                $"install {tool.WingetId} {storeFlag} --accept-package-agreements --accept-source-agreements --silent",
                timeoutMs: 300_000);

        // English and Portuguese phrases are both accepted. When both flags are true, "já
        // instalada" is shown because already is tested first in the message.
        bool ok = r.Contains("Successfully installed", StringComparison.OrdinalIgnoreCase)
               || r.Contains("instalado", StringComparison.OrdinalIgnoreCase);
        bool already = r.Contains("existing package", StringComparison.OrdinalIgnoreCase)
                    || r.Contains("já está instalado", StringComparison.OrdinalIgnoreCase)
                    || r.Contains("No applicable update", StringComparison.OrdinalIgnoreCase);

        if (ok || already) return $"  {tool.Descricao} — {(already ? "já instalada" : "instalada")}.";
        // The failure line carries the last three meaningful output lines, produced by TrimOutput.
        return $"  {tool.Vendor}: falha na instalação da ferramenta ({TrimOutput(r)})";
    }

    /// <summary>
    /// Returns multi-line text. Dell, HP and Lenovo have their command-line tools located with
    /// FindExe and run with 1,200,000 ms (20 minute) timeouts. Samsung is opened through explorer,
    /// and Intel, NVIDIA and AMD only get an instruction line. Any other vendor, including MSI and
    /// ASUS, falls to the default message. A missing executable adds a message and breaks out
    /// instead of throwing.
    /// </summary>
    public static async Task<string> RunSilentUpdateAsync(OemTool tool)
    {
        var sb = new System.Text.StringBuilder();

        switch (tool.Vendor)
        {
            case "Dell":
            {
                var exe = FindExe("Dell", "CommandUpdate", "dcu-cli.exe");
                if (exe == null) { sb.AppendLine("  dcu-cli.exe não encontrado — abra 'Dell Command Update' manualmente."); break; }
                sb.AppendLine("  Executando Dell Command Update silencioso (pode levar vários minutos)...");
                var r = await WindowsTweaks.RunProc(exe,
                    "/applyUpdates -updateType=bios,firmware,driver -silent -autoReboot=disable",
                    timeoutMs: 1_200_000);
                // Keeps at most the first 10 output lines that mention install, success or fail,
                // ignoring case.
                foreach (var line in r.Split('\n').Where(l => l.Contains("install", StringComparison.OrdinalIgnoreCase)
                                                           || l.Contains("success", StringComparison.OrdinalIgnoreCase)
                                                           || l.Contains("fail", StringComparison.OrdinalIgnoreCase)).Take(10))
                    sb.AppendLine("  " + line.Trim());
                break;
            }
            case "Samsung":
            {
                // Opening the shell:AppsFolder target through explorer launches the packaged app;
                // if Process.Start throws, the catch writes an instruction line instead, so this
                // case always ends with a message.
                try
                {
                    // Tenta lançar o Samsung Update
                    Process.Start(new ProcessStartInfo
                    {
                        FileName        = "explorer.exe",
                        Arguments       = "shell:AppsFolder\\SAMSUNGELECTRONICSCO.LTD.SamsungUpdate_3c1yjt4zspk6g!App",
                        UseShellExecute = true,
                    });
                    sb.AppendLine("  Samsung Update aberto — clique em 'Atualizar tudo' para instalar o driver de vídeo e BIOS oficiais homologados pela Samsung.");
                }
                catch
                {
                    sb.AppendLine("  Samsung Update instalado — abra pelo menu Iniciar para aplicar os drivers certificados.");
                }
                break;
            }
            case "HP":
            {
                // Looks in the SWSetup folder layout first and falls back to an HP vendor folder.
                var hpExe = FindExe("SWSetup", "HPImageAssistant", "HPImageAssistant.exe")
                         ?? FindExe("HP", "HPImageAssistant", "HPImageAssistant.exe");
                if (hpExe == null) { sb.AppendLine("  HPImageAssistant.exe não encontrado — abra 'HP Image Assistant' manualmente."); break; }
                sb.AppendLine("  Executando HP Image Assistant (drivers + BIOS)...");
                var r = await WindowsTweaks.RunProc(hpExe,
                    "/Operation:Analyze /Category:All /Silent /Action:Install",
                    timeoutMs: 1_200_000);
                // Only the last three meaningful lines of the tool's output are reported.
                sb.AppendLine("  " + TrimOutput(r));
                break;
            }
            case "Lenovo":
            {
                var lenovoExe = FindExe("Lenovo", "System Update", "tvsu.exe");
                if (lenovoExe == null) { sb.AppendLine("  tvsu.exe não encontrado — abra 'Lenovo System Update' manualmente."); break; }
                sb.AppendLine("  Executando Lenovo System Update silencioso (busca + instala drivers/BIOS)...");
                var r = await WindowsTweaks.RunProc(lenovoExe,
                    "/CM -search A -action INSTALL -includeall -nolicense -noreboot",
                    timeoutMs: 1_200_000);
                // Because any trimmed line longer than three characters passes the last clause,
                // this keeps the final 8 non-trivial output lines.
                foreach (var line in r.Split('\n').Where(l =>
                        l.Contains("install", StringComparison.OrdinalIgnoreCase)
                        || l.Contains("update", StringComparison.OrdinalIgnoreCase)
                        || l.Contains("success", StringComparison.OrdinalIgnoreCase)
                        || l.Contains("fail",  StringComparison.OrdinalIgnoreCase)
                        || l.Trim().Length > 3).TakeLast(8))
                    sb.AppendLine("  " + line.Trim());
                break;
            }
            case "Intel":
            {
                // Intel DSA — roda em background; informa o status
                var dsaExe = FindExe("Intel", "Driver and Support Assistant", "DSAService.exe");
                // The found path only changes the wording; DSAService.exe is not started here.
                if (dsaExe != null)
                    sb.AppendLine("  Intel DSA instalado — abra pelo ícone da bandeja e clique em atualizar (atualiza chipset, Wi-Fi, Bluetooth e gráficos Intel).");
                else
                    sb.AppendLine("  Intel DSA instalado — abra 'Intel Driver & Support Assistant' para concluir.");
                break;
            }
            case "NVIDIA":
                sb.AppendLine("  GeForce Experience instalado — abra e vá em 'Drivers' → 'Buscar atualizações'.");
                break;
            case "AMD":
                sb.AppendLine("  AMD Adrenalin instalado — abra e vá em 'Drivers e Software' → 'Verificar atualizações'.");
                break;
            default:
                sb.AppendLine($"  Ferramenta {tool.Vendor} instalada — abra-a para aplicar os drivers do modelo.");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Looks first for vendorDir\appDir\exe directly under Program Files, Program Files (x86) and
    /// C:\, in that order. Then it searches recursively for the file name under the vendor folder
    /// in the first two roots and returns the first hit. An exception during the recursive search
    /// ends the whole search with null.
    /// </summary>
    private static string? FindExe(string vendorDir, string appDir, string exe)
    {
        string[] drives =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "C:\\"
        };
        foreach (var drive in drives)
        {
            var path = Path.Combine(drive, vendorDir, appDir, exe);
            if (File.Exists(path)) return path;
        }
        // Busca ampla nos paths acima
        try
        {
            // Take(2) keeps the C:\ root out of the recursive search.
            foreach (var drive in drives.Take(2))
            {
                var vDir = Path.Combine(drive, vendorDir);
                if (!Directory.Exists(vDir)) continue;
                // Returns the first file the enumeration yields, whose order depends on the file
                // system.
                foreach (var f in Directory.EnumerateFiles(vDir, exe, SearchOption.AllDirectories))
                    return f;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Splits on '\n', trims each line (which also strips '\r'), drops lines of three characters or
    /// fewer and joins the last three with " | "; e.g. "a\nDone scanning\nInstalled 2\n" gives
    /// "Done scanning | Installed 2".
    /// </summary>
    private static string TrimOutput(string output)
    {
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 3);
        return string.Join(" | ", lines.TakeLast(3));
    }

    /// <summary>
    /// Builds a device line followed by recommendation lines. Manufacturer comes from
    /// DetectManufacturer, the model from a separate WMI query, and the GPU from the first video
    /// controller that has a non-empty name. tdrDetected only matters in the Samsung and Intel
    /// branch. Any unexpected exception becomes a message line, and the trailing newline is
    /// trimmed.
    /// </summary>
    public static string GetBestGpuDriverRecommendation(bool tdrDetected = false)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            var manufacturer = DetectManufacturer();

            string model = "";
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem");
                foreach (ManagementObject o in s.Get())
                {
                    // With several rows, the last row's model is kept.
                    model = (o["Model"]?.ToString() ?? "").Trim();
                }
            }
            catch { }

            string gpuName = "";
            string driverVer = "";
            string pnpId = "";
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Name, DriverVersion, PNPDeviceID FROM Win32_VideoController");
                foreach (ManagementObject o in s.Get())
                {
                    gpuName   = (o["Name"]?.ToString() ?? "").Trim();
                    driverVer = (o["DriverVersion"]?.ToString() ?? "").Trim();
                    pnpId     = (o["PNPDeviceID"]?.ToString() ?? "").Trim();
                    // Stops at the first controller with a name, so with an Intel adapter listed
                    // before an NVIDIA one, only Intel is considered; when no row has a name, the
                    // last row's version and ID remain.
                    if (!string.IsNullOrEmpty(gpuName)) break;
                }
            }
            catch { }

            sb.AppendLine($"Dispositivo: {gpuName} (versão atual: {driverVer}) | Fabricante do PC: {manufacturer} {model}");

            bool isSamsung = manufacturer.Contains("Samsung", StringComparison.OrdinalIgnoreCase);
            bool isDell    = manufacturer.Contains("Dell", StringComparison.OrdinalIgnoreCase);
            bool isLenovo  = manufacturer.Contains("Lenovo", StringComparison.OrdinalIgnoreCase);
            // Unlike PickTool, these tests match case-insensitively on the original text, which
            // gives the same result for these names.
            bool isHP      = manufacturer.Contains("HP", StringComparison.OrdinalIgnoreCase) || manufacturer.Contains("Hewlett", StringComparison.OrdinalIgnoreCase);

            // The branch order is Intel, then NVIDIA, then AMD or Radeon; within Intel, Samsung is
            // tested before Dell, Lenovo and HP.
            if (gpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            {
                if (isSamsung)
                {
                    sb.AppendLine("• Driver Indicado: Driver Oficial Certificado Samsung via 'Samsung Update' (App da Microsoft Store: 9NQ3HDB99VBF).");
                    // The warning appears when the current driver version starts with "32." or the
                    // caller reports a TDR, even if the version is different.
                    if (driverVer.StartsWith("32.") || tdrDetected)
                    {
                        sb.AppendLine("• Atenção: O driver atual (branch 32.x genérico Intel) possui instabilidades e TDR conhecidos sob carga pesada em gráficos integrados mobile Alder Lake.");
                        sb.AppendLine("• Alternativa estável recomendada: Intel WHQL branch 31.0.101.5590 ou o driver DCH fornecido pelo Samsung Update.");
                    }
                }
                else if (isDell)
                {
                    sb.AppendLine("• Driver Indicado: Pacote DCH homologado pela Dell para esta Service Tag via Dell Command | Update.");
                }
                else if (isLenovo)
                {
                    sb.AppendLine("• Driver Indicado: Pacote oficial Lenovo Vantage / Lenovo System Update.");
                }
                else if (isHP)
                {
                    sb.AppendLine("• Driver Indicado: Pacote homologado HP Image Assistant / HP Support Assistant.");
                }
                else
                {
                    sb.AppendLine("• Driver Indicado: Intel Arc & Iris Xe Graphics WHQL estável (branch 31.0.101.5590) ou atualização via Intel DSA.");
                }
            }
            else if (gpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("• Driver Indicado: NVIDIA Game Ready ou Studio Driver oficial WHQL compatível com a arquitetura via GeForce Experience.");
            }
            else if (gpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpuName.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("• Driver Indicado: AMD Software Adrenalin Edition WHQL certificado para o chipset.");
            }
            else
            {
                sb.AppendLine("• Driver Indicado: Utilize a ferramenta oficial do fabricante ou o Windows Update para drivers assinados WHQL.");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, after any lines already appended.
            sb.AppendLine("• Análise de driver: " + ex.Message);
        }
        return sb.ToString().TrimEnd();
    }
}
