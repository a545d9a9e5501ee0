/*
 * Runs a fixed sequence of network probes and reduces them to a grade, a one-line summary and a
 * list of detail lines. Active non-loopback interfaces are listed first; if there are none, it
 * returns Ruim at once and runs no other probe. Otherwise it pings a gateway, resolves a name over
 * DNS, pings an external address and times a download, adding one detail line per step. The grade
 * depends only on DNS, the external ping and the download speed, so a gateway with no answer adds
 * a detail line but does not lower the grade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DiagPC;

public static class NetworkCheck
{
    public static async Task<(Grade Grade, string Resumo, List<string> Detalhes)> RunAsync()
    {
        var detail = new List<string>();
        var sb = new System.Text.StringBuilder();

        // 1. Interfaces ativas
        var nics = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up
                     && i.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();

        if (nics.Count == 0)
        {
            detail.Add("Nenhuma interface de rede ativa — desconectado.");
            return (Grade.Ruim, "Sem conexão", detail);
        }

        foreach (var nic in nics)
        {
            // Only the first IPv4 unicast address is shown, so an interface with only IPv6
            // addresses shows "n/a".
            var ip = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            var gwIp = nic.GetIPProperties().GatewayAddresses.FirstOrDefault();
            detail.Add($"Interface: {nic.Name} | {nic.NetworkInterfaceType} | IP {ip?.Address?.ToString() ?? "n/a"} | GW {gwIp?.Address?.ToString() ?? "n/a"}");
        }

        // 2. Gateway ping
        var gw = nics.SelectMany(i => i.GetIPProperties().GatewayAddresses).FirstOrDefault()?.Address;
        // The gateway pinged is the first one found across all active interfaces, in enumeration
        // order; when no interface has a gateway, this step and its detail line are skipped.
        if (gw != null)
        {
            var gwOk = Ping(DiagPcApi.LocalHost(gw.ToString()), 1000);
            detail.Add($"Gateway ({gw}): {(gwOk ? "ok" : "sem resposta")}");
            if (!gwOk) sb.Append("Sem gateway — cabo/WiFi? ");
        }

        // 3. DNS
        var dnsOk = false;
        // Any exception from resolution counts as a DNS failure; the returned addresses themselves
        // are not checked.
        try { System.Net.Dns.GetHostAddresses(DiagPcApi.LocalHost("google.com")); dnsOk = true; }
        catch { detail.Add("DNS: falha ao resolver google.com"); }
        if (dnsOk) detail.Add("DNS: ok");

        // 4. Ping externo
        var extOk = Ping(DiagPcApi.LocalHost("8.8.8.8"), 1500);
        detail.Add($"Internet (8.8.8.8): {(extOk ? "ok" : "sem resposta")}");

        // 5. Teste de velocidade de download
        var dlSpeed = await DownloadSpeedTest();
        // A speed of 0 means the test failed or measured nothing, so it is shown as unavailable
        // rather than as 0 Mbps.
        detail.Add($"Download: {(dlSpeed > 0 ? dlSpeed + " Mbps" : "indisponível")}");
        if (dlSpeed > 0 && dlSpeed < 10) sb.Append("Download lento (<10 Mbps). ");

        // A DNS or external ping failure gives Ruim; otherwise a measured speed under 10 Mbps
        // (e.g. 4.2) gives Medio. A failed speed test (0) still gives Bom.
        var grade = (!dnsOk || !extOk) ? Grade.Ruim
                  : (dlSpeed > 0 && dlSpeed < 10) ? Grade.Medio
                  : Grade.Bom;
        // The summary formats speed with F0, so 54.7 shows as "55 Mbps", while the detail line
        // shows the unrounded double.
        var resumo = (!dnsOk || !extOk) ? "Problema de rede detectado"
                   : "Rede ok" + (dlSpeed > 0 ? $" — {dlSpeed:F0} Mbps" : "");

        return (grade, resumo, detail);
    }

    // Baixa até 10 MB de arquivo de teste e mede a velocidade de download em Mbps
    private static async Task<double> DownloadSpeedTest()
    {
        const string url = "https://speedtest.example/downloads/speedtest.bin";
        const int maxBytes = 10 * 1024 * 1024;
        const int timeoutMs = 15000;
        const int maxElapsedMs = 10000;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutMs / 1000.0) };
            // The stopwatch starts before the request, so the measured time includes connection
            // and header latency, not only body transfer.
            var sw = Stopwatch.StartNew();
            using var resp = await http.GetAsync(DiagPcApi.LocalUrl(url), HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            using var stream = await resp.Content.ReadAsStreamAsync();
            var buffer = new byte[81920];
            long total = 0;
            int read;
            // The loop checks the byte and time limits before each read, so it stops at 10 MB, 10
            // s or end of stream; the last buffer can push the total up to 81,920 bytes past the
            // cap.
            while (total < maxBytes && sw.ElapsedMilliseconds < maxElapsedMs
                   && (read = await stream.ReadAsync(buffer)) > 0)
            {
                total += read;
            }
            sw.Stop();
            // Zero elapsed milliseconds would divide by zero, so that case and an empty body both
            // return 0.
            if (total == 0 || sw.ElapsedMilliseconds == 0) return 0;
            // Bits divided by seconds divided by one million: 10,485,760 bytes in 4,000 ms gives
            // 83,886,080 bits / 4 s ≈ 20.97 Mbps.
            return (total * 8.0) / (sw.ElapsedMilliseconds / 1000.0) / 1_000_000.0;
        }
        catch { return 0; }
    }

    private static bool Ping(string host, int timeout)
    {
        // Only IPStatus.Success counts as reachable; any exception, such as an unresolvable host,
        // also yields false.
        try { using var ping = new Ping(); return ping.Send(host, timeout).Status == IPStatus.Success; }
        catch { return false; }
    }
}
