/*
 * Fills a shared SystemHealth object from the current process token, the tick count and several
 * WMI namespaces. Each WMI block sits in its own try with an empty catch, so a missing namespace
 * or class leaves only that block's fields unchanged; only the OS block sets a fallback text. The
 * order matters: the failure-prediction query runs only when the Storage query left SmartOk null.
 */
using System.Management;
using System.Security.Principal;

namespace DiagPC;

/// <summary>Coleta SMART de disco, bateria, admin e antivírus via WMI.</summary>
public static class SmartChecker
{
    /// <summary>
    /// Writes directly into the given health object; IsElevated reflects the current token, so a
    /// non-elevated process run by an administrator under UAC reports false.
    /// </summary>
    public static void Fill(SystemHealth health)
    {
        // Admin
        health.IsElevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        // Integer division truncates: 5,399,999 ms of uptime gives 1 hour.
        health.UptimeHours = Environment.TickCount64 / 3_600_000;

        // OS
        try
        {
            using var os = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
            // Only the first Win32_OperatingSystem instance is used, formatted as "Caption (build
            // N)".
            var o = os.Get().Cast<ManagementObject>().FirstOrDefault();
            if (o != null) health.OsInfo = $"{o["Caption"]} (build {o["BuildNumber"]})";
        }
        catch { health.OsInfo = "Windows"; }

        // Disks (root/Microsoft/Windows/Storage)
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            // Connecting explicitly makes a missing Storage namespace throw here, inside the try.
            scope.Connect();
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FriendlyName, MediaType, HealthStatus, Size FROM MSFT_PhysicalDisk"));
            // Remembers a warning so a healthy disk listed after it cannot set SmartOk back to
            // true.
            bool alerta = false;
            foreach (ManagementBaseObject d in s.Get())
            {
                int healthStatus = Convert.ToInt32(d["HealthStatus"]);
                string name = d["FriendlyName"]?.ToString() ?? "Disco";
                // Size is in bytes, shown in decimal gigabytes: 500,107,862,016 bytes prints as
                // "500 GB".
                double sizeGb = Convert.ToDouble(d["Size"] ?? 0) / 1e9;
                string status = healthStatus switch { 0 => "Saudável", 1 => "Alerta", 2 => "Falha", _ => "?" };
                // Every disk is listed whatever its status; unknown codes show "?".
                health.DiskHealth.Add($"{name} ({sizeGb:F0} GB): {status}");
                // A failing disk (2) forces false and nothing resets it. A warning (1) turns true
                // back to null and keeps it there. Healthy (0) only sets true while the result is
                // still null and no disk warned, whatever the order of the disks.
                if (healthStatus == 2) health.SmartOk = false;
                else if (healthStatus == 1 && health.SmartOk != false) { health.SmartOk = null; alerta = true; }
                else if (healthStatus == 0 && health.SmartOk is null && !alerta) health.SmartOk = true;
            }
        }
        catch { }

        // SMART via PredictFailure fallback
        if (health.SmartOk is null)
        {
            // Reached when no disk was listed, the query failed, or some disk only warned; a
            // warning can therefore still end as true here.
            try
            {
                var scope = new ManagementScope(@"\\.\root\wmi");
                scope.Connect();
                using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT PredictFailure, InstanceName FROM MSStorageDriver_FailurePredictStatus"));
                bool any = false, fail = false;
                foreach (ManagementBaseObject d in s.Get())
                {
                    any = true;
                    // One drive predicting failure is enough to make the result false.
                    if (Convert.ToBoolean(d["PredictFailure"])) fail = true;
                }
                // With no instances returned, SmartOk stays null.
                if (any) health.SmartOk = !fail;
            }
            catch { }
        }

        // Notebook + battery
        try
        {
            using var s = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            foreach (ManagementBaseObject d in s.Get())
            {
                var types = (ushort[])d["ChassisTypes"];
                // Matches the listed SMBIOS chassis type codes; with several enclosures, the last
                // one decides.
                health.IsNotebook = types != null && types.Any(t => t is 8 or 9 or 10 or 11 or 14);
            }
        }
        catch { }

        try
        {
            var scope = new ManagementScope(@"\\.\root\wmi");
            scope.Connect();
            // Capacities are summed across all batteries, so the percentage is a ratio of totals.
            double design = 0, full = 0;
            using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DesignedCapacity FROM BatteryStaticData")))
                foreach (ManagementBaseObject d in s.Get()) design += Convert.ToDouble(d["DesignedCapacity"] ?? 0);
            using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")))
                foreach (ManagementBaseObject d in s.Get()) full += Convert.ToDouble(d["FullChargedCapacity"] ?? 0);
            // Desktops and machines without battery data report zero, so the battery fields stay
            // untouched.
            if (design > 0 && full > 0)
            {
                // Design 50,000 and full 42,000 give 84% and "(42/50 Wh)", since the values are
                // divided by 1000 for the text.
                health.BatteryHealthPercent = full / design * 100;
                health.BatterySummary = $"Bateria: {health.BatteryHealthPercent:F0}% da capacidade original " +
                                        $"({full / 1000:F0}/{design / 1000:F0} Wh)";
            }
        }
        catch { }

        // Antivírus
        try
        {
            var scope = new ManagementScope(@"\\.\root\SecurityCenter2");
            scope.Connect();
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT displayName, productState FROM AntiVirusProduct"));
            foreach (ManagementBaseObject d in s.Get())
            {
                string name = d["displayName"]?.ToString() ?? "";
                // Only non-blank display names are collected; productState is read in the query
                // but not checked.
                if (!string.IsNullOrWhiteSpace(name)) health.AntivirusProducts.Add(name);
            }
        }
        catch { }
    }
}
