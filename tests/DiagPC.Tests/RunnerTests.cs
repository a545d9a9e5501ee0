namespace DiagPC.Tests;

/// <summary>One quick diagnosis (no stress) through the runner's main RunAsync, shared by the tests below.</summary>
public class QuickRun
{
    public readonly DiagnosisReport Report;
    public readonly string TxtPath;

    public QuickRun()
    {
        (Report, TxtPath) = new FullDiagnosticRunner().RunAsync(false).GetAwaiter().GetResult();
    }
}

public class RunnerTests(QuickRun run) : IClassFixture<QuickRun>
{
    static IEnumerable<string> CardNames() =>
        ((Array)TestHost.CallStaticField(typeof(MainForm), "StepDefs")).Cast<(string name, string art, string title)>().Select(d => d.name);

    [Fact]
    public void Quick_run_grades_every_card_and_writes_resume_markers_and_html()
    {
        foreach (var name in CardNames())
            Assert.Contains(run.Report.Steps, s => s.StepName == name);
        var txt = File.ReadAllText(run.TxtPath);
        Assert.Contains(">>> NOTA:", txt);
        Assert.Contains("[STEP_DONE:Telas azuis (BSOD)]", txt);
        Assert.Contains("[STATUS: CONCLUÍDO", txt);
        Assert.Contains("wuauserv (Windows Update) — Running", run.Report.Step("Serviços ativos").Detail);
        var html = Directory.GetFiles(ReportWriter.ReportDir, $"Diagnostico_{run.Report.GeneratedAt:yyyyMMdd_HHmmss}*.html");
        Assert.Equal(2, html.Length);
        Assert.Contains(html, f => f.EndsWith("_tecnico.html"));
    }

    [Fact]
    public async Task Resumed_run_keeps_finished_steps_and_blames_the_interrupted_one()
    {
        // The PC "froze" during the DPC step, after the skipped battery and disk benchmark were recorded.
        var txt = File.ReadAllText(run.TxtPath);
        var body = txt.Substring(txt.IndexOf('\n') + 1);
        body = body.Substring(0, body.IndexOf('\n', body.IndexOf("──── 5G/14 — LATÊNCIA"))) + "\n  Medindo latência...\n";
        var path = Path.Combine(ReportWriter.ReportDir, "Diagnostico_20000101_000000.txt");
        File.WriteAllText(path, "[STATUS: EM ANDAMENTO — etapa atual: 5g/14 — Latência de dispositivos (DPC)]\n" + body);
        File.Delete(ReportWriter.StatePath);

        var (r, _) = await new FullDiagnosticRunner().RunAsync(false, false, path);

        // Kept steps carry their grade and summary as first recorded, without the NOTA line's duration.
        foreach (var kept in run.Report.Steps.TakeWhile(s => s.StepName != "Latência DPC"))
            Assert.Equal((kept.Grade, kept.Summary), (r.Step(kept.StepName).Grade, r.Step(kept.StepName).Summary));
        var dpc = r.Step("Latência DPC");
        Assert.Equal(Grade.Critico, dpc.Grade);
        Assert.Contains("principal suspeita", dpc.Summary);
        Assert.Contains("Medindo latência", dpc.Detail);
        Assert.Contains("mantido da sessão interrompida", File.ReadAllText(path));
        // Each step is listed once, so the baseline for the next comparison is saved.
        Assert.Equal(r.Steps.Count, r.Steps.Select(s => s.StepName).Distinct().Count());
        var state = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ReportWriter.StatePath))!;
        Assert.Equal("CRÍTICO", (string)state["etapas"]!["Latência DPC"]!);
        Assert.Contains(r.Steps, s => s.StepName == "Comparativo de máquinas");
    }
}
