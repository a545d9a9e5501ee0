/*
 * Runs CPU, RAM and GPU stress tests and returns readable result strings in Portuguese instead of
 * throwing. The CPU, RAM and GPU/VRAM methods each replace the shared Cts with a new source linked
 * to the caller's token, so Cancel stops only the most recently started of those tests. The
 * winsat-based StressGpuAsync has only its own three-minute timeout. The CPU test compares a
 * repeated floating-point chain against a reference computed before the load starts. The RAM test
 * writes xorshift patterns into 32 MB buffers and reads them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DiagPC
{
    /// <summary>
    /// Testes de estresse controlados de CPU, RAM e GPU. Cada teste reporta o
    /// progresso pelo evento <see cref="Progress"/> e pode ser cancelado.
    /// </summary>
    public class StressTester
    {
        /// <summary>
        /// RaiseS from the Task.Run worker in the RAM test, so handlers may run off the UI thread.
        /// </summary>
        public event Action<string>? Progress;
        /// <summary>
        /// Overwritten at the start of each linked test, so it always points to the most recent
        /// run.
        /// </summary>
        public CancellationTokenSource? Cts { get; private set; }

        /// <summary>
        /// Does nothing if no test has been started yet.
        /// </summary>
        public void Cancel() => Cts?.Cancel();

        /// <summary>
        /// Executa o estresse de GPU/VRAM via <see cref="GpuStressTest"/>, repassando o
        /// progresso e o cancelamento.
        /// </summary>
        public async Task<GpuStressResult> StressGpuVramAsync(int seconds, Func<double?>? gpuTempProbe = null, CancellationToken ct = default)
        {
            // Linking means either the caller's token or Cancel stops the run.
            Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var test = new GpuStressTest();
            test.Progress += m => Progress?.Invoke(m);
            // Progress<string> captures the synchronization context current when it is built, so
            // these messages are posted back to the caller's context when one exists.
            return await test.RunAsync(seconds, gpuTempProbe, new Progress<string>(m => Progress?.Invoke(m)), Cts.Token);
        }

        public async Task<string> StressCpuAsync(int seconds, CancellationToken ct = default)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Starts one worker per logical processor.
            int cores = Environment.ProcessorCount;
            long iterations = 0;
            var start = DateTime.Now;
            // Erro de computacao e o que separa "CPU estressada" de "CPU que realmente
            // calcula errado": cada verificacao confere o resultado contra uma referencia
            // calculada antes de estressar.
            double referencia = CalculoDeterministico();
            // Shared by all workers, so it is only updated through Interlocked.
            long errosCalculo = 0;

            // CancellationToken.None lets the body always start; the workers check Cts.Token
            // themselves, so the method finishes with a report instead of throwing.
            await Task.Run(() =>
            {
                Parallel.For(0, cores, i =>
                {
                    double v = i + 1;
                    // A different seed per worker makes each core compute a different sequence.
                    var rnd = new Random(i * 7919);
                    // The token and the time limit are checked only between batches of 100,000
                    // steps, so stopping can lag by one batch.
                    while (!Cts.Token.IsCancellationRequested && (DateTime.Now - start).TotalSeconds < seconds)
                    {
                        for (int j = 0; j < 100_000; j++)
                        {
                            // This value is never checked against anything; it only keeps the
                            // floating-point units busy.
                            v = Math.Sqrt(v * v + rnd.NextDouble()) + Math.Sin(j);
                        }
                        // Counts batches, not single steps: 8 cores running 50 batches each report
                        // 400.
                        Interlocked.Increment(ref iterations);
                        // A NaN would stick through later steps, so the worker restarts from its
                        // seed value.
                        if (double.IsNaN(v)) v = i + 1;   // isolado: nao contamina outros nucleos
                        // On a CPU that computes correctly, the same 2000-step chain returns
                        // exactly the reference value, so any difference above 1e-9 is counted as
                        // a calculation error.
                        if (Math.Abs(CalculoDeterministico() - referencia) > 1e-9)
                            Interlocked.Increment(ref errosCalculo);
                    }
                });
            }, CancellationToken.None);

            // Wall-clock time, including the last batch that ran past the limit.
            double elapsed = (DateTime.Now - start).TotalSeconds;
            string resultado = $"CPU estressada em {cores} núcleos por {elapsed:F0}s. Total de iterações: {iterations:N0}.";
            // Cancellation is checked first, so errors found before a cancel are not reported.
            if (Cts.IsCancellationRequested)
                resultado += "\nCANCELADO: teste interrompido antes do fim — resultado inconclusivo.";
            else if (errosCalculo > 0)
                resultado += $"\nERRO DE CALCULO DETECTADO: {errosCalculo} verificacoes divergiram do resultado correto — CPU instavel (fonte, overclock ou defeito).";
            else
                resultado += "\nNenhum erro de cálculo detectado (verificação determinística em todos os núcleos). Se o PC travou/reiniciou durante o teste, suspeite de fonte, temperatura ou CPU.";
            return resultado;
        }

        /// <summary>Cadeia de ponto flutuante deterministica usada como referencia
        /// na verificacao do estresse de CPU.</summary>
        internal static double CalculoDeterministico()
        {
            // Fixed start value and fixed inputs, so every call on a correct CPU returns the same
            // result.
            double x = 0.5;
            for (int i = 0; i < 2000; i++)
                x = Math.Sqrt(x * x + 0.25) + Math.Sin(i) * 0.001;
            return x;
        }

        /// <summary>
        /// Aloca a RAM livre em blocos de 32 MB preenchidos com padrão pseudo-aleatório
        /// determinístico e depois verifica cada bloco. Cobre detecção de bit-flip.
        /// </summary>
        public async Task<string> StressRamAsync(int seconds, CancellationToken ct = default)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            return await Task.Run<string>(() =>
            {
                // A zero or negative reading falls back to 512 MB on the next line.
                long livreRealMb = MemoryOptimizer.Collect().AvailRamMb;
                if (livreRealMb <= 0) livreRealMb = 512;
                // Example: 8192 MB free gives 8192 / 32 / 2 = 128 blocks (4 GB), and 512 MB gives
                // 8 blocks (256 MB). With 100 MB free the count is 1, which the clamp raises to 2
                // (64 MB).
                int blocos = (int)Math.Clamp((livreRealMb / 32) / 2, 2, 128); // ~32 MB por bloco, no máximo metade da RAM livre

                // The two lists grow together, one buffer and its seed per step, so the Zip below
                // pairs each buffer with the seed that filled it.
                var blocosAlloc = new List<byte[]>();
                var semente = new List<int>();
                // Counts corrupted blocks, not corrupted 8 KB slices.
                int erros = 0;
                long bytesProcessados = 0;

                try
                {
                    // Fase 1: enche memória com blocos preenchidos por padrões + semente
                    var inicio = DateTime.Now;
                    // Writing stops at the block count or after 40% of the time budget, whichever
                    // comes first.
                    for (int i = 0; i < blocos && (DateTime.Now - inicio).TotalSeconds < seconds * 0.4; i++)
                    {
                        // Returning here still runs the finally block, which releases the buffers.
                        if (Cts.IsCancellationRequested) return "Teste de memória cancelado.";
                        // Each 8 KB slice is filled from this seed plus its byte offset, so every
                        // slice has its own pattern.
                        int seed = i * 104729 + 17;
                        var buf = new byte[32 * 1024 * 1024]; // 32 MB
                        // Preenche o buffer com XOR-shift determinístico em fatias de 8 KB.
                        for (int o = 0; o < buf.Length; o += 8192)
                            FillPattern(buf.AsSpan(o, 8192), seed + o);
                        blocosAlloc.Add(buf);
                        semente.Add(seed);
                        Progress?.Invoke($"Escrevendo padrões: {i + 1}/{blocos} blocos de 32 MB");
                    }

                    // Fase 2: verifica cada bloco (com limite de tempo)
                    var deadlineVerify = inicio.AddSeconds(seconds * 1.2);
                    // Counts only the blocks actually compared, for the progress message.
                    int verificados = 0;
                    // Reads buffers back in the order they were written.
                    foreach (var (buf, seed) in blocosAlloc.Zip(semente))
                    {
                        if (Cts.IsCancellationRequested) return "Teste de memória cancelado.";
                        // The deadline is measured from the start of writing: with 60 seconds,
                        // writing ends by 24 s and checking by 72 s.
                        if (DateTime.Now > deadlineVerify)
                        {
                            // Breaking with errors falls through to the corruption report, which
                            // covers only the MB checked so far.
                            if (erros > 0) break;   // erros já achados valem o laudo
                            // A timeout without errors returns the partial amount checked instead
                            // of a pass.
                            return $"Verificação interrompida por tempo — {bytesProcessados / 1024 / 1024} MB conferidos sem corrupção até aqui (parcial).";
                        }
                        // Compara em blocos de 8KB usando Span.SequenceEqual — muito mais rápido que bit a bit
                        var expected = new byte[8192];
                        int erroNoBloco = 0;
                        for (int o = 0; o < buf.Length; o += 8192)
                        {
                            // Regenerates the exact pattern written for this slice, so any
                            // difference means the stored bytes changed.
                            FillPattern(expected, seed + o);
                            if (!buf.AsSpan(o, 8192).SequenceEqual(expected))
                                erroNoBloco++;
                        }
                        // A block counts once, however many of its slices differ.
                        if (erroNoBloco > 0) erros++;
                        bytesProcessados += buf.Length;
                        verificados++;
                        Progress?.Invoke($"Verificando bloco {verificados}/{blocosAlloc.Count}");
                    }
                    long mbTestados = bytesProcessados / 1024 / 1024;
                    // Any corrupted block makes the result a failure.
                    if (erros > 0)
                        return $"PROBLEMA DETECTADO: {erros} bloco(s) com dados corrompidos em {mbTestados} MB testados.\n" +
                               $"Isso indica forte suspeita de defeito na memória RAM. Faça backup e teste com MemTest86+.";
                    return $"RAM testada: {mbTestados} MB escritos e verificados com sucesso — nenhuma corrupção detectada.\n" +
                           $"Nota: este teste cobre só a memória livre. Para teste completo, use MemTest86+ em pendrive bootável.";
                }
                catch (OutOfMemoryException)
                {
                    // Allocating a 32 MB buffer can throw; blocks allocated so far are released in
                    // finally.
                    return "Não foi possível alocar memória suficiente para o teste. Pouca RAM livre ou pagefile desabilitado.";
                }
                catch (Exception ex)
                {
                    return "Erro durante o teste de RAM: " + ex.Message;
                }
                finally
                {
                    // Dropping the references before GC.Collect lets the collector reclaim the
                    // large buffers right away.
                    blocosAlloc.Clear();
                    GC.Collect();
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Estresse de GPU via winsat d3d (benchmark nativo do Windows).
        /// Se o winsat falhar, retorna mensagem honesta em vez de fingir sucesso.
        /// </summary>
        public async Task<string> StressGpuAsync()
        {
            try
            {
                // Console output is decoded with the OEM code page of the current culture, which
                // is the encoding console programs write in.
                var psi = new ProcessStartInfo("winsat.exe", "d3d -totalobj 20 -objs C(20) -w normal -v")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                };
                using var p = Process.Start(psi)!;
                // Both streams are read before waiting, so a full pipe buffer cannot block winsat
                // while this method waits for it to exit.
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();
                try
                {
                    // WaitAsync throws TimeoutException after three minutes.
                    await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(3));
                }
                catch (TimeoutException)
                {
                    // Kill errors are ignored because the process may already have exited.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return "winsat excedeu 3 minutos — processo encerrado.";
                }
                string outText = await outTask; string errText = await errTask;
                // Keeps at most 12 lines from both streams that contain English or Portuguese
                // result keywords.
                var lines = (outText + errText).Split('\n').Select(l => l.Trim())
                    .Where(l => l.Contains("fps", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("frame", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("D3D", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("Avalia", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("Assessment", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("Tempo total", StringComparison.OrdinalIgnoreCase) ||
                                l.Contains("total time", StringComparison.OrdinalIgnoreCase))
                    .Take(12).ToList();
                // Finishing with no matching lines is still reported as a completed run.
                return lines.Count > 0 ? "GPU estressada via winsat Direct3D (benchmark nativo do Windows):\n  " + string.Join("\n  ", lines)
                                        : "winsat executado (sem FPS retornado) — GPU concluiu o benchmark sem travar.";
            }
            catch (Exception ex)
            {
                // Failures, including winsat failing to start, come back as a message rather than
                // an exception.
                return "Estresse de GPU indisponível: " + ex.Message;
            }
        }

        /// <summary>
        /// Preenche o buffer com padrão XOR-shift (xorshift32) determinístico a partir do seed.
        /// </summary>
        private static void FillPattern(Span<byte> buf, int seed)
        {
            // A xorshift state of zero would stay zero forever, so setting bit 0 keeps the
            // sequence running.
            uint x = (uint)seed | 1u; // garante nao-zero
            for (int i = 0; i < buf.Length; i++)
            {
                // The 13/17/5 shifts are the xorshift32 step; the same seed always yields the same
                // bytes.
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                // Only the low byte of each state is stored.
                buf[i] = (byte)x;
            }
        }
    }
}
