using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DiagPC;

/// <summary>
/// Benchmark de escrita/leitura do disco. Começa com mbTotal; se depois de 128 MB a escrita
/// estiver acima de 400 MB/s (cache absorvendo tudo), aumenta o alvo para até maxMbTotal
/// (mínimo 512 MB). A leitura usa NoBuffering para não medir o cache do Windows.
/// </summary>
public static class DiskBench
{
    /// <summary>FILE_FLAG_NO_BUFFERING do Win32 — não tem nome no enum FileOptions.</summary>
    private const FileOptions NoBuffering = (FileOptions)0x20000000;

    public static async Task<(double writeMbs, double readMbs)> RunAsync(char drive, int mbTotal,
        long maxMbTotal, Action<string, double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine($"{drive}:\\", "Windows", "Temp");
        if (!Directory.Exists(dir)) dir = $"{drive}:\\"; // pen drive às vezes não tem Windows\Temp
        var path = Path.Combine(dir, "diagpc_bench.tmp");
        var buf = new byte[4 * 1024 * 1024];
        new Random(1).NextBytes(buf);
        var sw = new Stopwatch();
        double writeMbs, readMbs;
        try
        {
            // --- Escrita
            long total = 0;
            long meta = mbTotal * 1048576L;
            long longTarget = Math.Min(Math.Max(meta, 512L * 1048576L), maxMbTotal * 1048576L);
            sw.Restart();
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                             buf.Length, FileOptions.WriteThrough))
            {
                while (total < meta)
                {
                    ct.ThrowIfCancellationRequested();
                    await fs.WriteAsync(buf, ct);
                    total += buf.Length;
                    if (total >= 128L * 1048576L && meta < longTarget)
                    {
                        // escrita rápida demais = cache absorvendo; mede com um arquivo maior
                        if (total / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds) > 400)
                            meta = longTarget;
                    }
                    if (total % (64L * 1048576L) == 0)
                        progress?.Invoke("escrita", total / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds));
                }
                await fs.FlushAsync(ct);
            }
            writeMbs = total / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);

            // --- Leitura (sem cache do Windows)
            sw.Restart();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                             buf.Length, FileOptions.Asynchronous | NoBuffering))
            {
                long lido = 0;
                int n;
                while ((n = await fs.ReadAsync(buf, ct)) > 0)
                {
                    lido += n;
                    if (lido % (64L * 1048576L) == 0)
                        progress?.Invoke("leitura", lido / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds));
                }
                total = lido;
            }
            readMbs = total / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
        return (writeMbs, readMbs);
    }
}
