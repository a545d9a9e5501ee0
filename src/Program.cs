namespace DiagPC;

internal static class Program
{
    // Síncrono: o [STAThread] de um Main async não chega ao ponto de entrada que o compilador
    // gera, e a janela rodaria numa thread MTA.
    [STAThread]
    static int Main(string[] args)
    {
        // Registers the legacy code-page encodings, which .NET 8 does not provide by default.
        // Encoding.GetEncoding with those code pages fails without this.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Marca o início da sessão no crash.log com a versão: permite detectar
        // "morte súbita" (processo matado sem exceção) que antes sumia em silêncio.
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
            File.AppendAllText(CrashLog(),
                $"[{DateTime.Now:g}] === sessao v{ver} iniciada pid={Environment.ProcessId} ===\n");
        }

        Application.ThreadException += (_, e) =>
            File.AppendAllText(CrashLog(), $"[{DateTime.Now:g}] UI_THREAD_EXCEPTION: {e.Exception}\n\n");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            File.AppendAllText(CrashLog(),
                $"[{DateTime.Now:g}] UNHANDLED_EXCEPTION fatal={e.IsTerminating}: {e.ExceptionObject}\n\n");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            File.AppendAllText(CrashLog(), $"[{DateTime.Now:g}] UNOBSERVED_TASK: {e.Exception.Flatten()}\n\n");
            // Marks the exception as observed, so it is only logged here.
            e.SetObserved();
        };
        // Also raised when Main returns (--auto, --auto-fix) and on Environment.Exit (update restart).
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            File.AppendAllText(CrashLog(), $"[{DateTime.Now:g}] saida_limpa\n");

        // --reset-sensors: limpa o guard de falha do LibreHardwareMonitor (o cliente
        // desliga o acesso ao hardware sozinho após ler zero em todos os canais, e
        // depois reporta "sensor não respondeu" mesmo com o hardware ok).
        if (args.Contains("--reset-sensors"))
            TemperatureMonitor.ResetGuard();

        // --safe: lê sensores de temperatura SÓ por WMI/ACPI (ThermalZoneTemperature),
        // sem enumerar PawnIO nem o backend da LHM. É a "gaveta de emergência" pra
        // notebooks em que ler o CPU pelo PawnIO trava o PC (hard-freeze sem tela azul).
        if (args.Contains("--safe"))
            TemperatureMonitor.SafeMode = true;

        // Must run before any Form is created: both the update splash and MainForm come after
        // this.
        ApplicationConfiguration.Initialize();

        // --auto: execução SILENCIOSA do Task Scheduler. Roda diagnóstico
        // completo + envia ao técnico + instala atualização se houver. Nunca abre UI.
        // Tudo num try/catch que só registra em log.
        if (args.Contains("--auto")) return RunAutoAsync().GetAwaiter().GetResult();
        // Checked after --auto, so when both flags are given --auto wins.
        if (args.Contains("--auto-fix")) return RunAutoFixAsync().GetAwaiter().GetResult();

        // Modo interativo: antes de mostrar a janela, confere se há versão nova e,
        // se houver, baixa e reinicia por cima. Se estiver em dia,
        // segue normalmente. (--skip-update pula isto, ex.: no reinício pós-update.)
        if (!args.Contains("--skip-update"))
            AtualizarAntesDeAbrirAsync().GetAwaiter().GetResult();

        // Mantém o ícone da área de trabalho apontado pro EXE atual (o Atualizar troca
        // o arquivo em disco mas o atalho fica preso na versão antiga sem isto).
        try { DesktopShortcut.Garantir(); } catch { }

        // Remove cópias antigas (v1.8.9, v1.8.10...) que sobraram graças ao relaunch
        // espelhar pasta — assim só uma cópia do app + o atalho restam na área de trabalho.
        try { DesktopShortcut.LimparCopiasAntigas(); } catch { }

        // Antes de abrir: se a execução anterior morreu sem diagnóstico (crash/travamento),
        // manda o log de evidência pro painel — assim dá pra ver POR QUÊ mesmo sem o cliente
        // ter conseguido relatar via API durante a crise.
        try { EnviarEvidenciaCrash(); } catch { }

        Application.Run(new MainForm(args.Contains("--resume")));
        return 0;
    }

    /// <summary>
    /// Verifica e (se houver) aplica atualização ANTES de abrir o DiagPC normal.
    /// Mostra a splash durante o download. Se aplicar, reinicia. Se já tiver
    /// tudo em dia (ou erro de rede), retorna silencioso pra abrir
    /// normalmente.
    /// </summary>
    static async Task AtualizarAntesDeAbrirAsync()
    {
        string? url;
        // Any failure of the check is treated as "no update", so the app still opens.
        try { url = await Updater.CheckForUpdateAsync(); }
        catch { return; } // sem rede, endpoint fora, etc.
        if (url is null) return; // tudo em dia, abre normal

        // Há atualização → splash + download → aplica → reinicia (Exit(0)).
        using var splash = new Form
        {
            Text = "DiagPC — Atualizando",
            Width = 420, Height = 130,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.FromArgb(18, 32, 56),
            ForeColor = Color.White,
            TopMost = true,
        };
        var lbl = new Label
        {
            Left = 16, Top = 14, Width = 372, Height = 22,
            Text = "Baixando atualização — o app já abre na versão nova...",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.White,
        };
        var bar = new ProgressBar
        {
            Left = 16, Top = 44, Width = 372, Height = 20,
            Minimum = 0, Maximum = 100,
        };
        splash.Controls.AddRange(new Control[] { lbl, bar });
        splash.Show();
        Application.DoEvents();

        // Created after the splash form exists, so WinForms has installed its synchronization
        // context. The progress callbacks are posted to the UI thread and run inside the DoEvents
        // calls below.
        var progresso = new Progress<int>(p =>
        {
            bar.Value = Math.Min(100, p);
            lbl.Text = $"Baixando atualização — {p}%";
        });

        bool ok = false;
        bool done = false;
        // The download runs on the thread pool so the loop below can keep pumping messages. `ok`
        // is read only after `done` is set.
        _ = Task.Run(async () => { ok = await Updater.DownloadAndApplyAsync(url, true, progresso); done = true; });

        // A UI fica viva durante o download (Application.DoEvents movimenta a barra).
        while (!done)
        {
            Application.DoEvents();
            Thread.Sleep(60);
        }

        if (ok)
        {
            lbl.Text = "Atualização pronta — reiniciando...";
            Application.DoEvents();
            // Gives the "reiniciando" text time to be seen before the process ends.
            Thread.Sleep(600);
            Environment.Exit(0); // o .bat do atualizador relança o executável
        }
        // Falhou o download/aplicar → fecha a splash e segue abrindo a versão atual.
        // O próximo ciclo de startup tenta de novo.
        splash.Close();
    }

    /// <summary>
    /// Versão "só corrige" do --auto: roda diagnóstico (que também executa as ações
    /// seguras de limpeza/ping/DNS/testes do catálogo) e envia o relatório ao técnico.
    /// </summary>
    static async Task<int> RunAutoFixAsync()
    {
        // Read once and captured by the background sync handler for the whole run.
        var token = DiagPcApi.SavedToken;
        try
        {
            DiagPcApi.LogClient("autofix_inicio", Environment.MachineName);
            var runner = new FullDiagnosticRunner();
            ReportWriter? autoWriter = null;
            // Subscribed before RunAsync so the writer is captured. If the event never fires,
            // autoWriter stays null and the final sync is skipped.
            runner.WriterCreated += w =>
            {
                autoWriter = w;
                w.OnSync += () => DiagPcApi.SyncReportBackground(token, w);
            };
            var (report, path) = await runner.RunAsync(true, includeFixes: true, resumePath: ReportWriter.FindInterruptedReport());
            if (autoWriter != null) await DiagPcApi.SyncReportFinalAsync(token, autoWriter);

            File.AppendAllText(AutoLog(), $"[{DateTime.Now:g}] --auto-fix concluído → {path}\n");
            DiagPcApi.LogClient("autofix_fim", "ok");
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(AutoLog(), $"[{DateTime.Now:g}] --auto-fix FALHOU: {ex.Message}\n");
                // Truncated to 200 characters before sending.
                DiagPcApi.LogClient("autofix_erro", ex.Message.Length > 200 ? ex.Message.Substring(0, 200) : ex.Message);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Order matters here: report sync, log, summary and then update. The report goes out before
    /// the executable can be replaced. An update error lands in the catch and returns 1 even though
    /// the report was already sent.
    /// </summary>
    static async Task<int> RunAutoAsync()
    {
        var token = DiagPcApi.SavedToken;
        try
        {
            DiagPcApi.LogClient("auto_inicio", Environment.MachineName);
            var runner = new FullDiagnosticRunner();
            ReportWriter? autoWriter = null;
            runner.WriterCreated += w =>
            {
                autoWriter = w;
                w.OnSync += () => DiagPcApi.SyncReportBackground(token, w);
            };
            var (report, path) = await runner.RunAsync(true, false, null);

            if (autoWriter != null) await DiagPcApi.SyncReportFinalAsync(token, autoWriter);
            File.AppendAllText(AutoLog(), $"[{DateTime.Now:g}] --auto concluído → {path}\n");
            DiagPcApi.LogClient("auto_fim", "ok");

            // "Resumo de execução" automático enviado ao técnico.
            try
            {
                var resumo = ReportWriter.BuildExecutiveSummary(report);
                // A failed notification does not change the exit code.
                await DiagPcApi.NotifyAdminAsync(token, resumo, Environment.MachineName);
            }
            catch { /* notificação best-effort */ }

            // Verificação de update ao rodar o --auto: permite empurrar correção
            // rápida sem depender de nova release.
            var autoUpdateUrl = await Updater.CheckForUpdateAsync();
            if (autoUpdateUrl != null)
            {
                File.AppendAllText(AutoLog(), $"[{DateTime.Now:g}] atualizando para nova versão...\n");
                await Updater.DownloadAndApplyAsync(autoUpdateUrl, false, null);
            }
            return 0;
        }
        catch (Exception ex)
        {
            File.AppendAllText(AutoLog(), $"[{DateTime.Now:g}] --auto ERRO: {ex.Message}\n");
            return 1;
        }
    }

    /// <summary>
    /// Does not create the folder itself. It relies on CrashLog having already created it at
    /// startup.
    /// </summary>
    static string AutoLog() =>
        Path.Combine(ReportWriter.ReportDir, "auto.log");

    /// <summary>
    /// Se sobrou um crash do run ANTERIOR (crash.log sem "saida_limpa" ou com
    /// marcador EXCEPTION/UNOBSERVED), envia o trecho pro painel via LogClient. Usa um
    /// marcador ".enviado" do hash do conteúdo pra não repetir a mesma entrada a cada abertura.
    /// </summary>
    static void EnviarEvidenciaCrash()
    {
        var log = CrashLog();
        if (!File.Exists(log)) return;
        var conteudo = File.ReadAllText(log);
        // An empty file has nothing to report.
        if (conteudo.Length == 0) return;

        // Só a execução ANTERIOR interessa: o último "=== sessao" é o desta, recém-escrito.
        var fim = conteudo.LastIndexOf("=== sessao", StringComparison.Ordinal);
        var idx = fim > 0 ? conteudo.LastIndexOf("=== sessao", fim - 1, StringComparison.Ordinal) : -1;
        if (idx < 0) return;
        var bloco = conteudo.Substring(idx, conteudo.LastIndexOf('\n', fim) + 1 - idx);

        // This literal must match the one written by the ProcessExit handler. "EXCEPTION"
        // matches both UI_THREAD_EXCEPTION and UNHANDLED_EXCEPTION.
        bool temSaidaLimpa = bloco.Contains("saida_limpa");
        bool temExcecao = bloco.Contains("EXCEPTION") || bloco.Contains("UNOBSERVED");
        // Only a clean exit with no exception is skipped. A logged exception is always reported,
        // even when the session also ended cleanly.
        if (temSaidaLimpa && !temExcecao) return; // execução normal, nada a reportar

        // Dedup por hash do bloco (evita reenviar o mesmo crash a cada abertura do DiagPC).
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(bloco))).Substring(0, 16);
        var marcador = log + ".enviado";
        if (File.Exists(marcador) &&
            File.ReadAllText(marcador).Trim() == hash) return;

        var maxLen = 400;
        var resumo = bloco.Length > maxLen ? bloco.Substring(0, maxLen) : bloco;
        // Flattens the text to one line. For example, "a\r\nb" becomes "a  | b", because \r turns
        // into a space before \n turns into " | ".
        resumo = resumo.Replace("\r", " ").Replace("\n", " | ");
        DiagPcApi.LogClient(
            temExcecao ? "crash_excecao" : "crash_morte_subita",
            resumo);
        // Written only after LogClient returns. If sending throws, no marker is saved and the same
        // block is tried again on the next start.
        File.WriteAllText(marcador, hash);
    }

    static string CrashLog()
    {
        // Creates the folder so the AppendAllText calls do not fail on a missing directory. Errors
        // here are ignored.
        try { Directory.CreateDirectory(ReportWriter.ReportDir); } catch { }
        return Path.Combine(ReportWriter.ReportDir, "crash.log");
    }
}
