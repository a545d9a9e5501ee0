/*
 * Builds the plain-text report for a diagnostic run step by step. The full text lives in a locked
 * StringBuilder and is mirrored to a timestamped .txt file under the user's Documents folder. Once
 * the run is finished, the file turns the DiagnosisReport into a chat-style summary, a prioritized
 * action plan and a standalone HTML page. During a run, callers use Begin, then Step and Line as
 * often as needed, then Complete, Fail or Canceled; every one of these except Line rewrites the
 * whole file with a status line on top. Resume and FindInterruptedReport read that status line and
 * the [SESSAO:], [PEDIDO:], NOTA and [STEP_DONE:] markers back to continue a run that stopped. Two
 * JSON files in the same folder keep the last run's grades for CompareWithPrevious and the whole
 * last report for re-export.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DiagPC;

/// <summary>
/// Instance members serve the one report being written; the static members work on finished reports
/// and on the shared files in ReportDir.
/// </summary>
public class ReportWriter
{
    /// <summary>
    /// Recomputed on every access from the current user's Documents folder; the constructor,
    /// SaveState, SaveLastReport and the default ExportHtml path all write inside it.
    /// </summary>
    public static string ReportDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DiagPC");

    /// <summary>
    /// The constructor sets this to a new timestamped name; Resume replaces it with the file being
    /// resumed, so later writes go back into that same file.
    /// </summary>
    public string FilePath { get; private set; }
    /// <summary>
    /// Raised on the calling thread with each text passed to Line, and with '▶ ' plus the name on
    /// each Step, so a listener can echo progress as it happens.
    /// </summary>
    public event Action<string>? OnLine;
    /// <summary>
    /// Raised after every full rewrite of the file (Begin, Step, Complete, Fail, Canceled) but not
    /// after Line, which only appends.
    /// </summary>
    public event Action? OnSync;
    /// <summary>
    /// Begin writes this trimmed into the banner, so it must be set before Begin to appear; Resume
    /// restores it from the [PEDIDO:] marker.
    /// </summary>
    public string? Pedido { get; set; }      // id do pedido/OS (entra no relatório)
    public string EtapaAtual => _currentStep;
    /// <summary>
    /// Maps the internal status to a lowercase word by substring, testing in this order; for
    /// example CONCLUÍDO contains CONCLU and gives concluido, while the initial EM ANDAMENTO
    /// matches none and falls through to andamento.
    /// </summary>
    public string StatusApi => _status.Contains("CANCEL") ? "cancelado"
        : _status.Contains("ERRO") ? "erro"
        : _status.Contains("CONCLU") ? "concluido" : "andamento";

    // Retomada: sessão e etapas já concluídas de um relatório interrompido
    public string Sessao { get; private set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Case-insensitive, so the markers [STEP_DONE:Rede] and [STEP_DONE:REDE] count as one
    /// completed step.
    /// </summary>
    public HashSet<string> CompletedSteps { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Resume adds one entry per marker in file order, so a step marked twice appears twice here
    /// but only once in CompletedSteps.
    /// </summary>
    public List<StepResult> ResumedSteps { get; } = new();         // resultados reidratados
    /// <summary>
    /// Taken from the 'etapa atual' part of the resumed file's first line; stays null on a freshly
    /// created report.
    /// </summary>
    public string? InterruptedStep { get; private set; }           // etapa onde a máquina travou
    /// <summary>
    /// The trimmed last non-empty line after the status line; stays null when nothing follows it.
    /// </summary>
    public string? LastLineBeforeResume { get; private set; }      // último texto antes de travar

    /// <summary>
    /// Holds the whole report except the status line, and also serves as the lock object for every
    /// read and write of the text.
    /// </summary>
    private readonly StringBuilder _sb = new();
    /// <summary>
    /// Matched by substring in StatusApi and FindInterruptedReport, so the exact spellings EM
    /// ANDAMENTO, CONCLUÍDO, ERRO and CANCELADO matter.
    /// </summary>
    private string _status = "EM ANDAMENTO";
    /// <summary>
    /// Shown in the status line until the first Step call replaces it.
    /// </summary>
    private string _currentStep = "inicializando";

    public ReportWriter()
    {
        // Creates the folder before the file name is chosen so the first Flush has somewhere to
        // write; an existing folder is left as it is.
        Directory.CreateDirectory(ReportDir);
        // The timestamp has one-second resolution, so two writers created within the same second
        // get the same path.
        FilePath = Path.Combine(ReportDir, $"Diagnostico_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
    }

    public string Snapshot()
    {
        // Puts the status line first and separates it with a blank line; Resume takes everything
        // before the first newline as this line. Example: "[STATUS: EM ANDAMENTO — etapa atual:
        // Rede]", a blank line, then the body.
        lock (_sb) return $"[STATUS: {_status} — etapa atual: {_currentStep}]\n\n" + _sb;
    }

    /// <summary>
    /// Writes the banner, including the machine-readable session marker that Resume finds with a
    /// regex, then rewrites the file and notifies listeners.
    /// </summary>
    public void Begin(string title)
    {
        lock (_sb)
        {
            _sb.AppendLine("========================================");
            _sb.AppendLine("  DiagPC — RELATÓRIO DE DIAGNÓSTICO");
            _sb.AppendLine("========================================");
            _sb.AppendLine($"[SESSAO:{Sessao}]");
            // Written only when Pedido is non-blank; the bracketed copy is for Resume and the '#'
            // copy is for people, and both use the trimmed value.
            if (!string.IsNullOrWhiteSpace(Pedido)) { _sb.AppendLine($"[PEDIDO:{Pedido.Trim()}]"); _sb.AppendLine($"OS / Pedido: #{Pedido.Trim()}"); }
            _sb.AppendLine($"Iniciado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            _sb.AppendLine();
        }
        // Runs after the lock is released because Snapshot, called inside Flush, takes the same
        // lock again.
        Flush(); OnSync?.Invoke();
    }

    /// <summary>
    /// Records the step as current, adds an upper-case divider, echoes it with a '▶ ' prefix and
    /// rewrites the whole file. The status line then names this step, which is what Resume reports
    /// as InterruptedStep if the run stops inside it.
    /// </summary>
    public void Step(string name)
    {
        _currentStep = name;
        lock (_sb) { _sb.AppendLine(); _sb.AppendLine($"──── {name.ToUpperInvariant()} ────"); }
        OnLine?.Invoke("▶ " + name);
        Flush(); OnSync?.Invoke();
    }

    /// <summary>
    /// Low-cost per-line write: the text goes into the buffer and is appended to the file without
    /// touching the status line. The status line keeps showing the last full rewrite until the next
    /// Step, Complete, Fail or Canceled rebuilds the file from the buffer.
    /// </summary>
    public void Line(string text = "")
    {
        lock (_sb) _sb.AppendLine(text);
        OnLine?.Invoke(text);
        // flush incremental do texto bruto (não o snapshot inteiro) pra ser O(tamanho desta linha)
        try { File.AppendAllText(FilePath, text + Environment.NewLine); } catch { }
    }

    public void Complete()
    {
        // Only an in-progress status becomes CONCLUÍDO, so a run already marked by Fail or
        // Canceled keeps that status even though the closing banner is still appended.
        if (_status == "EM ANDAMENTO") _status = "CONCLUÍDO";
        lock (_sb)
        {
            _sb.AppendLine();
            _sb.AppendLine("========================================");
            _sb.AppendLine("  DIAGNÓSTICO CONCLUÍDO");
            _sb.AppendLine($"  Finalizado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            _sb.AppendLine("========================================");
        }
        Flush(); OnSync?.Invoke();
    }

    /// <summary>
    /// Fail and Canceled change only the status and rewrite the file; they append no text, so the
    /// outcome shows only in the status line and in StatusApi.
    /// </summary>
    public void Fail() { _status = "ERRO"; Flush(); OnSync?.Invoke(); }
    public void Canceled() { _status = "CANCELADO"; Flush(); OnSync?.Invoke(); }
    /// <summary>
    /// Overwrites the file with the status line plus the buffer; I/O errors are swallowed, and the
    /// file keeps its previous content until a later write succeeds.
    /// </summary>
    private void Flush() { try { File.WriteAllText(FilePath, Snapshot()); } catch { } }

    // ===== estado do último diagnóstico (base da comparação com o próximo) =====
    public static string StatePath => Path.Combine(ReportDir, "ultimo_estado.json");
    /// <summary>
    /// Overwrites the single comparison file with this run's date, each step's grade name and a few
    /// health figures. CompareWithPrevious reads the same file, so it has to run before this call
    /// to compare against the earlier run rather than against this one.
    /// </summary>
    public static void SaveState(DiagnosisReport r)
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            // A duplicate StepName makes ToDictionary throw; the catch then leaves the earlier
            // file unchanged. The bsods figure counts only dumps whose Parsed flag is set.
            var state = new
            {
                data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                etapas = r.Steps.ToDictionary(s => s.StepName, s => FullDiagnosticRunner.GradeName(s.Grade)),
                resumo = new
                {
                    bsods = r.Dumps.Count(d => d.Parsed),
                    eventos = r.Events.Count,
                    smartOk = r.Health.SmartOk,
                    bateria = r.Health.BatteryHealthPercent,
                    notebook = r.Health.IsNotebook
                }
            };
            // Indented JSON whose keys are the anonymous type's member names; CompareWithPrevious
            // looks up data and etapas by exactly these names.
            File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(
                state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // ===== último relatório (pra reexportar em outro formato sem re-diagnosticar) =====
    public static string LastReportJsonPath => Path.Combine(ReportDir, "ultimo_relatorio.json");
    /// <summary>
    /// Serialized with property names as written, so renaming a property would stop LoadLastReport
    /// from reading files saved before the rename.
    /// </summary>
    private sealed class LastReportFile { public DiagnosisReport? Report { get; set; } public string GeradoEm { get; set; } = ""; public string TxtPath { get; set; } = ""; }

    /// <summary>
    /// Stores the whole report and the .txt path with default serializer options, replacing the
    /// previous file; any failure is swallowed.
    /// </summary>
    public static void SaveLastReport(DiagnosisReport r, string txtPath)
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            var file = new LastReportFile { GeradoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), TxtPath = txtPath, Report = r };
            File.WriteAllText(LastReportJsonPath, System.Text.Json.JsonSerializer.Serialize(file));
        }
        catch { }
    }

    // Retoma um relatório .txt que ficou EM ANDAMENTO (crash/queda).
    // Devolve null se o arquivo não existe ou não pôde ser lido.
    public static ReportWriter? Resume(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            string all = File.ReadAllText(path);
            // só a primeira linha (cabeçalho de status) tem o último status confiável
            int firstNewline = all.IndexOf('\n');
            // Without any newline the whole text is treated as the status line and the body is
            // empty. Example: "[STATUS: X — etapa atual: Rede]\n\nbody" gives that bracketed
            // header and the content "\nbody".
            string header = firstNewline >= 0 ? all[..firstNewline] : all;
            string content = firstNewline >= 0 ? all[(firstNewline + 1)..] : "";

            // Going through the constructor still creates the folder and picks a timestamped name,
            // which the initializer then replaces with the resumed path; Sessao starts as a fresh
            // GUID and is replaced only if the marker is found.
            var rw = new ReportWriter { FilePath = path };
            // Takes the first session marker anywhere in the file and requires exactly 36 hex
            // digits or hyphens, the length of a standard GUID string.
            var sessaoM = Regex.Match(all, @"\[SESSAO:([0-9a-fA-F-]{36})\]");
            if (sessaoM.Success) rw.Sessao = sessaoM.Groups[1].Value;
            var pedidoM = Regex.Match(all, @"\[PEDIDO:([^\]]+)\]");
            if (pedidoM.Success) rw.Pedido = pedidoM.Groups[1].Value.Trim();
            // Captures lazily up to the first ']' after 'etapa atual: ', so "[STATUS: EM ANDAMENTO
            // — etapa atual: Rede]" yields Rede.
            var curM = Regex.Match(header, @"etapa atual: (.+?)\]");
            if (curM.Success) rw.InterruptedStep = curM.Groups[1].Value.Trim();

            // recupera etapas concluídas + notas (marcadores que sobrevivem no texto bruto)
            Grade lastGrade = Grade.Bom;
            // Together with lastGrade, this carries forward between markers, as the comment inside
            // the loop describes.
            string lastSummary = "";
            // Splitting on '\n' leaves a trailing '\r' on Windows line endings; the NOTA pattern's
            // closing \s* absorbs it, and the STEP_DONE pattern stops at ']'.
            foreach (var l in content.Split('\n'))
            {
                // A NOTA line sets the grade and summary for the next STEP_DONE marker. For
                // example, ">>> NOTA: ALERTA — 2 avisos  (3s)" followed by "[STEP_DONE:Rede]" yields
                // Rede / Alerta / "2 avisos": the duration RecordStep appends is not part of the
                // summary. A step with no NOTA of its own inherits the previous
                // step's values, starting from Bom with an empty summary. Either an em dash or a
                // hyphen is accepted as the separator.
                var mNota = Regex.Match(l, @">>> NOTA:\s*(\S+)\s*[—\-]\s*(.*?)(?:  \([^()]*\))?\s*$");
                // continue stops a NOTA line from also being tested as a STEP_DONE marker.
                if (mNota.Success) { lastGrade = ParseGrade(mNota.Groups[1].Value); lastSummary = mNota.Groups[2].Value.Trim(); continue; }
                // The lazy capture ends at the first ']', so a recovered step name never contains
                // ']'.
                var mDone = Regex.Match(l, @"\[STEP_DONE:(.+?)\]");
                if (mDone.Success)
                {
                    string name = mDone.Groups[1].Value.Trim();
                    rw.CompletedSteps.Add(name);
                    rw.ResumedSteps.Add(new StepResult { StepName = name, Grade = lastGrade, Summary = lastSummary });
                }
            }
            // A second pass over the body; the last non-blank line, trimmed, is stored in
            // LastLineBeforeResume.
            string? lastLine = content.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            if (lastLine != null) rw.LastLineBeforeResume = lastLine;

            // The rebuilt buffer is the old body without its old status line, so the next Snapshot
            // supplies a fresh one; trailing blank lines are removed before the resume banner.
            rw._sb.AppendLine(content.TrimEnd());
            rw._sb.AppendLine();
            rw._sb.AppendLine($"── RETOMADA em {DateTime.Now:dd/MM/yyyy HH:mm:ss} — continuando de onde parou ──");
            // Rewrites the file right away, so its status line becomes EM ANDAMENTO with etapa
            // atual 'inicializando' until the caller's next Step. OnSync is not raised because no
            // handler can be attached to rw yet.
            rw.Flush();
            return rw;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads the first word of a NOTA line case-insensitively, accepting accented and unaccented
    /// spellings; any unrecognized word falls back to Bom.
    /// </summary>
    private static Grade ParseGrade(string s) => s.Trim().ToUpperInvariant() switch
    {
        "ÓTIMO" or "OTIMO" => Grade.Otimo,
        "BOM" => Grade.Bom,
        "ALERTA" => Grade.Alerta,
        "RUIM" => Grade.Ruim,
        "CRÍTICO" or "CRITICO" => Grade.Critico,
        _ => Grade.Bom
    };

    /// <summary>Procura na pasta do DiagPC o último relatório que ficou EM ANDAMENTO.</summary>
    public static string? FindInterruptedReport()
    {
        try
        {
            if (!Directory.Exists(ReportDir)) return null;
            // Sorts newest first by last write time, but only that first file is examined, since
            // the loop body returns on its first pass either way.
            foreach (var f in Directory.GetFiles(ReportDir, "Diagnostico_*.txt").OrderByDescending(File.GetLastWriteTime))
            {
                string h = File.ReadAllText(f);
                // Looks for the in-progress status text anywhere in the file; the status line
                // carries it while a run is unfinished.
                if (h.Contains("[STATUS: EM ANDAMENTO")) return f;
                return null; // o mais recente já terminou — nada a retomar
            }
        }
        catch { }
        // Also reached when the folder has no matching files or when reading fails.
        return null;
    }

    /// <summary>
    /// Reverses SaveLastReport. Returns null when the file is missing or cannot be parsed, or when
    /// it holds no report or a report with zero steps, so callers never receive an empty report to
    /// re-export.
    /// </summary>
    public static (DiagnosisReport report, string txtPath, string geradoEm)? LoadLastReport()
    {
        try
        {
            if (!File.Exists(LastReportJsonPath)) return null;
            var file = System.Text.Json.JsonSerializer.Deserialize<LastReportFile>(File.ReadAllText(LastReportJsonPath));
            if (file?.Report == null || file.Report.Steps.Count == 0) return null;
            // A JSON null in either string becomes an empty string.
            return (file.Report, file.TxtPath ?? "", file.GeradoEm ?? "");
        }
        catch { return null; }
    }

    // ===== comparação com o diagnóstico anterior =====
    public static string? CompareWithPrevious(DiagnosisReport r)
    {
        try
        {
            // Null means no earlier state was saved or it could not be read; a missing data or
            // etapas property throws and also ends as null.
            if (!File.Exists(StatePath)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(StatePath));
            var root = doc.RootElement;
            string prevDate = root.GetProperty("data").GetString() ?? "";
            var diffs = new StringBuilder();
            diffs.AppendLine($"Comparativo com diagnóstico anterior ({prevDate}):");
            bool any = false;
            var etapas = root.GetProperty("etapas");
            // Only steps present in both runs are compared; steps that are new in this run, or
            // missing from it, produce no line.
            foreach (var s in r.Steps)
            {
                if (etapas.TryGetProperty(s.StepName, out var prev))
                {
                    string prevG = prev.GetString() ?? "";
                    string curG = FullDiagnosticRunner.GradeName(s.Grade);
                    // Compares the stored grade text with GradeName of the current grade, so each
                    // line reads '  StepName: previous → current' in the same wording SaveState
                    // wrote.
                    if (prevG != curG) { any = true; diffs.AppendLine($"  {s.StepName}: {prevG} → {curG}"); }
                }
            }
            // The dated first line is always present, so a successful comparison never returns an
            // empty string.
            if (!any) diffs.AppendLine("  Nenhuma mudança de nota desde o último diagnóstico.");
            return diffs.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a short message that uses *bold* and _italic_ markers in the style of chat apps: a
    /// header, the overall grade, up to three suspects, up to four problem steps and the action
    /// plan.
    /// </summary>
    public static string BuildExecutiveSummary(DiagnosisReport r)
    {
        var sb = new StringBuilder();
        // The highest Grade value among the steps is taken as the overall grade; with no steps it
        // is Otimo.
        Grade worst = r.Steps.Count > 0 ? r.Steps.Max(s => s.Grade) : Grade.Otimo;
        sb.AppendLine($"🩺 *Diagnóstico BRAVOFEN*");
        if (!string.IsNullOrWhiteSpace(r.PedidoId)) sb.AppendLine($"📋 *OS / Pedido: #{r.PedidoId.Trim()}*");
        sb.AppendLine($"📅 {r.GeneratedAt:dd/MM/yyyy HH:mm} — {(r.Health.IsNotebook ? "Notebook" : "Desktop")}");
        if (!string.IsNullOrEmpty(r.TecnicoContato)) sb.AppendLine($"🔧 Técnico: {r.TecnicoContato}");
        sb.AppendLine($"⭐ *Nota geral: {FullDiagnosticRunner.GradeName(worst)}*");
        sb.AppendLine();

        // Suspects (root cause)
        if (r.Suspects.Count > 0 && r.Suspects[0].Category != SuspectCategory.Unknown)
        {
            // The section appears only when the first suspect's category is known; it then lists
            // the first three suspects whatever their categories.
            sb.AppendLine("*O que provavelmente causou o problema:*");
            foreach (var s in r.Suspects.Take(3))
                sb.AppendLine($"• {s.Title}");
            sb.AppendLine();
        }

        // Key problems
        var problems = r.Steps.Where(s => s.Grade >= Grade.Alerta).Take(4).ToList();
        // Problems are the first four steps graded Alerta or higher, taken in step order rather
        // than sorted by severity.
        if (problems.Count > 0)
        {
            sb.AppendLine("*Pontos de atenção:*");
            foreach (var s in problems)
                sb.AppendLine($"• {s.StepName}: {FullDiagnosticRunner.GradeName(s.Grade)} — {s.Summary}");
            sb.AppendLine();
        }

        // Action plan
        var plan = BuildActionPlan(r);
        if (plan.Count > 0)
        {
            sb.AppendLine("*Plano de correção sugerido:*");
            // Indexed by priority minus one; BuildActionPlan emits only priorities 1 to 4, which
            // match these four icons.
            string[] icons = { "🔴", "🟠", "🟡", "🟢" };
            foreach (var (priority, action) in plan)
                sb.AppendLine($"{icons[priority - 1]} {action}");
            sb.AppendLine();
        }

        sb.AppendLine("_Relatório completo disponível em HTML._");
        return sb.ToString();
    }

    /// <summary>
    /// Derives (priority, action) pairs from step names, grades, suggestions and health data. Step
    /// names are matched by exact string, so a step whose name differs stops contributing its rule
    /// without any error.
    /// </summary>
    public static List<(int priority, string action)> BuildActionPlan(DiagnosisReport r)
    {
        var plan = new List<(int priority, string action)>();

        // Urgent (P1)
        if (r.Steps.Any(s => s.StepName == "Saúde dos discos (SMART)" && s.Grade == Grade.Critico))
            plan.Add((1, "BACKUP AGORA — o disco está falhando. Substitua o disco antes que perca os dados."));
        if (r.Steps.Any(s => s.StepName == "Memória RAM" && s.Grade == Grade.Critico))
            plan.Add((1, "Teste a memória com MemTest86+ em pendrive. Se confirmar defeito, troque o pente."));
        // Temperature, CPU stress and GPU stress trigger at Ruim or above, while the disk and RAM
        // rules above trigger only at Critico.
        if (r.Steps.Any(s => s.StepName == "Temperatura" && s.Grade >= Grade.Ruim))
            plan.Add((1, "Temperatura crítica — limpeza de coolers + pasta térmica nova. Se persistir, limite a CPU em 90%."));
        if (r.Steps.Any(s => s.StepName == "Estresse de CPU" && s.Grade >= Grade.Ruim))
            plan.Add((1, "Instabilidade sob carga — teste a fonte de alimentação e desative qualquer overclock/XMP."));
        if (r.Steps.Any(s => s.StepName == "Estresse de GPU" && s.Grade >= Grade.Ruim))
            plan.Add((1, "Instabilidade de vídeo sob carga (TDR) — instale o driver de vídeo oficial certificado pelo fabricante."));

        // Software fixes by diagnosis (P2)
        var swFixes = new List<string>();
        // Any step, whatever its name, whose suggestion mentions 'driver' in any case and whose
        // grade is Alerta or higher adds the driver item.
        if (r.Steps.Any(s => s.Suggestion.Contains("driver", StringComparison.OrdinalIgnoreCase) && s.Grade >= Grade.Alerta))
            swFixes.Add("atualizar drivers");
        if (r.Steps.Any(s => s.StepName == "Desempenho do sistema" && s.Grade >= Grade.Ruim))
            swFixes.Add("limpar disco e desfragmentar (se HDD)");
        if (r.Steps.Any(s => s.StepName == "BitLocker" && s.Grade >= Grade.Alerta))
            swFixes.Add("desativar BitLocker");
        // These two are always added, so the priority-2 line exists whenever no 'Correções
        // automáticas' step is present, even if none of the conditional fixes matched.
        swFixes.Add("reparar Windows (SFC + DISM)");
        swFixes.Add("agendar Windows Update");

        if (!r.Steps.Any(s => s.StepName == "Correções automáticas"))
            plan.Add((2, "Correções do DiagPC (botão 🔧): " + string.Join(" · ", swFixes)));

        // BSOD-specific drivers (P3)
        if (r.Steps.Any(s => s.StepName == "Telas azuis (BSOD)" && s.Grade >= Grade.Ruim))
        {
            // Dumps blamed on a named module and not flagged FaultInKernelCore are grouped by
            // module, and the two most frequent are listed. Example: three dumps in a.sys, one in
            // b.sys and two flagged FaultInKernelCore give "a.sys, b.sys".
            var faulty = r.Dumps.Where(d => d.FaultingModule != null && !d.FaultInKernelCore)
                .GroupBy(d => d.FaultingModule!).OrderByDescending(g => g.Count()).Take(2).Select(g => g.Key).ToList();
            string modList = string.Join(", ", faulty);
            // The video-driver wording is chosen when the joined module list contains any of the
            // three listed names, compared case-sensitively.
            plan.Add((3, modList.Contains("nvlddmkm") || modList.Contains("amdkmd") || modList.Contains("igdkmd")
                ? "Reinstalar driver de vídeo com DDU (modo segurança): " + modList
                : "Reinstalar driver(s) apontado(s): " + modList));
        }

        // Upgrade opportunities (P3)
        if (r.Steps.Any(s => s.StepName == "Saúde dos discos (SMART)" && s.Suggestion.Contains("SSD")))
            plan.Add((3, "Upgrade HDD → SSD — maior ganho de desempenho."));
        // Detects this case by the literal text '1 pente' in either the summary or the detail of
        // the 'Pentes de RAM' step.
        if (r.Steps.Any(s => s.StepName == "Pentes de RAM" && (s.Summary.Contains("1 pente") || s.Detail.Contains("1 pente"))))
            plan.Add((3, "Oportunidade de upgrade: Memória em canal único (Single Channel). A adição de um segundo pente ativa Dual Channel e melhora significativamente a fluidez e os gráficos integrados."));
        if (r.Steps.Any(s => s.StepName == "Programas de inicialização" && s.Grade >= Grade.Alerta))
            plan.Add((3, "Reduzir programas na inicialização (Ctrl+Shift+Esc > Inicializar)."));
        if (r.Steps.Any(s => s.StepName == "Rede" && s.Grade >= Grade.Alerta))
            plan.Add((3, "Revisar rede: teste cabo/WiFi, reinicie o roteador, verifique DNS."));

        // Notebook-specific (P4)
        if (r.Health.BatteryHealthPercent.HasValue && r.Health.BatteryHealthPercent.Value < 60)
            plan.Add((4, "Troca de bateria recomendada (saúde < 60%)."));

        // Counts products whose name lacks 'Defender' and needs two or more of them. Example:
        // Defender plus two others gives 2 and adds the item, while a single other product does
        // not.
        if (r.Health.AntivirusProducts.Count(a => !a.Contains("Defender", StringComparison.OrdinalIgnoreCase)) > 1)
            plan.Add((4, "Remover antivírus extras — mantenha apenas o Defender."));

        // Maintenance (P4)
        if (plan.All(p => p.priority > 1))
            plan.Add((4, "Equipamento estável — manutenção preventiva em 6 meses."));

        // OrderBy is stable, so items of equal priority keep the order they were added in; the
        // maintenance item above is added only when no priority-1 item exists.
        return plan.OrderBy(p => p.priority).ToList();
    }

    /// <summary>
    /// Writes a self-contained HTML page with inline CSS and an inline image, and returns the path
    /// used. includeAll adds a suffix to the default file name; a caller-supplied path is used as
    /// given and overwritten.
    /// </summary>
    public static string ExportHtml(DiagnosisReport r, string? path = null, bool includeAll = false)
    {
        string GetStepIcon(string name)
        {
            return name switch
            {
                "Saúde dos discos (SMART)" => "💽",
                "Histórico de falhas (Event Viewer)" => "📋",
                "Telas azuis (BSOD)" => "💥",
                "Temperatura" => "🌡\uFE0F",
                "Desempenho do sistema" => "🐌",
                "Tempo de boot" => "⏱\uFE0F",
                "Programas de inicialização" => "📥",
                "Rede" => "📶",
                "Pentes de RAM" => "🧩",
                "Bateria" => "🔋",
                "Benchmark de disco" => "💿",
                "Latência DPC" => "⏱\uFE0F",
                "Estresse de CPU" => "🔥",
                "Estresse de GPU" => "🎮",
                "Memória RAM" => "🧠",
                "Fragmentação de disco" => "🧩",
                "Periféricos" => "🔌",
                "Drivers" => "💾",
                "Tela e resolução" => "📺",
                "BitLocker" => "🔒",
                "Placa de vídeo dedicada" => "🖥\uFE0F",
                "Correções automáticas" => "🔧",
                "Comparativo de máquinas" => "🏆",
                _ => "⚙\uFE0F"
            };
        }

        string suffix = includeAll ? "_tecnico" : "";
        // The default name follows the report's GeneratedAt, so exporting the same report twice
        // writes to the same file.
        if (path == null) path = Path.Combine(ReportDir, $"Diagnostico_{r.GeneratedAt:yyyyMMdd_HHmmss}{suffix}.html");
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang='pt-BR'><head><meta charset='utf-8'>");
        sb.AppendLine("<meta name='viewport' content='width=device-width, initial-scale=1'>");
        sb.AppendLine("<title>Laudo Técnico de Diagnóstico e Correção — DiagPC</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(":root { --primary: #0f2c59; --bg: #f8fafc; --card-bg: #ffffff; --text-main: #1e293b; --text-muted: #64748b; --border: #e2e8f0; }");
        sb.AppendLine("* { box-sizing: border-box; margin: 0; padding: 0; }");
        sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background-color: var(--bg); color: var(--text-main); line-height: 1.5; padding: 24px; }");
        sb.AppendLine(".container { max-width: 1040px; margin: 0 auto; }");
        sb.AppendLine(".header-card { background: linear-gradient(135deg, #0f2c59 0%, #1e3a8a 100%); color: #ffffff; border-radius: 16px; padding: 26px 30px; margin-bottom: 24px; box-shadow: 0 10px 25px -5px rgba(15,44,89,0.25); display: flex; justify-content: space-between; align-items: center; flex-wrap: wrap; gap: 20px; }");
        sb.AppendLine(".brand-title { font-size: 24px; font-weight: 800; display: flex; align-items: center; gap: 10px; }");
        sb.AppendLine(".brand-badge { background: rgba(255,255,255,0.2); padding: 4px 10px; border-radius: 6px; font-size: 13px; font-weight: 600; }");
        sb.AppendLine(".brand-sub { color: #cbd5e1; font-size: 14px; margin-top: 4px; }");
        sb.AppendLine(".header-meta { display: flex; flex-wrap: wrap; gap: 18px; margin-top: 12px; font-size: 13px; color: #e2e8f0; }");
        sb.AppendLine(".qr-box { background: #ffffff; padding: 10px; border-radius: 12px; text-align: center; box-shadow: 0 4px 12px rgba(0,0,0,0.15); min-width: 130px; }");
        sb.AppendLine(".kpi-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(190px, 1fr)); gap: 12px; margin-bottom: 24px; }");
        sb.AppendLine(".kpi-card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 12px; padding: 14px 16px; box-shadow: 0 2px 4px rgba(0,0,0,0.02); }");
        sb.AppendLine(".kpi-label { font-size: 11px; font-weight: 700; text-transform: uppercase; color: var(--text-muted); letter-spacing: 0.5px; }");
        sb.AppendLine(".kpi-value { font-size: 17px; font-weight: 800; margin-top: 4px; color: var(--text-main); }");
        sb.AppendLine(".kpi-desc { font-size: 12px; color: var(--text-muted); margin-top: 2px; }");
        sb.AppendLine(".section-card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 14px; padding: 20px; margin-bottom: 24px; box-shadow: 0 4px 6px -1px rgba(0,0,0,0.04); }");
        sb.AppendLine(".section-title { font-size: 18px; font-weight: 800; color: var(--primary); display: flex; align-items: center; gap: 8px; margin-bottom: 14px; }");
        sb.AppendLine(".plan-item { display: flex; align-items: flex-start; gap: 10px; padding: 10px 14px; border-radius: 8px; margin-bottom: 8px; font-size: 13.5px; }");
        sb.AppendLine(".plan-p1 { background: #fef2f2; border-left: 4px solid #ef4444; color: #991b1b; }");
        sb.AppendLine(".plan-p2 { background: #fffbeb; border-left: 4px solid #f59e0b; color: #92400e; }");
        sb.AppendLine(".plan-p3 { background: #f0fdf4; border-left: 4px solid #10b981; color: #166534; }");
        sb.AppendLine(".test-card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 12px; margin-bottom: 12px; overflow: hidden; box-shadow: 0 2px 4px rgba(0,0,0,0.02); }");
        sb.AppendLine(".test-card-top { padding: 14px 18px; display: flex; justify-content: space-between; align-items: center; border-bottom: 1px solid #f1f5f9; background: #fafbfc; }");
        sb.AppendLine(".test-title-area { display: flex; align-items: center; gap: 10px; }");
        sb.AppendLine(".test-icon { font-size: 20px; }");
        sb.AppendLine(".test-name { font-size: 15px; font-weight: 700; color: var(--text-main); }");
        sb.AppendLine(".test-badge { padding: 3px 10px; border-radius: 20px; font-size: 11px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.5px; }");
        sb.AppendLine(".test-time { font-size: 12px; color: var(--text-muted); margin-left: 10px; }");
        sb.AppendLine(".test-body { padding: 16px 18px; }");
        sb.AppendLine(".test-summary { font-size: 14px; font-weight: 600; color: #334155; margin-bottom: 10px; }");
        sb.AppendLine(".test-detail-box { background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 8px; padding: 10px 14px; font-family: ui-monospace, SFMono-Regular, Menlo, Monaco, Consolas, monospace; font-size: 12px; color: #475569; white-space: pre-wrap; word-break: break-word; line-height: 1.5; max-height: 220px; overflow-y: auto; }");
        sb.AppendLine(".test-action-box { margin-top: 10px; background: #fffbeb; border: 1px solid #fde68a; border-radius: 8px; padding: 10px 14px; font-size: 13px; color: #92400e; display: flex; align-items: flex-start; gap: 8px; }");
        // Fixed bottom-right bar holding the button that calls window.print().
        sb.AppendLine(".action-bar { position: fixed; bottom: 20px; right: 24px; display: flex; gap: 10px; z-index: 100; }");
        sb.AppendLine(".btn-print { background: #0f2c59; color: #ffffff; border: none; padding: 12px 20px; border-radius: 30px; font-weight: 700; font-size: 14px; cursor: pointer; box-shadow: 0 4px 15px rgba(15,44,89,0.35); display: flex; align-items: center; gap: 8px; }");
        sb.AppendLine(".btn-print:hover { background: #1e3a8a; }");
        sb.AppendLine(".footer { text-align: center; padding: 24px 10px; color: var(--text-muted); font-size: 12px; border-top: 1px solid var(--border); margin-top: 32px; }");
        sb.AppendLine("table { border-collapse: collapse; width: 100%; margin-top: 10px; font-size: 12.5px; } th, td { border: 1px solid #e2e8f0; padding: 8px 12px; text-align: left; } th { background: #f1f5f9; color: #334155; }");
        // When printing, the floating button is hidden and test cards avoid being split across
        // pages.
        sb.AppendLine("@media print { body { padding: 0; background: #fff; } .action-bar { display: none; } .header-card { box-shadow: none; border: 1px solid #ccc; } .test-card { break-inside: avoid; page-break-inside: avoid; } }");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<div class='container'>");

        // Embedded PNG as a data URI so the page needs no separate image file; it is shown in the
        // header's qr-box.
        string qrDataUri = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAKAAAACgAQMAAACxAfVuAAAABlBMVEX///8AAABVwtN+AAAACXBIWXMAAA7EAAAOxAGVKw4bAAAC6klEQVRIia2WMa6sMAxFjVzQkQ1Ek21QILGlTEdFMhXdsCWkKdhGpGwAOooI/5v3/vvVK4j40B2kEF/b1yb67XFyku0lkLbB6poGAbgOLTW9iISGKPro5Qj0KIBPeVP12WjkGefWfEQphN1TXtFr0irU7IshvxarlUj0BpH9B5jD3D/ezEEFx1Oin9ivQYjcPT9v/YyztnHSP8pfhF8ZXSwpnKmMsP+X5kvQyZxGfpsXErVRrZ1uw12oFqKx30MVXMKPjI/HWQCfy9jLYs0r2Vw2Ufh4FECLovGdSy442QLxFJezAFYoG6ikiTei4OKUaiqAat36OSnZIyqEDz2kPtyFDTQ6WRLExp1JDwYqFcD2mSzPcRdPDi8JVCqA9cke75vnhD7WQ1zPAji2tvf9nkYjmsQbr9vbsMFL/QuaI+tI28QrFUAlKBjGMdomSgOM5SiBI8oWH+KMilcaKqX6UQAriDuS1Y2RHE8YInzxOnSroOfIzII0G8/y5Qx3oc+VTFVQ+Z56YNjadQhX7OXjUTiz2UKNe6KPrkMnvqMe1wkqoRn5YCmBT0QCI4BGiIw9elnoNlyoq9IzKxU3FM7X7LoObS2YXVZXMfcR0mby3LwM3fpK1GHGwAg8enn6zvtVSPX82TjbmzMbXOl7TFyGTWsx42BBGE9KDjPp/nEXVsuYTdLsmJgYOywM478Om5Z4R5DWeGhVs6B0CmC1yoK0xhkz28cJn3MbXocLkgyVCBMT5+Lklu5ChaxnZ3jD1pSGL+Squw7H3vO+5LKZ4xYGjT2kBDaE7sGl8gpjzYRLLWcBVEeVqrwFxY0lWwC1JdAt6vPGzoCGgyAQWZZwF+LBmJAAZ9AKtnbwWgKxWfVYNLNK2ARcwuR6FEDsdbxnE4AvkZloYFzpOsyu+HerhKmiCWU9/wd8wxmge9z0QD/r63XY2bwaYZGAtZhDtyUQYXZYC3GiUB4SXo4SmEVGivnUFKzAVFN93oW/PX8A4rEwRDec9JoAAAAASUVORK5CYII=";

        sb.AppendLine("<div class='header-card'><div>");
        sb.AppendLine("<div class='brand-title'><span>BRAVOFEN Informática</span><span class='brand-badge'>DiagPC</span></div>");
        sb.AppendLine("<div class='brand-sub'>Laudo Técnico de Diagnóstico de Hardware & Manutenção</div>");
        sb.AppendLine("<div class='header-meta'>");
        // Text that comes from the machine or the user is HTML-encoded before it is inserted.
        if (!string.IsNullOrEmpty(r.PedidoId))
            sb.AppendLine($"<div><b>OS / Pedido:</b> #{System.Net.WebUtility.HtmlEncode(r.PedidoId)}</div>");
        sb.AppendLine($"<div><b>Data:</b> {r.GeneratedAt:dd/MM/yyyy HH:mm}</div>");
        sb.AppendLine($"<div><b>Sistema:</b> {System.Net.WebUtility.HtmlEncode(r.Health.OsInfo)}</div>");
        sb.AppendLine($"<div><b>Tipo:</b> {(r.Health.IsNotebook ? "Notebook" : "Desktop")}</div>");
        if (!string.IsNullOrEmpty(r.TecnicoContato))
            sb.AppendLine($"<div><b>Técnico:</b> {System.Net.WebUtility.HtmlEncode(r.TecnicoContato)}</div>");
        sb.AppendLine("</div></div>");
        sb.AppendLine($"<div class='qr-box'><img src='{qrDataUri}' width='110' style='border-radius:6px;display:block;margin:0 auto;'><div style='font-size:11px;color:#334155;font-weight:700;margin-top:4px'>WhatsApp BRAVOFEN</div></div>");
        sb.AppendLine("</div>");

        // Same overall-grade rule as the executive summary: the highest Grade, or Otimo when there
        // are no steps.
        Grade worst = r.Steps.Count > 0 ? r.Steps.Max(s => s.Grade) : Grade.Otimo;
        var (pTxt, pHex, pBgHex, pBorderHex, pTxtHex) = GradeStyleHex(worst);

        // The disk subtitle prefers the first DiskHealth entry and otherwise depends on SmartOk
        // being exactly true.
        string diskStatus = r.Health.DiskHealth.Count > 0 ? r.Health.DiskHealth[0] : (r.Health.SmartOk == true ? "Discos Saudáveis" : "Verificar Discos");
        var thermalStep = r.Steps.FirstOrDefault(s => s.StepName == "Temperatura");
        string thermalStatus = thermalStep != null ? thermalStep.Summary : "Normal";
        string loadSub = !string.IsNullOrEmpty(r.Health.BatterySummary) ? r.Health.BatterySummary
            : r.Health.IsNotebook ? "Bateria presente" : "Desktop (fonte contínua)";
        var fixesStep = r.Steps.FirstOrDefault(s => s.StepName == "Correções automáticas");

        sb.AppendLine("<div class='kpi-grid'>");
        // The overall card describes itself with the summary of the first step whose grade equals
        // the worst one.
        sb.AppendLine($"<div class='kpi-card' style='border-top: 4px solid {pHex}'><div class='kpi-label'>Diagnóstico Geral</div><div class='kpi-value' style='color:{pHex}'>{pTxt}</div><div class='kpi-desc'>{System.Net.WebUtility.HtmlEncode(r.Steps.FirstOrDefault(s => s.Grade == worst)?.Summary ?? "Sistema analisado")}</div></div>");
        // Only SmartOk == false shows the failure text; true and null both show the healthy text.
        sb.AppendLine($"<div class='kpi-card' style='border-top: 4px solid #10b981'><div class='kpi-label'>Armazenamento</div><div class='kpi-value' style='color:#059669'>{(r.Health.SmartOk == false ? "Falha no Disco" : "Discos Saudáveis")}</div><div class='kpi-desc'>{System.Net.WebUtility.HtmlEncode(diskStatus)}</div></div>");
        sb.AppendLine($"<div class='kpi-card' style='border-top: 4px solid #f59e0b'><div class='kpi-label'>Térmica</div><div class='kpi-value' style='color:#d97706'>Temperatura</div><div class='kpi-desc'>{System.Net.WebUtility.HtmlEncode(thermalStatus)}</div></div>");
        sb.AppendLine($"<div class='kpi-card' style='border-top: 4px solid #0284c7'><div class='kpi-label'>Bateria / Energia</div><div class='kpi-value' style='color:#0284c7'>{(r.Health.IsNotebook ? "Bateria" : "Alimentação")}</div><div class='kpi-desc'>{System.Net.WebUtility.HtmlEncode(loadSub)}</div></div>");
        // Whether the 'Correções automáticas' step exists at all decides between the two labels
        // and subtitles.
        sb.AppendLine($"<div class='kpi-card' style='border-top: 4px solid #10b981'><div class='kpi-label'>Correções</div><div class='kpi-value' style='color:#059669'>{(fixesStep != null ? "Concluídas" : "Disponíveis")}</div><div class='kpi-desc'>{(fixesStep != null ? System.Net.WebUtility.HtmlEncode(fixesStep.Summary) : "Pronto para aplicar correções")}</div></div>");
        sb.AppendLine("</div>");

        var plan = BuildActionPlan(r);
        if (plan.Count > 0)
        {
            sb.AppendLine("<div class='section-card'>");
            sb.AppendLine("<div class='section-title'>📋 Recomendações e Plano de Ação para o Cliente</div>");
            foreach (var (priority, action) in plan)
            {
                // Priorities 1 and 2 get their own styles; priorities 3 and 4 both use the plan-p3
                // class and the priority-3 label.
                string cls = priority == 1 ? "plan-p1" : priority == 2 ? "plan-p2" : "plan-p3";
                string label = priority == 1 ? "🔴 Prioridade 1 (Urgente):" : priority == 2 ? "🟠 Prioridade 2 (Ajustes DiagPC):" : "🟢 Prioridade 3 (Recomendação / Upgrade):";
                sb.AppendLine($"<div class='plan-item {cls}'><b>{label}</b>&nbsp;{System.Net.WebUtility.HtmlEncode(action)}</div>");
            }
            sb.AppendLine("</div>");
        }

        sb.AppendLine("<div style='display:flex;justify-content:space-between;align-items:center;margin-bottom:14px'>");
        sb.AppendLine("<div class='section-title' style='margin-bottom:0'>🔬 Testes Realizados & Evidências Coletadas</div>");
        sb.AppendLine($"<div style='font-size:13px;color:#64748b;font-weight:600'>{r.Steps.Count} verificações executadas</div>");
        sb.AppendLine("</div>");

        foreach (var s in r.Steps)
        {
            // The same grade styles color the card's left border and the badge.
            var (badgeTxt, badgeHex, badgeBgHex, badgeBorderHex, badgeTxtHex) = GradeStyleHex(s.Grade);
            string icon = GetStepIcon(s.StepName);
            sb.AppendLine($"<div class='test-card' style='border-left: 5px solid {badgeHex}'>");
            sb.AppendLine("<div class='test-card-top'>");
            sb.AppendLine($"<div class='test-title-area'><span class='test-icon'>{icon}</span><span class='test-name'>{System.Net.WebUtility.HtmlEncode(s.StepName)}</span></div>");
            sb.AppendLine($"<div style='display:flex;align-items:center'><span class='test-badge' style='background:{badgeBgHex};border:1px solid {badgeBorderHex};color:{badgeTxtHex}'>{badgeTxt}</span>");
            // The duration is shown only when it is positive.
            if (s.DurationSeconds > 0) sb.AppendLine($"<span class='test-time'>{FullDiagnosticRunner.FormatDuration(s.DurationSeconds)}</span>");
            sb.AppendLine("</div></div>");

            sb.AppendLine("<div class='test-body'>");
            sb.AppendLine($"<div class='test-summary'>{System.Net.WebUtility.HtmlEncode(s.Summary)}</div>");
            // Detail and suggestion boxes are left out when blank; the detail keeps its line
            // breaks through the pre-wrap style.
            if (!string.IsNullOrWhiteSpace(s.Detail))
                sb.AppendLine($"<div class='test-detail-box'>{System.Net.WebUtility.HtmlEncode(s.Detail)}</div>");
            if (!string.IsNullOrWhiteSpace(s.Suggestion))
                sb.AppendLine($"<div class='test-action-box'><span>💡</span><div><b>Recomendação:</b> {System.Net.WebUtility.HtmlEncode(s.Suggestion)}</div></div>");
            sb.AppendLine("</div></div>");
        }

        // The crash table is written only when dumps exist, with one row per dump in list order; a
        // missing module shows as 'indeterminado'.
        if (r.Dumps.Count > 0)
        {
            sb.AppendLine("<div class='section-card'>");
            sb.AppendLine("<div class='section-title'>💥 Histórico de Telas Azuis (BSOD)</div>");
            sb.AppendLine("<table><tr><th>Data / Hora</th><th>Código BugCheck</th><th>Erro do Windows</th><th>Módulo / Driver Causador</th></tr>");
            foreach (var d in r.Dumps)
                sb.AppendLine($"<tr><td>{d.Timestamp:dd/MM/yyyy HH:mm}</td><td><code>{d.BugCheckHex}</code></td><td>{BugCheckNames.Get(d.BugCheckCode)}</td><td><b>{System.Net.WebUtility.HtmlEncode(d.FaultingModule ?? "indeterminado")}</b></td></tr>");
            sb.AppendLine("</table></div>");
        }

        sb.AppendLine("<div class='footer'>");
        sb.AppendLine("<p><b>BRAVOFEN Tecnologia — Assistência Técnica Especializada</b></p>");
        sb.AppendLine("<p style='margin-top:4px'>Relatório gerado automaticamente pelo DiagPC — Software exclusivo de diagnóstico e manutenção.</p>");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<div class='action-bar'><button class='btn-print' onclick='window.print()'>🖨\uFE0F Imprimir / Salvar em PDF</button></div>");
        sb.AppendLine("</body></html>");

        // Written as UTF-8 to match the charset declared in the head; unlike the report-file
        // writes, an I/O error here is not caught and reaches the caller.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Returns the label, accent, background, border and text colors for a grade; the default arm
    /// covers Critico and any other value, and Ruim is labelled 'Atenção'.
    /// </summary>
    internal static (string txt, string hex, string bgHex, string borderHex, string txtHex) GradeStyleHex(Grade g) => g switch
    {
        Grade.Otimo => ("Ótimo", "#10b981", "#ecfdf5", "#a7f3d0", "#065f46"),
        Grade.Bom => ("Bom", "#0284c7", "#f0f9ff", "#bae6fd", "#0369a1"),
        Grade.Alerta => ("Alerta", "#f59e0b", "#fffbeb", "#fde68a", "#92400e"),
        Grade.Ruim => ("Atenção", "#ea580c", "#fff7ed", "#ffedd5", "#9a3412"),
        _ => ("Crítico", "#ef4444", "#fef2f2", "#fecaca", "#991b1b")
    };
}
