/*
 * Runs a two-phase GPU test on the first DXGI adapter and returns the findings in a
 * GpuStressResult. It sizes a set of 64 MiB tile textures from the reported VRAM and compiles a
 * shader pair that draws a full-screen triangle. Phase 1 fills each tile with a seeded xorshift32
 * pattern, copies it through a second texture into a CPU-readable staging texture, and counts the
 * bytes that differ from the CPU copy. Phase 2 copies tiles back and forth, draws, injects fresh
 * patterns and samples integrity, checking for device removal on every pass. One 64 MiB CPU buffer
 * is shared by generation and verification, so each verification must follow the upload that
 * filled it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
using Vortice.Mathematics;
using Format = Vortice.DXGI.Format;
using MapFlags = Vortice.Direct3D11.MapFlags;
using BindFlags = Vortice.Direct3D11.BindFlags;

namespace DiagPC;

/// <summary>
/// Teste de estresse da GPU:
///
/// Fase 1 — verificação de integridade da VRAM: escreve padrões aleatórios
/// (PRNG xorshift32) em texturas de 64 MB ocupando parte da VRAM dedicada,
/// copia para outra textura e para staging e lê de volta comparando. Bit flip = GPU defeituosa.
///
/// Fase 2 — estresse sustentado: cópias de textura em loop (largura de banda
/// de VRAM) + pixel shader em render target 1024x1024 rodando o tempo
/// todo, com checagem periódica de integridade e device-removed.
///
/// Shaders compilados a partir de string em tempo de execução via
/// Vortice.D3DCompiler (D3DCompile) — sem dependência de build de HLSL.
/// </summary>
public class GpuStressResult
{
    public bool Success;
    public string? Error;
    public string GpuName = "";
    public bool IsIntegrated;
    public ulong DedicatedVramMB;        // dedicada reportada pelo DXGI
    public ulong SharedVramMB;
    public ulong TestVramMB;             // quanto foi exercitado de fato
    public int TileCount;                // texturas de 64 MB
    public double DurationSec;
    public long FramesDrawn;
    public double AvgFps;

    public double VramBandwidthGBs;      // medida: bytes copiados na VRAM / tempo
    public long VramBytesCopied;
    /// <summary>
    /// Grows by TileBytes on every VerifyTile call, whatever the outcome, in both phases.
    /// </summary>
    public long VramVerifiedBytes;       // total amostrado com CPU geradora
    /// <summary>
    /// Counts differing bytes, not bits or pixels.
    /// </summary>
    public int VramMismatches;
    public int SampledChecks;

    /// <summary>
    /// These stay null when no probe is given or it never returns a positive reading.
    /// </summary>
    public double? TempStartC, TempPeakC, TempEndC;
    public string? DeviceRemovedReason;
    public bool Cancelled;
    public List<string> SpecLines = new();
    public string DriverVersion = "";
}

public class GpuStressTest
{
    public event Action<string>? Progress;

    private const int TileSize = 4096;                       // 4096x4096
    private const int TileBytes = TileSize * TileSize * 4;   // 64 MiB cada (BGRA)
    /// <summary>
    /// 16384 bytes per row: the source pitch for every upload and the stride into the expected
    /// pattern during verification.
    /// </summary>
    private const uint RowBytes = TileSize * 4;
    private const Format TileFormat = Format.B8G8R8A8_UNorm;

    /// <summary>
    /// stressSeconds sets the length of phase 2, and phase 1 runs for max(8, stressSeconds/5)
    /// seconds. With 60 the split is 12s + 60s; with 30 it is 8s + 30s.
    /// </summary>
    public async Task<GpuStressResult> RunAsync(
        int stressSeconds,
        Func<double?>? gpuTempProbe = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Hands an incomplete task back to the caller before any Direct3D work starts; the rest
        // runs as a continuation.
        await Task.Yield();
        // Each message goes both to the optional IProgress and to the Progress event.
        void Report(string m) { progress?.Report(m); Progress?.Invoke(m); }

        var r = new GpuStressResult();
        ID3D11Device? device = null;
        ID3D11DeviceContext? ctx = null;
        IDXGIAdapter1? adapter = null;
        var tilesRing = new List<ID3D11Texture2D>();      // fontes para cópia
        var tilesAux = new List<ID3D11Texture2D>();       // destinos para cópia
        ID3D11Texture2D? stagingBig = null;
        ID3D11RenderTargetView? rtv = null;
        ID3D11VertexShader? vs = null;
        ID3D11PixelShader? ps = null;
        ID3D11Texture2D? renderTarget = null;
        byte[]? pattern = null;

        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Index 0 is the first enumerated adapter; the null check covers the case where none
            // is returned.
            factory.EnumAdapters1(0, out adapter);
            if (adapter == null) { r.Error = "Nenhum adaptador de vídeo encontrado."; return r; }

            var ad = adapter.Description1;
            r.GpuName = ad.Description;
            r.DedicatedVramMB = (ulong)ad.DedicatedVideoMemory / (1024 * 1024);
            r.SharedVramMB = (ulong)ad.SharedSystemMemory / (1024 * 1024);
            // Below 256 MB of dedicated memory the adapter is treated as integrated, and its
            // shared memory drives the test size.
            r.IsIntegrated = r.DedicatedVramMB < 256;
             r.DriverVersion = QueryDriverVersion();

            FeatureLevel level;
            // D3D11 requires DriverType.Unknown when an explicit adapter is passed; a null
            // feature-level list means the default list.
            var res = D3D11.D3D11CreateDevice(adapter,
                Vortice.Direct3D.DriverType.Unknown,
                DeviceCreationFlags.None,
                null,
                out device,
                out level,
                out ctx);
            if (res.Failure || device == null || ctx == null)
            {
                // The fallback passes no adapter, so Direct3D picks the default hardware adapter,
                // which is not necessarily the one whose name and VRAM were recorded above.
                res = D3D11.D3D11CreateDevice(IntPtr.Zero,
                    Vortice.Direct3D.DriverType.Hardware,
                    DeviceCreationFlags.None, null, out device, out level, out ctx);
                if (res.Failure || device == null || ctx == null)
                {
                    r.Error = $"Falha ao criar dispositivo Direct3D 11 ({res}).";
                    return r;
                }
            }

            r.SpecLines.Add($"GPU: {r.GpuName}");
            r.SpecLines.Add($"Driver: {(r.DriverVersion.Length > 0 ? r.DriverVersion : "?")}");
            r.SpecLines.Add($"VRAM dedicada: {r.DedicatedVramMB} MB | compartilhada: {r.SharedVramMB} MB" +
                            (r.IsIntegrated ? "  (GPU integrada — usa memória do sistema)" : ""));

            // Quanto vamos exercitar: integradas não conseguem alocar GBs, então
            // medimos o que o driver realmente cede e reportamos o número real.
            long targetBytes = r.IsIntegrated
                ? (long)Math.Min(r.SharedVramMB * 20 / 100, 1024) * 1024 * 1024   // 20% da shared, máx 1 GB
                : (long)Math.Min(r.DedicatedVramMB * 55 / 100, 2048) * 1024 * 1024; // 55% da dedicada, máx 2 GB
            // Keeps the target between one tile and 32 tiles. Example: 8192 MB dedicated gives
            // 4505 MB, capped to 2048 MB, so 32 tiles. 1024 MB dedicated gives 563 MB, which is
            // 590,348,288 bytes and truncates to 8 tiles (512 MB).
            targetBytes = Math.Clamp(targetBytes, 64L * 1024 * 1024, 32L * 64 * 1024 * 1024); // 64MB..2GB
            int tiles = (int)Math.Clamp(targetBytes / TileBytes, 1, 32);
            r.TileCount = tiles;
            // Counts only the ring tiles. Each tile also has an aux twin, and there is one staging
            // texture, so the real allocation is about 2 × TestVramMB + 64 MB plus the render
            // target.
            r.TestVramMB = (ulong)tiles * 64;
            r.SpecLines.Add($"VRAM exercitada: {r.TestVramMB} MB em {tiles} textura(s) de 64 MB");

            // Default usage with no bind flags makes these copy-only GPU textures. They cannot be
            // mapped, which is why a separate staging texture with CPU read access exists.
            var texDesc = new Texture2DDescription
            {
                Width = TileSize, Height = TileSize, MipLevels = 1, ArraySize = 1,
                Format = TileFormat, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.None
            };
            var stagingDesc = new Texture2DDescription
            {
                Width = TileSize, Height = TileSize, MipLevels = 1, ArraySize = 1,
                Format = TileFormat, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read
            };

            for (int i = 0; i < tiles; i++)
            {
                tilesRing.Add(device.CreateTexture2D(texDesc));
                tilesAux.Add(device.CreateTexture2D(texDesc));
            }
            stagingBig = device.CreateTexture2D(stagingDesc);
            // A single 64 MiB buffer, overwritten by every pattern generation and read by every
            // verification.
            pattern = new byte[TileBytes];

            // Shaders HLSL compilados em runtime (Shader Model 5.0)
            try
            {
                // Builds a triangle from SV_VertexID alone, with no vertex buffer or input layout.
                // Ids 0, 1 and 2 give uv (0,0), (2,0), (0,2), which map to positions (-1,1),
                // (3,1), (-1,-3), covering the whole viewport.
                var vsB = Compiler.Compile(@"
float4 main(uint id : SV_VertexID) : SV_Position {
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
}", "main", "vs", "vs_5_0", ShaderFlags.OptimizationLevel3, EffectFlags.None);
                // Runs a 96-step trig loop per pixel purely as shader-core load, and every pixel
                // gets the same colour. [loop] asks the compiler to keep the loop rather than
                // unroll it.
                var psB = Compiler.Compile(@"
float4 main() : SV_Target {
    float x = 0.0;
    [loop] for (int i = 0; i < 96; i++)
        x += sin(i * 0.71) * cos(i * 1.37) + frac(x * 0.6180339);
    return float4(frac(x), frac(x * 1.618), frac(x * 2.718), 1.0);
}", "main", "ps", "ps_5_0", ShaderFlags.OptimizationLevel3, EffectFlags.None);

                vs = device.CreateVertexShader(vsB.Span);
                ps = device.CreatePixelShader(psB.Span);
                renderTarget = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = 1024, Height = 1024, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
                    CPUAccessFlags = CpuAccessFlags.None
                });
                rtv = device.CreateRenderTargetView(renderTarget);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.VSSetShader(vs);
                ctx.PSSetShader(ps);
                // This pipeline state is bound once here; every Draw in phase 2 relies on it still
                // being set.
                ctx.OMSetRenderTargets(rtv, null);
                ctx.RSSetViewports(new[] { new Viewport(1024, 1024) });
            }
            catch
            {
                // When this path is taken, rtv stays null and frames never increases in phase 2. A
                // new pattern is then injected on every pass ((0 & 7) == 0), and the (frames & 63)
                // == 32 sample never fires, so no mid-stress checks are made.
                r.SpecLines.Add("Compilação de shader falhou — teste segue só de memória (ainda válido).");
            }

            var sw = Stopwatch.StartNew();

            // ---------------------------------------------------------
            // FASE 1: verificação linha a linha da VRAM dedicada
            // ---------------------------------------------------------
            var verifySeconds = Math.Max(8, stressSeconds / 5);
            // The stopwatch times only phase 1; phase 2 uses DateTime.Now.
            var verifyUntil = sw.Elapsed + TimeSpan.FromSeconds(verifySeconds);
            int tileIdx = 0;

            Report($"Fase 1/2 — Verificando integridade da VRAM (padrão byte a byte)...");

            while (sw.Elapsed < verifyUntil && !ct.IsCancellationRequested)
            {
                // padrão pseudo-aleatório previsível pelo CPU (xorshift32)
                var src = tilesRing[tileIdx % tiles];
                // The salt is the tile index, so a given tile gets the same seed on every pass,
                // and pattern holds exactly that tile's data when VerifyTile runs.
                UploadPattern(ctx, src, pattern, tileIdx);
                var dst = tilesAux[tileIdx % tiles];
                ctx.CopyResource(dst, src);
                // The data reaches staging through the ring → aux → staging path, so a mismatch
                // can come from the upload or from either copy.
                ctx.CopyResource(stagingBig, dst);
                // Map inside VerifyTile waits for the queued copies to finish before the CPU
                // reads.
                VerifyTile(ctx, stagingBig, pattern, r);

                tileIdx++;
                if (tileIdx >= tiles) tileIdx = 0;
                CheckRemoved(device, r);
                // Breaking with a removal reason set makes Success false at the end.
                if (r.DeviceRemovedReason != null) break;
            }

            ctx.Flush();
            // Taken from the stopwatch started just before phase 1, so this is the phase 1 length,
            // possibly one pass beyond verifySeconds.
            var verifyDur = sw.Elapsed.TotalSeconds;
            Report($"  VRAM verificada: {r.VramVerifiedBytes / (1024 * 1024)} MB em {verifyDur:F0}s" +
                   (r.VramMismatches > 0 ? $" — {r.VramMismatches} divergências!" : " — íntegra"));

            // ---------------------------------------------------------
            // FASE 2: estresse sustentado (memória + núcleos)
            // ---------------------------------------------------------
            Report($"Fase 2/2 — Estresse sustentado (memória + núcleos gráficos)...");

            double? tStart = null, tPeak = null, tEnd = null;
            // A probe that throws is ignored and leaves the reading null.
            if (gpuTempProbe != null) { try { tStart = gpuTempProbe(); } catch { } }

            var stressStart = DateTime.Now;
            var lastReport = DateTime.Now;
            long stressBytes = 0;
            long frames = 0;
            int ringIdx = 0;

            while (!ct.IsCancellationRequested &&
                   (DateTime.Now - stressStart).TotalSeconds < stressSeconds)
            {
                // Copia ring→destino e depois do destino de volta:
                // obriga a memória de vídeo a trabalhar em duas direções.
                for (int i = 0; i < tiles; i++)
                {
                    var srcT = tilesRing[i];
                    var dstT = tilesAux[i];
                    ctx.CopyResource(dstT, srcT);
                    ctx.CopyResource(srcT, dstT);
                }
                // Two copies per tile per pass, each counted once. For example, 32 tiles add 4 GiB
                // per pass.
                stressBytes += tiles * (long)TileBytes * 2;

                // injeta padrão novo no primeiro tile periodicamente
                if ((frames & 7) == 0)
                {
                    // frames only advances when drawing, so with rendering active this fires on
                    // every eighth pass. FillPattern ORs the seed with 1, so the xorshift state
                    // never starts at zero.
                    FillPattern(pattern, seed: (uint)(frames * 97 + 13));
                    // Overwrites tile 0, and the next passes push that data through the ping-pong
                    // copies.
                    ctx.UpdateSubresource<byte>(pattern, tilesRing[0], 0, RowBytes, 0);
                    stressBytes += TileBytes;
                }

                if (rtv != null)
                {
                    // Three vertices form the one full-screen triangle. Nothing is presented or
                    // read back, so the draw exists only as load.
                    ctx.Draw(3, 0);
                    frames++;
                }

                // amostragem esporádica de integridade no meio do estresse
                if ((frames & 63) == 32)
                {
                    ringIdx = (ringIdx + 1) % tiles;
                    var sampleTile = tilesRing[ringIdx];
                    // Reuses the phase 1 seed for this tile index, overwriting whatever the stress
                    // copies left in it.
                    UploadPattern(ctx, sampleTile, pattern, ringIdx);
                    var aux = tilesAux[ringIdx];
                    ctx.CopyResource(aux, sampleTile);
                    ctx.CopyResource(stagingBig, aux);
                    VerifyTile(ctx, stagingBig, pattern, r);
                    r.SampledChecks++;
                }

                CheckRemoved(device, r);
                if (r.DeviceRemovedReason != null) break;

                // Once a second, publishes interim figures into r and tracks the peak temperature.
                // The peak is taken only from these samples, not from the start or end readings.
                if (DateTime.Now - lastReport > TimeSpan.FromSeconds(1))
                {
                    var elapsedS = (DateTime.Now - stressStart).TotalSeconds;
                    r.VramBytesCopied = stressBytes;
                    r.VramBandwidthGBs = elapsedS > 0
                        ? stressBytes / elapsedS / 1e9 : 0;
                    r.FramesDrawn = frames;
                    r.AvgFps = elapsedS > 0 ? frames / elapsedS : 0;
                    double? t = null;
                    if (gpuTempProbe != null) { try { t = gpuTempProbe(); } catch { } }
                    if (t.HasValue && (tPeak == null || t.Value > tPeak)) tPeak = t;
                    string ts = $"VRAM {r.VramBandwidthGBs:F0} GB/s";
                    string tfps = r.AvgFps > 0 ? $" · {r.AvgFps:F0} fps" : "";
                    // A null reading compares as false here, so no temperature is shown for it.
                    string tg = t > 0 ? $" · GPU {t:F0}°C" : "";
                    Report($"  {elapsedS:F0}s/{stressSeconds}s — {ts}{tfps}{tg}");
                    lastReport = DateTime.Now;
                }
            }

            if (gpuTempProbe != null) { try { tEnd = gpuTempProbe(); } catch { } }

            // Non-positive readings are treated as absent. With no positive sample the peak falls
            // back to the start reading, which may itself be null.
            r.TempStartC = tStart > 0 ? tStart : null;
            r.TempEndC = tEnd > 0 ? tEnd : null;
            r.TempPeakC = tPeak > 0 ? tPeak : r.TempStartC;
            // Includes the phase 1 time; the final bandwidth and FPS below divide the phase 2 bytes
            // and frames by the phase 2 time only.
            r.DurationSec = (DateTime.Now - stressStart).TotalSeconds + verifyDur;
            r.VramBytesCopied = stressBytes;
            // The 1 ms floor avoids a division by zero when phase 2 ends immediately, for example
            // when already cancelled.
            var elapsed = Math.Max(0.001, r.DurationSec - verifyDur);
            r.VramBandwidthGBs = stressBytes / elapsed / 1e9;
            r.FramesDrawn = frames;
            r.AvgFps = elapsed > 0 ? frames / elapsed : 0;
            r.Cancelled = ct.IsCancellationRequested;
            // Cancellation alone does not make the run fail; only device removal or an error does.
            r.Success = r.DeviceRemovedReason == null && r.Error == null;

            r.SpecLines.Add($"Duração total: {r.DurationSec:F0}s " +
                            $"(verificação {(int)verifyDur}s + estresse {(int)(r.DurationSec - verifyDur)}s)");
            r.SpecLines.Add($"VRAM verificada: {r.VramVerifiedBytes / (1024 * 1024)} MB " +
                            $"({r.VramMismatches} divergências em {r.SampledChecks + 1}+ passagens)");
            r.SpecLines.Add($"Banda de VRAM medida: {r.VramBandwidthGBs:F1} GB/s " +
                            $"({r.VramBytesCopied / (1024 * 1024)} MB copiados)");
            if (r.AvgFps > 0) r.SpecLines.Add($"Render shader-core: {r.FramesDrawn} quadros, média {r.AvgFps:F1} FPS");
            if (r.TempPeakC != null)
                r.SpecLines.Add($"Temperatura GPU: início {Fmt(r.TempStartC)}°C · pico {r.TempPeakC:F0}°C · fim {Fmt(r.TempEndC)}°C");
            else
                r.SpecLines.Add("Temperatura GPU: sem sensor disponível nesta máquina");
            if (r.DeviceRemovedReason != null) r.SpecLines.Add("DISPOSITIVO REMOVIDO: " + r.DeviceRemovedReason);

            return r;
        }
        catch (Exception ex)
        {
            // Any exception ends the run with its type and message; Success stays false.
            r.Error = ex.GetType().Name + ": " + ex.Message;
            return r;
        }
        finally
        {
            // ClearState unbinds the shaders and render target before they are disposed. These two
            // calls are wrapped so that a failure in them does not skip the disposals below.
            try { ctx?.ClearState(); } catch { }
            try { ctx?.Flush(); } catch { }
            vs?.Dispose(); ps?.Dispose(); rtv?.Dispose(); renderTarget?.Dispose();
            stagingBig?.Dispose();
            foreach (var t in tilesRing) t.Dispose();
            foreach (var t in tilesAux) t.Dispose();
            ctx?.Dispose(); device?.Dispose(); adapter?.Dispose();
        }
    }

    /// <summary>
    /// Formats an optional temperature with no decimals, or "?" when absent.
    /// </summary>
    private static string Fmt(double? v) => v.HasValue ? v.Value.ToString("F0") : "?";

    /// <summary>
    /// Records the removal code as 8 hex digits once the device reports a failing
    /// DeviceRemovedReason; a healthy device leaves the field untouched. Exceptions from the query
    /// are ignored.
    /// </summary>
    private static void CheckRemoved(ID3D11Device device, GpuStressResult r)
    {
        try
        {
            var rr = device.DeviceRemovedReason;
            if (rr.Failure) r.DeviceRemovedReason = rr.Code.ToString("X8");
        }
        catch { }
    }

    /// <summary>
    /// Returns the first non-empty DriverVersion among all WMI video controllers, without matching
    /// it to the tested adapter. Returns an empty string when there is none or the query fails.
    /// </summary>
    private static string QueryDriverVersion()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT DriverVersion FROM Win32_VideoController");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                var v = mo["DriverVersion"]?.ToString();
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Deterministic for a given seed, so the CPU can rebuild exactly what was uploaded. Each byte
    /// is the low 8 bits of the xorshift32 state after the 13/17/5 shift steps.
    /// </summary>
    private static void FillPattern(byte[] buf, uint seed)
    {
        unsafe
        {
            fixed (byte* p = buf)
            {
                uint x = seed | 1;
                int len = buf.Length;
                for (int i = 0; i < len; i++)
                {
                    x ^= x << 13;
                    x ^= x >> 17;
                    x ^= x << 5;
                    p[i] = (byte)x;
                }
            }
        }
    }

    private static void UploadPattern(ID3D11DeviceContext ctx, ID3D11Texture2D tex, byte[] pattern, int salt)
    {
        // The product is computed as a long and truncated to 32 bits. Salt 1 gives 2654435778,
        // which fits; salt 2 gives 5308871539, which wraps to 1013904243.
        FillPattern(pattern, seed: (uint)(salt * 2654435761L + 17));
        ctx.UpdateSubresource<byte>(pattern, tex, 0, RowBytes, 0);
    }

    /// <summary>
    /// Mapeia a textura staging e compara linha a linha com o padrão gerado pelo
    /// CPU. Como o driver pode alinhar linhas (RowPitch &gt; largura útil), lê
    /// linha a linha com ponteiros em vez de comparar um bloco único.
    /// </summary>
    private static unsafe void VerifyTile(ID3D11DeviceContext ctx, ID3D11Texture2D staging,
        byte[] expected, GpuStressResult r)
    {
        // The caller must have left pattern holding the data that was copied into staging. Only
        // the first RowBytes of each mapped row are compared, because RowPitch may be larger.
        var map = ctx.Map(staging, 0, MapMode.Read, MapFlags.None);
        int pitch = (int)map.RowPitch;
        byte* basePtr = (byte*)map.DataPointer;
        int local = 0;
        fixed (byte* exp = expected)
        {
            for (int y = 0; y < TileSize; y++)
            {
                byte* a = basePtr + (long)y * pitch;
                byte* b = exp + y * RowBytes;
                for (int x = 0; x < RowBytes; x++)
                    if (a[x] != b[x]) local++;
            }
        }
        ctx.Unmap(staging, 0);
        // Counts the tile as verified even when bytes differed; the differing bytes are added to
        // VramMismatches just after.
        r.VramVerifiedBytes += TileBytes;
        r.VramMismatches += local;
    }
}
