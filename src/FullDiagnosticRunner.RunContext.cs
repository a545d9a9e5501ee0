/*
 * RunContext holds the state that one diagnosis run shares across its sections: the report, the
 * writer, the resume flag, the cancellation token and the step clock. RunSectionAsync wraps each
 * section. When resuming, it skips a section whose steps are all completed, and it records the
 * section the previous session died in as critical instead of running it again. It also stops
 * waiting on a body after 10 minutes and turns errors other than cancellation into a recorded
 * step. The check methods collect data, write their lines, then call RecordStep once. RecordStep
 * times the step, appends it to the report, writes the grade lines, marks the step completed and
 * raises StepCompleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DiagPC;

/// <summary>
/// Runs the full diagnosis sequentially and feeds the report.
/// Every step is wrapped individually, and a session already interrupted in a prior invocation
/// is resumed from where it died.
/// </summary>
public partial class FullDiagnosticRunner
{
    internal sealed partial class RunContext
    {
        /// <summary>
        /// Report being built: each recorded step goes into Steps, and AnalyzeMinidumps adds every
        /// dump it finds to Dumps.
        /// </summary>
        public DiagnosisReport r;

        /// <summary>
        /// Writer for the report text; its CompletedSteps, InterruptedStep and LastLineBeforeResume
        /// drive the resume logic in IsStepDone and RunSectionAsync.
        /// </summary>
        public ReportWriter w;

        /// <summary>
        /// Only when true do IsStepDone and RunSectionAsync consult steps completed in the
        /// interrupted session.
        /// </summary>
        public bool resuming;

        public CancellationToken ct;

        public TemperatureMonitor monitor;

        public int benchBootSeg;

        public double benchDiskMbs;

        public StressTester stress;

        public Action<string> liveLineSink;

        public Action<string> progressSink;

        /// <summary>
        /// Restarted by every RecordStep, so each step's duration is the time since the previous
        /// step was recorded, or since the clock first started.
        /// </summary>
        public Stopwatch stepClock;

        public FullDiagnosticRunner runner;

        public Action<string> lineSink;

        /// <summary>
        /// Forwards to the runner's LiveLine event; with no subscribers this does nothing.
        /// </summary>
        internal void EmitLiveLine(string l)
        {
            runner.LiveLine?.Invoke(l);
        }

        internal void RecordStep(string name, Grade g, string summary, string detail, string suggestion = "")
        {
            // Read before the restart, so section headers and lines written before this step are
            // counted in its duration.
            double totalSeconds = stepClock.Elapsed.TotalSeconds;
            stepClock.Restart();
            var step = new StepResult
            {
                StepName = name,
                Grade = g,
                Summary = summary,
                Detail = detail,
                Suggestion = suggestion,
                DurationSeconds = totalSeconds
            };
            r.Steps.Add(step);
            w.Line($"  >>> NOTA: {GradeName(g)} — {summary}  ({FormatDuration(totalSeconds)})");
            if (!string.IsNullOrEmpty(suggestion))
            {
                w.Line("      Ação: " + suggestion);
            }
            // Adding the name to CompletedSteps is what lets IsStepDone and RunSectionAsync treat
            // this step as finished when a run resumes.
            w.Line("  [STEP_DONE:" + name + "]");
            w.CompletedSteps.Add(name);
            runner.StepCompleted?.Invoke(step);
            // Any exception from the remote log is swallowed, so the step stays recorded and the
            // run goes on.
            try
            {
                DiagPcApi.LogClient("etapa", $"{name} | {GradeName(g)} | {totalSeconds:F0}s");
            }
            catch
            {
            }
        }

        /// <summary>
        /// A fresh run always gets false here, even for a step already recorded earlier in the same
        /// run.
        /// </summary>
        internal bool IsStepDone(string n)
        {
            if (resuming)
            {
                return w.CompletedSteps.Contains(n);
            }
            return false;
        }

        internal async Task RunSectionAsync(string header, Func<Task> body, string[] stepNames)
        {
            // Picks the step to blame: the first one not yet completed, else the first name, else
            // the header. With steps {"A","B"} and A done it gives "B"; with both done it gives
            // "A"; with no steps it gives the header.
            string BlamedStep() => stepNames.FirstOrDefault(n => !w.CompletedSteps.Contains(n)) ?? stepNames.FirstOrDefault() ?? header;
            // After Parar no further section starts, also when the previous body returned on cancel.
            ct.ThrowIfCancellationRequested();
            if (resuming)
            {
                // Without this guard, All on an empty array would return true and every step-less
                // section would be skipped on resume.
                if (stepNames.Length != 0)
                {
                    if (stepNames.All(w.CompletedSteps.Contains))
                    {
                        // All of this section's steps finished in the earlier session, so only the
                        // header and a note are written and the body is not run.
                        w.Step(header);
                        w.Line("  (mantido da sessão interrompida — já executada)");
                        return;
                    }
                }
                // TextBeforeDash is applied to both sides, so the interrupted header and this header
                // only need to match on the step number.
                if (w.InterruptedStep != null && TextBeforeDash(w.InterruptedStep) == TextBeforeDash(header))
                {
                    // The previous session died inside this section, so the body is not run again;
                    // the blamed step is recorded as Critico instead.
                    w.Step(header);
                    w.Line("  *** ETAPA INTERROMPIDA — o PC travou/reiniciou aqui na sessão anterior ***");
                    string stepName = BlamedStep();
                    // The logged last line is cut to at most 80 characters; the full line goes
                    // into the recorded detail.
                    DiagPcApi.LogClient("etapa_travada", stepName + ((w.LastLineBeforeResume != null) ? " | ultima=" + w.LastLineBeforeResume.Substring(0, Math.Min(80, w.LastLineBeforeResume.Length)) : ""));
                    RecordStep(stepName, Grade.Critico, "Interrompida por travamento — principal suspeita", "O diagnóstico anterior parou exatamente nesta etapa." + ((w.LastLineBeforeResume != null) ? ("\nÚltima linha antes de travar: " + w.LastLineBeforeResume) : ""), "O componente testado aqui é o principal suspeito do travamento. Repita supervisionado ou teste o componente em bancada.");
                    return;
                }
            }
            w.Step(header);
            try
            {
                // WaitAsync only stops waiting; the body's task is not cancelled, and it may keep
                // running after the timeout while later sections start.
                await body().WaitAsync(TimeSpan.FromMinutes(10.0));
            }
            catch (TimeoutException)
            {
                string stepName = BlamedStep();
                DiagPcApi.LogClient("etapa_timeout", stepName);
                w.Line("  *** ETAPA EXCEDEU 10 MINUTOS — provável hardware/driver travando ***");
                RecordStep(stepName, Grade.Critico, "Etapa travou (sem resposta em 10 min) — suspeita forte", "A etapa não respondeu e foi abandonada; o diagnóstico continuou.", "O componente testado nesta etapa é suspeito de travamento real — repita supervisionado.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the run stops; every other exception is recorded and
                // the next section proceeds.
                throw;
            }
            catch (Exception ex)
            {
                w.Line("  [FALHA NA ETAPA: " + ex.Message + "]");
                string stepName = BlamedStep();
                DiagPcApi.LogClient("etapa_falha", stepName + ": " + ex.Message);
                // Records the blamed step with grade Bom and the exception message as its detail.
                RecordStep(stepName, Grade.Bom, "Etapa não executada — erro na coleta", ex.Message, "O diagnóstico continuou nas demais etapas; refaça esta se precisar do resultado.");
            }
        }

        internal Task RunSection(string header, Action body, string[] stepNames)
        {
            // Runs a synchronous body on the thread pool so it gets the same timeout and error
            // handling as an async one.
            return RunSectionAsync(header, () => Task.Run(body), stepNames);
        }

        internal void AnalyzeMinidumps()
        {
            // The first argument to Report is fixed for each stage: 25 here, and 63, 70 and 82 in
            // the progress helpers below.
            runner.Report(25, "Analisando minidumps...");
            foreach (string dumpPath in MinidumpParser.FindDumps())
            {
                DumpInfo dump = MinidumpParser.Parse(dumpPath);
                r.Dumps.Add(dump);
                string line;
                if (!dump.Parsed)
                {
                    line = $"  {Path.GetFileName(dumpPath)} | {dump.Timestamp:dd/MM/yyyy HH:mm} | {dump.ParseError}";
                }
                else
                {
                    line = $"  {Path.GetFileName(dumpPath)} | {dump.Timestamp:dd/MM/yyyy HH:mm} | {dump.BugCheckHex} {BugCheckNames.Get(dump.BugCheckCode)} | causador: {dump.FaultingModule ?? "núcleo/indeterminado"}";
                }
                w.Line(line);
            }
            // Checks every dump found, parsed or not, so this message appears only when no dump
            // file exists at all.
            if (r.Dumps.Count == 0)
            {
                w.Line("  Nenhum dump encontrado — sem telas azuis registradas.");
            }
            int total = r.Dumps.Count(d => d.Parsed);
            // Recent means parsed dumps newer than 30 days before the local current time.
            int recent = r.Dumps.Count(d => d.Parsed && d.Timestamp > DateTime.Now.AddDays(-30.0));
            // Grade ladder: no parsed dumps gives Bom; 3 or more recent gives Critico; 1 or 2
            // recent gives Ruim; none recent with at most 2 in total gives Alerta; otherwise Ruim.
            // For example, 4 old dumps and 0 recent gives Ruim.
            Grade grade = total == 0 ? Grade.Bom : (recent >= 3 ? Grade.Critico : (recent >= 1 ? Grade.Ruim : (total <= 2 ? Grade.Alerta : Grade.Ruim)));
            // Dumps blamed on the kernel core or on no module are left out; the rest are grouped
            // by module, most frequent first, as in "x.sys (3x)".
            List<string> culprits = r.Dumps
                .Where(d => d.FaultingModule != null && !d.FaultInKernelCore)
                .GroupBy(d => d.FaultingModule)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key} ({g.Count()}x)")
                .ToList();
            string summary;
            if (total != 0)
            {
                summary = $"{total} tela(s) azul(is), {recent} no último mês" + ((culprits.Count > 0) ? (" — provável causador: " + string.Join(", ", culprits)) : "");
            }
            else
            {
                summary = "Nenhuma tela azul registrada";
            }
            string detail = string.Join("\n", r.Dumps.Select(d => $"{d.Timestamp:dd/MM/yyyy} | {d.BugCheckHex} {BugCheckNames.Get(d.BugCheckCode)} | {d.FaultingModule ?? "?"}"));
            // Names driver culprits when there are any; otherwise it points to WinDbg only if
            // parsed dumps exist, and leaves the suggestion empty if there are none.
            string suggestion = (culprits.Count > 0) ? ("Atualize ou reinstale o(s) driver(s): " + string.Join(", ", culprits) + ".") : ((total > 0) ? "Causa indeterminada pelo cabeçalho — veja o veredicto final e considere análise com WinDbg." : "");
            RecordStep("Telas azuis (BSOD)", grade, summary, detail, suggestion);
        }

        internal async Task CheckRamSlotsAsync()
        {
            // The token only keeps the work from starting once cancellation is already requested;
            // MemorySlots.Get itself is not given it.
            List<RamSlot> slots = await Task.Run(() => MemorySlots.Get(), ct);
            string slotSummary = MemorySlots.Summarize(slots);
            w.Line("  " + slotSummary.Replace("\n", "\n  "));
            // True when the slots report more than one distinct speed; an empty list yields false,
            // but it is graded as Regular first.
            bool mixedSpeeds = slots.Select(s => s.SpeedMhz).Distinct().Count() > 1;
            Grade grade = slots.Count == 0 ? Grade.Regular : (mixedSpeeds ? Grade.Alerta : Grade.Bom);
            string headline;
            if (slots.Count == 0)
            {
                headline = "Não identificado";
            }
            else if (mixedSpeeds)
            {
                headline = $"{slots.Count} pente(s) com velocidades diferentes — roda no mais lento";
            }
            else
            {
                // The list is non-empty here, and all slots share one speed, so the first slot's
                // speed stands for all of them.
                headline = $"{slots.Count} pente(s) {slots.Sum(s => s.CapacityGb):F0} GB @ {slots.First().SpeedMhz} MHz";
            }
            // The upgrade hint is given only for exactly one module under 8 GB; two 4 GB modules
            // get no hint.
            RecordStep("Pentes de RAM", grade, headline, slotSummary, (slots.Count == 1 && slots[0].CapacityGb < 8.0) ? "Upgrade de RAM recomendado — 8 GB é o mínimo para Windows 10/11." : "");
        }

        internal async Task CheckBatteryAsync()
        {
            BatteryInfo battery = await BatteryReport.GetAsync();
            // A null result is recorded as Bom with empty detail, so missing data never lowers the
            // grade.
            if (battery == null)
            {
                w.Line("  Bateria detectada mas sem dados — execute como administrador.");
                RecordStep("Bateria", Grade.Bom, "Dados indisponíveis", "", "");
                return;
            }
            w.Line("  " + battery.Summary);
            // Thresholds: 85% gives Bom, 60% gives Alerta, 40% gives Ruim.
            Grade grade = battery.HealthPercent >= 80.0 ? Grade.Bom : (battery.HealthPercent >= 50.0 ? Grade.Alerta : Grade.Ruim);
            string suggestion;
            if (grade == Grade.Ruim)
            {
                suggestion = "Bateria com saúde crítica — considere troca. Em notebooks usados na tomada, a bateria pode até inchar.";
            }
            else if (grade == Grade.Alerta)
            {
                suggestion = "Bateria com desgaste moderado — autonomia reduzida. Monitore e planeje troca.";
            }
            else
            {
                suggestion = "";
            }
            RecordStep("Bateria", grade, battery.Summary, $"Design: {battery.DesignMwh:N0} mWh | Carga atual: {battery.FullMwh:N0} mWh | Ciclos: {battery.CycleCount}", suggestion);
        }

        internal async Task CheckDpcLatencyAsync()
        {
            (Grade grade, string summary, List<string> lines) = await Task.Run(() => DpcCheck.Run(), ct);
            foreach (string line in lines)
            {
                w.Line("  " + line);
            }
            // The LatencyMon hint is added for Alerta and any grade ordered above it in the Grade
            // enum.
            RecordStep("Latência DPC", grade, summary, string.Join("\n", lines), (grade >= Grade.Alerta) ? "Driver de dispositivo causando atrasos — áudio/vídeo podem travar. Identifique o driver com LatencyMon." : "");
        }

        internal void ReportGpuProgress(string m)
        {
            runner.Report(63, "GPU/VRAM: " + m);
        }

        internal void ReportRamProgress(string m)
        {
            runner.Report(70, "RAM: " + m);
        }

        internal void ReportDefragProgress(string m)
        {
            runner.Report(82, "defrag: " + m);
        }

        /// <summary>
        /// Lets code outside this class write plain report lines through the same writer.
        /// </summary>
        internal void WriteLine(string m)
        {
            w.Line(m);
        }
    }
}
