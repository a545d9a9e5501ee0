/*
 * Four late steps of a diagnostic run, each writing lines to the log writer `w` and ending in a
 * `RecordStep` entry with a grade, summary, detail and suggestion. Fragmentation is measured per
 * volume and graded mainly by the system volume's media type and percentage. The BitLocker and GPU
 * check stores `blActive` and `hasDgpu` on the context for `ApplyCorrectionsAsync`, which hands
 * them to the runner's fixes. The comparison step builds a machine profile from earlier benchmark
 * fields and grades it from online percentile ranks when the service answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiagPC;

public partial class FullDiagnosticRunner
{
internal sealed partial class RunContext
{
        // Fragmentação por volume
        internal async Task AnalyzeFragmentationAsync()
        {
            runner.Report(82, "Analisando fragmentação por volume...");
            var fragByVolume = new Dictionary<string, double>();
            var fragDetail = new StringBuilder();
            foreach (var v in pa.Volumes)
            {
                // The drive letter passed on is the first character left after trimming the colon,
                // so "D:" becomes 'D'. A negative percentage means the analysis was unavailable.
                var (frag, _) = await defrag.AnalyzeVolumeAsync(v.Letter.TrimEnd(':')[0]);
                fragByVolume[v.Letter] = frag;
                fragDetail.AppendLine($"{v.Letter} ({v.MediaType}): {(frag < 0 ? "indisponível" : frag + "%")}");
                w.Line($"  {v.Letter} ({v.MediaType}): {(frag < 0 ? "análise indisponível — sem admin?" : frag + "% fragmentado")}");
            }

            // For a system directory such as C:\Windows\System32 the root is "C:\", and only its
            // first character is used to match a volume letter. The fallback "C:" applies when the
            // root is null.
            string sysLetter = System.IO.Path.GetPathRoot(SystemDir) ?? "C:";
            var sysVol = pa.Volumes.FirstOrDefault(v => v.Letter.StartsWith(sysLetter[0]));
            bool sysHdd = sysVol?.MediaType == "HDD";
            // A value of -1 means either no volume matched the system root or no percentage was
            // stored for it. A negative result returned by the analyzer also lands below zero and
            // takes the same path.
            double sysFrag = sysVol != null && fragByVolume.TryGetValue(sysVol.Letter, out var sf) ? sf : -1;
            // Every SSD is checked here, not only the system volume, with 20% as the threshold.
            bool ssdFragmented = pa.Volumes.Any(v => v.MediaType == "SSD" && fragByVolume.TryGetValue(v.Letter, out var vf) && vf >= 20);
            // Branches are checked in order. A system HDD at 35% is Critico and at 25% is Atencao.
            // A system SSD at 5% is still Atencao if any other SSD reaches 20%. An unknown system
            // value always gives Bom, even when another SSD is fragmented.
            Grade fragGrade = sysFrag < 0 ? Grade.Bom
                : sysHdd && sysFrag > 30 ? Grade.Critico
                : sysHdd && sysFrag > 10 ? Grade.Atencao
                : ssdFragmented ? Grade.Atencao
                : Grade.Otimo;

            string suggestion = "";
            if (sysHdd && sysFrag > 10)
                suggestion = "Desfragmentação necessária — será feita automaticamente na etapa de correções (se elevado).";
            else if (ssdFragmented)
                suggestion = "Fragmentação alta em SSD indica que a manutenção automática do Windows (Optimize Drives) está desabilitada. Verifique Agendador de Tarefas > Microsoft > Windows > Defrag.";
            else if (sysFrag < 0)
                suggestion = "Execute como Administrador para análise completa.";

            // In the SSD branch the percentage shown is the system volume's, which may differ from
            // the SSD that triggered it.
            string summary = sysFrag < 0 ? "Análise indisponível (pode exigir admin)"
                : sysHdd ? $"HDD do sistema com {sysFrag:F0}% de fragmentação"
                : ssdFragmented ? $"SSD fragmentado ({sysFrag:F0}%) — manutenção automática suspeita de inativa"
                : $"Discos ok (sistema: {sysFrag:F0}%)";
            RecordStep("Fragmentação de disco", fragGrade, summary, fragDetail.ToString(), suggestion);
        }

        // BitLocker e placas de vídeo
        internal async Task CheckBitLockerAndGpuAsync()
        {
            runner.Report(85, "Verificando BitLocker e Windows Update...");
            var bl = await WindowsTweaks.GetBitLockerStatusAsync();
            // Only volumes with protection on or encryption in progress count. This list is kept
            // on the context because `ApplyCorrectionsAsync` passes it to the fixes.
            blActive = bl.Where(b => b.ProtectionOn || b.EncryptionInProgress).ToList();
            if (blActive.Count == 0)
            {
                w.Line("  BitLocker: desativado ou ausente em todos os volumes.");
                RecordStep("BitLocker", Grade.Otimo, "BitLocker desativado/ausente", "", "Nada a fazer — sem sobrecarga de criptografia de disco.");
            }
            else
            {
                foreach (var b in blActive)
                    w.Line("  BitLocker ATIVO em " + b.Volume + " " + (b.EncryptionInProgress ? "(criptografia em andamento)" : ""));
                r.Warnings.Add("BitLocker ativo — adiciona custo de CPU em operações de disco (~2-5% em CPUs modernas, mais em CPUs antigas sem AES-NI).");
                RecordStep("BitLocker", Grade.Atencao,
                    $"Ativo em {blActive.Count} volume(s): {string.Join(", ", blActive.Select(b => b.Volume))}",
                    string.Join("\n", blActive.Select(b => b.Volume + ": proteção ativa")),
                    "Em PCs antigos, BitLocker adiciona custo perceptível em disco/CPU. Será desativado automaticamente nas correções (se elevado) — a descriptografia roda em background.");
            }

            var gpus = WindowsTweaks.DetectGpus();
            var dedicated = gpus.FirstOrDefault(g => g.IsDedicated);
            // `hasDgpu` is also read later by `ApplyCorrectionsAsync`.
            hasDgpu = dedicated != null;
            foreach (var gpu in gpus)
                w.Line($"  GPU: {gpu.Name} {(gpu.IsDedicated ? "[DEDICADA]" : "[integrada]")} {(gpu.VramMb > 0 ? gpu.VramMb + " MB" : "")}");

            // The first branch needs a dedicated GPU plus at least one integrated one. With no
            // GPUs detected at all, the last branch reports "integrated only" with empty detail.
            if (dedicated != null && gpus.Count(g => !g.IsDedicated) > 0)
            {
                RecordStep("Placa de vídeo dedicada", Grade.Otimo, "Dedicada presente: " + dedicated.Name,
                    string.Join("\n", gpus.Select(g => g.Name + " — " + (g.IsDedicated ? "dedicada" : "integrada"))),
                    "Preferência global para GPU dedicada será aplicada nas correções.");
            }
            else if (dedicated != null)
            {
                RecordStep("Placa de vídeo dedicada", Grade.Otimo, "GPU dedicada: " + dedicated.Name + " (sem iGPU — já é a única)", "", "");
            }
            else
            {
                RecordStep("Placa de vídeo dedicada", Grade.Bom, "Somente GPU integrada",
                    string.Join("\n", gpus.Select(g => g.Name)),
                    "Se o uso inclui jogos/edição, uma GPU dedicada — o upgrade de maior impacto gráfico.");
            }
        }

        // Correções automáticas
        internal async Task ApplyCorrectionsAsync()
        {
            runner.Report(90, "Aplicando correções...");
            // Without elevation the step ends here as Bom and no fix runs.
            if (!r.Health.IsElevated) { w.Line("  PULADO: execute como Administrador para aplicar correções automáticas."); RecordStep("Correções automáticas", Grade.Bom, "Puladas — app sem elevação", "", "Reinicie como Administrador e rode as correções."); return; }
            // When resuming, the BitLocker and GPU state is queried again with the same filter as
            // `CheckBitLockerAndGpuAsync`, so the fixes get current values rather than the
            // context's fields.
            if (resuming) { blActive = (await WindowsTweaks.GetBitLockerStatusAsync()).Where(b => b.ProtectionOn || b.EncryptionInProgress).ToList(); hasDgpu = WindowsTweaks.DetectGpus().Any(g => g.IsDedicated); }
            var temps = monitor.ReadConsolidated();
            // The hottest current reading is passed to the fixes (their tempAtual), with -1 when no
            // sensor reported anything.
            double tmax = temps.Count>0? temps.Max(t=>t.Celsius) : -1;
            // Log lines from the fixes are forwarded to the writer as they arrive. The returned
            // log and list of applied fixes feed the step below.
            var (fixLog, applied) = await runner.ApplyFixesAsync(defrag, r, pa.Volumes, blActive, hasDgpu, tmax, ct, m=>w.Line(m));
            // This step is always graded Bom, whatever was applied.
            RecordStep("Correções automáticas", Grade.Bom,
                applied.Count > 0 ? string.Join("; ", applied) : "Nenhuma correção necessária",
                fixLog, "Reinicie o PC para concluir eventuais reparos pendentes.");
        }

        // Comparativo com outras máquinas testadas
        internal async Task CompareMachinesAsync()
        {
            runner.Report(97, "Comparando com outras máquinas testadas...");
            var mach = MachineSpecs.Collect();
            mach.Os = r.Health.OsInfo;
            string sysRoot = System.IO.Path.GetPathRoot(SystemDir) ?? "C:";
            // The same first-character root match as in the fragmentation step picks the system
            // volume. An empty disk type is used when none matches.
            mach.DiscoTipo = pa.Volumes.FirstOrDefault(v => v.Letter.StartsWith(sysRoot[0]))?.MediaType ?? "";
            mach.DiscoMbs = benchDiskMbs;
            mach.BootSeg = benchBootSeg;
            var temps = monitor.ReadConsolidated();
            // Unlike the fixes step, which uses current readings, this uses each sensor's peak
            // reading. `TempMax` is left unset when there are no sensors.
            if (temps.Count > 0) mach.TempMax = temps.Max(t => t.Peak);
            // `Nota` is the name of the highest `Grade` value among recorded steps, or empty
            // before any step.
            mach.Nota = r.Steps.Count > 0 ? GradeName(r.Steps.Max(s => s.Grade)) : "";
            w.Line($"  Config: {mach.Cpu} | {mach.RamGb:F0} GB | {mach.DiscoTipo} | {mach.Gpu}");
            var token = DiagPcApi.SavedToken ?? "";
            System.Text.Json.Nodes.JsonObject? cmp = null;
            // Any exception from the online call is swallowed, so a network failure ends the same
            // way as a null reply: a Bom step with local data only.
            try { cmp = await DiagPcApi.BenchmarkAsync(token, w.Sessao, mach); } catch { }

            if (cmp == null)
            {
                RecordStep("Comparativo de máquinas", Grade.Bom, "Benchmark registrado localmente — comparação online indisponível", $"{mach.Cpu} | {mach.RamGb:F0} GB | {mach.DiscoTipo} | {mach.Gpu}", "");
                return;
            }

            int total = cmp["total"]?.GetValue<int>() ?? 0;
            var comp = cmp["comp"] as System.Text.Json.Nodes.JsonObject;
            w.Line($"  Base de comparação: {total} máquina(s) testadas");
            var det = new List<string> { $"CPU: {mach.Cpu}", $"RAM: {mach.RamGb:F0} GB", $"GPU: {mach.Gpu}", $"Disco: {mach.DiscoTipo}", $"SO: {mach.Os}" };
            // `piorPct` starts at 101 so that the first valid rank (0–100) always replaces it.
            double somaPct = 0; int nPct = 0; int piorPct = 101; string? piorMetrica = null;
            // This local function reads `comp[key].melhor_que`. It skips metrics that are missing
            // or have a negative rank. Otherwise it updates the running sum, count and worst
            // metric captured from the enclosing method.
            void Aval(string key, string rotulo, string valor)
            {
                var o = comp?[key] as System.Text.Json.Nodes.JsonObject; if (o == null) return;
                int pct = o["melhor_que"]?.GetValue<int>() ?? -1; if (pct < 0) return;
                w.Line($"  {rotulo}: {valor} — melhor que {pct}% das máquinas");
                det.Add($"{rotulo}: {valor} — melhor que {pct}%");
                somaPct += pct; nPct++; if (pct < piorPct) { piorPct = pct; piorMetrica = rotulo; }
            }
            Aval("disco_mbs", $"Leitura de disco ({mach.DiscoTipo})", $"{mach.DiscoMbs:F0} MB/s");
            Aval("boot_seg", "Tempo de boot", $"{mach.BootSeg}s");
            Aval("ram_gb", "Memória RAM", $"{mach.RamGb:F0} GB");
            Aval("mem_pct", "Uso de memória", $"{mach.MemPct}%");
            Aval("temp_max", "Temperatura de pico", $"{mach.TempMax:F0}°C");
            // `nPct` is zero when the reply has no usable ranks for any of the five keys. The step
            // then only reports the size of the comparison base.
            if (nPct == 0)
            {
                RecordStep("Comparativo de máquinas", Grade.Bom, $"Benchmark salvo — base com {total} máquina(s)", string.Join("\n", det), "");
            }
            else
            {
                // With ranks 80, 50 and 65, the sum 195 over 3 gives 65, which grades Bom.
                int avgPct = (int)Math.Round(somaPct / nPct);
                // Below 5 machines the grade is always Bom, whatever the average. A suggestion is
                // produced only when the worst metric ranks under 40%.
                RecordStep("Comparativo de máquinas",
                    total < 5 ? Grade.Bom : avgPct >= 70 ? Grade.Otimo : avgPct >= 40 ? Grade.Bom : Grade.Atencao,
                    total < 5 ? $"Benchmark registrado — base pequena ({total} máquinas)" : $"Posição média: melhor que {avgPct}% das {total} máquinas testadas",
                    string.Join("\n", det),
                    piorMetrica != null && piorPct < 40 ? $"{piorMetrica} abaixo da média do grupo — principal candidato a upgrade." : "");
            }
        }
}
}
