/*
 * Main window of the hardware diagnostic tool: it builds a fixed header with action buttons and a
 * status footer, a left column of live temperature cards, step cards and manual-test buttons, and
 * a right column with a live log above a detail pane. Runs are driven through the shared
 * `_runner`, whose progress, step and log events are marshalled back onto the UI thread with
 * BeginInvoke. `_report` holds the latest result, and detail view, export, WhatsApp, AI analysis
 * and the fix run all read it. `_diagRunning` keeps diagnosis and fixes from overlapping and makes
 * a found update wait until the run ends. Two WinForms timers poll temperatures every 4 s and
 * update checks every 30 min. The Load handler logs the start, shows any interrupted-run banner,
 * restores the last result, refreshes the account and can resume an interrupted run.
 */
namespace DiagPC;

public class MainForm : Form
{
    /// <summary>
    /// Read-only pass-through to Application.ProductVersion, used only to prefix the window title.
    /// </summary>
    public static string AppVersion => Application.ProductVersion;

    /// <summary>
    /// Every title change goes through here, so the "DiagPC vX — " prefix stays in front of
    /// whatever description the account state sets.
    /// </summary>
    private void SetTitle(string descricao) => Text = $"DiagPC v{AppVersion} — {descricao}";
    /// <summary>
    /// Single runner for the form's lifetime; its events are subscribed once in the constructor, so
    /// replacing this instance would silently drop progress and card updates.
    /// </summary>
    private readonly FullDiagnosticRunner _runner = new();
    /// <summary>
    /// Starts empty so every `Steps.Count == 0` check reads as "no result yet"; it is replaced
    /// after a diagnosis, after a fix run, or by RestoreLastReport at startup.
    /// </summary>
    private DiagnosisReport _report = new();
    /// <summary>
    /// Path of the last text report; OpenReport swaps its extension to .html as its second
    /// fallback, and RestoreLastReport only stores it when the file still exists.
    /// </summary>
    private string? _lastReportPath;
    /// <summary>
    /// Company/contact name taken from the balance call; it is copied into each new report and
    /// cleared on logout or when the session expires.
    /// </summary>
    private string _tecnicoContato = "";
    /// <summary>
    /// These controls are assigned in BuildHeader/BuildLeftColumn/BuildRightColumn, not in their
    /// declarations, so BuildUi must run before anything reads them, including the runner event
    /// handlers.
    /// </summary>
    private Button _btnAnalyze, _btnFix, _btnExport, _btnWhatsApp;
    private ProgressBar _progress;
    private Label _lblStatus, _lblAdmin;
    private readonly TemperatureMonitor _tempMon = new();
    /// <summary>
    /// Keyed by the step name from StepDefs; StepCompleted and RestoreLastReport look results up by
    /// StepName, and a name with no matching card is ignored.
    /// </summary>
    private readonly Dictionary<string, StepCard> _cards = new();
    private System.Windows.Forms.Timer? _tempTimer;
    private System.Windows.Forms.Timer? _updateTimer;
    private FlowLayoutPanel _tempPanel;
    private Label _lblTempNote;
    private Label _lblTempStrip, _lblSync;
    private FlowLayoutPanel _stepsPanel;
    private RichTextBox _txtLive, _txtDetail;
    private KioskForm? _kiosk;
    /// <summary>
    /// Set by both RunFullDiagnosisAsync and RunFixesAsync; CheckForUpdateAsync reads it to
    /// postpone an update instead of restarting mid-run.
    /// </summary>
    private bool _diagRunning;
    /// <summary>
    /// Reentrancy guard: a 4 s tick can fire while a slow sensor read is still awaited, and this
    /// makes the extra tick return at once.
    /// </summary>
    private bool _tempReading;
    /// <summary>
    /// Set only from the constructor argument; Load and CheckForUpdateAsync use it to decide
    /// whether an interrupted run should be resumed before anything else happens.
    /// </summary>
    private readonly bool _autoResume;
    /// <summary>
    /// Assigned through the runner's WriterCreated event; later code uses it for the order number,
    /// final server sync and the AI snapshot.
    /// </summary>
    private ReportWriter? _diagWriter;           // relatório da corrida atual
    private Button? _btnConta;
    private TextBox? _txtPedido;                 // Nº do pedido/OS da ferramenta
    /// <summary>
    /// Holds the update URL between discovery and application; non-null also stops
    /// CheckForUpdateAsync from searching again.
    /// </summary>
    private string? _updatePendenteUrl;          // atualização encontrada, aguardando o fim do diagnóstico
    /// <summary>
    /// Makes the sensor-library reinitialisation in RefreshTempsAsync happen at most once per
    /// process.
    /// </summary>
    private bool _tempReinitDone;
    /// <summary>
    /// Kept so the Apps button reopens the same window while it is alive instead of stacking new
    /// ones.
    /// </summary>
    private AppsInstallerForm? _appsForm;

    public MainForm(bool autoResume = false)
    {
        SetTitle("Diagnóstico de Hardware e Telas Azuis");
        if (Brand.AppIcon != null) Icon = Brand.AppIcon;
        Width = 1240; Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        // Stored before Load fires, because the Load handler and the first update check both
        // consult it.
        _autoResume = autoResume;
        WindowState = FormWindowState.Maximized;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(240, 242, 246);

        // The UI is built before the runner subscriptions below, since those handlers touch
        // _progress, _lblStatus, _cards and _txtLive.
        BuildUi();

        // Math.Min caps the bar at its maximum, so a reported 120 becomes 100; BeginInvoke queues
        // the update on the form's thread whichever thread raises the event.
        _runner.Progress += (pct, msg) => BeginInvoke(() => { _progress.Value = Math.Min(100, pct); _lblStatus.Text = msg; });
        // A completed step only updates the card whose key equals its StepName; TryGetValue keeps
        // an unknown step name from throwing.
        _runner.StepCompleted += s => BeginInvoke(() =>
        {
            if (_cards.TryGetValue(s.StepName, out var card)) card.SetResult(s);
        });
        // Each log line is appended with a newline and the box is scrolled to the caret so the
        // newest line stays visible.
        _runner.LiveLine += line => BeginInvoke(() => { _txtLive.AppendText(line + "\n"); _txtLive.ScrollToCaret(); });
        // When the runner creates a report writer, the form keeps it, seeds its order number
        // (trimmed text, or null when the box is blank) and links its sync callback to a
        // background upload.
        _runner.WriterCreated += w =>
        {
            _diagWriter = w;
            w.Pedido = string.IsNullOrWhiteSpace(_txtPedido.Text) ? null : _txtPedido.Text.Trim();
            // SavedToken is read inside the lambda, so each sync uses whatever token is saved at
            // that moment, including null after a logout.
            w.OnSync += () => DiagPcApi.SyncReportBackground(DiagPcApi.SavedToken, w);
        };

        // Both timers start here, before Load, so the temperature cards fill in while the window
        // is still appearing.
        StartTempMonitor();
        StartUpdateTimer();
        // Stops both timers before disposing the monitor, so no tick can try to read a disposed
        // sensor source after the form begins closing.
        FormClosing += (_, _) => { _tempTimer?.Stop(); _updateTimer?.Stop(); _tempMon.Dispose(); };

        // Order matters: CheckInterruptedReport writes the interrupted banner into the detail
        // pane, RestoreLastReport then leaves that pane alone, and the awaited balance refresh
        // sets _tecnicoContato before any auto-resumed run copies it into the report.
        Load += async (_, _) =>
        {
            DiagPcApi.LogClient("app_start", $"v{Updater.LocalVersion}" + (_autoResume ? " resume" : ""));
            CheckInterruptedReport();
            RestoreLastReport();
            await RefreshBalanceAsync();
            // Resumes only when the process was started with the resume flag and an interrupted
            // report still exists; includeStress is null but forceResume true, so the stress
            // choice is read back from the interrupted file instead of asked.
            if (_autoResume && ReportWriter.FindInterruptedReport() != null)
            {
                _lblStatus.Text = "Retomando diagnóstico interrompido...";
                _ = RunFullDiagnosisAsync(null, true);
            }
        };
    }

    /// <summary>Checagem periódica de atualização (a cada 30 min).</summary>
    private void StartUpdateTimer()
    {
        // 30 × 60 × 1000 = 1,800,000 ms; no check is made at startup, so the first update check
        // happens thirty minutes after launch.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        // Ticks of a WinForms timer run on the UI thread, so the handler can touch labels and
        // fields directly.
        _updateTimer.Tick += OnUpdateTick;
        _updateTimer.Start();
    }

    /// <summary>Garante que há login.</summary>
    private bool EnsureLogin()
    {
        // Already logged in: nothing to show.
        if (DiagPcApi.SavedToken != null) return true;
        using var dlg = new LoginForm(null);
        // Counts as success if the dialog returned OK or reported LoggedIn, but only when a token
        // really got saved.
        return (dlg.ShowDialog(this) == DialogResult.OK || dlg.LoggedIn) && DiagPcApi.SavedToken != null;
    }

    private async Task RefreshBalanceAsync()
    {
        var token = DiagPcApi.SavedToken;
        // The null-forgiving operator relies on BuildHeader having created the account button; its
        // caption flips between Entrar and Sair with the token state.
        _btnConta!.Text = token == null ? "Entrar" : "Sair";
        // Without a token no network call is made and the title gets the generic free-use text.
        if (token == null) { SetTitle("100% gratuito (diagnóstico + correção)"); return; }
        try
        {
            // A null result leaves the title and contact as they were.
            var info = await DiagPcApi.BalanceAsync(token);
            if (info != null)
            {
                // Only the company value is used; the usage and limit parts are discarded.
                var (uses, limit, empresa) = info.Value;
                _tecnicoContato = empresa; // contato do técnico que aparece no laudo
                SetTitle($"{empresa}  |  100% gratuito");
            }
        }
        catch (SessionExpiredException)
        {
            // An expired session is handled exactly like a manual logout from the account button.
            // Only SessionExpiredException is caught here, so other exceptions reach the caller.
            DiagPcApi.Logout();
            _tecnicoContato = "";
            _btnConta.Text = "Entrar";
            SetTitle("100% gratuito (diagnóstico + correção)");
        }
    }

    private async Task CheckForUpdateAsync()
    {
        // Já há uma atualização aguardando aplicação.
        if (_updatePendenteUrl != null) return;
        // Retomada pendente: não atualiza antes de o diagnóstico interrompido continuar.
        if (_autoResume && !_diagRunning && ReportWriter.FindInterruptedReport() != null) return;
        // A null URL means no newer version was found.
        var url = await Updater.CheckForUpdateAsync();
        if (url == null) return;
        DiagPcApi.LogClient("update_encontrada", $"v{Updater.LocalVersion}");
        // The URL is stored before the running check, so the finally blocks of the diagnosis and
        // fix runs can pick it up and apply it when they end.
        _updatePendenteUrl = url;
        // While a run is active the update only waits; it is not downloaded now.
        if (_diagRunning) return; // aplica ao fim do diagnóstico
        await ApplyUpdateAsync();
    }

    /// <summary>Aplica a atualização encontrada — o app reinicia e continua de onde parou.</summary>
    private async Task ApplyUpdateAsync()
    {
        // Uses the URL saved by CheckForUpdateAsync; with none pending there is nothing to do.
        var url = _updatePendenteUrl;
        if (url == null) return;
        _lblStatus.Text = "Baixando atualização — o app reinicia e continua de onde parou...";
        // The result flag decides between exiting the app and clearing the pending URL.
        var ok = await Updater.DownloadAndApplyAsync(url, true, null);
        if (ok)
        {
            DiagPcApi.LogClient("update_aplicada", $"v{Updater.LocalVersion}");
            // Exits the whole application once the download was applied successfully.
            Application.Exit();
        }
        else
        {
            // Clearing the URL lets the next 30-minute tick search again instead of staying stuck
            // on a failed download.
            _updatePendenteUrl = null; // tenta de novo no próximo ciclo
            DiagPcApi.LogClient("update_erro", "download falhou");
            _lblStatus.Text = "Atualização adiada — nova tentativa no próximo ciclo.";
        }
    }

    /// <summary>
    /// Root layout: row 0 is a fixed 122 px header, row 1 takes the rest; the body below has a
    /// fixed 400 px left column and a right column that fills the remaining width.
    /// </summary>
    private void BuildUi()
    {
        // ===== header fixo; corpo preenche o resto
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122)); // header compacto em 2 linhas
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // ===== header =====
        root.Controls.Add(BuildHeader(), 0, 0);

        // ===== corpo =====
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // ---- coluna esquerda: temps + etapas + testes manuais ----
        body.Controls.Add(BuildLeftColumn(), 0, 0);
        // Left column at column 0, right column (live log and detail split) at column 1 of the
        // body table.
        body.Controls.Add(BuildRightColumn(), 1, 0);
        root.Controls.Add(body, 0, 1);

        // The single root table fills the form; all other controls hang below it.
        Controls.Add(root);
    }

    /// <summary>Cabeçalho em 2 linhas: topo = ações do laudo (CORREÇÃO [oculto] · OS · DIAGNÓSTICO);
    /// base = utilitários.</summary>
    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 52, 92), Margin = new Padding(0) };

        var logo = new PictureBox { Image = Brand.Emblem, SizeMode = PictureBoxSizeMode.Zoom, Left = 10, Top = 14, Width = 52, Height = 52 };
        var title = new Label { Text = "DiagPC", ForeColor = Color.White, Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Left = 70, Top = 10 };
        var sub = new Label { Text = "Diagnóstico de hardware — telas azuis, temperatura, discos e periféricos", ForeColor = Color.FromArgb(200, 213, 230), Font = new Font("Segoe UI", 9), AutoSize = true, Left = 70, Top = 38 };
        // The administrator text is fixed here; nothing in this file updates it afterwards.
        _lblAdmin = new Label { ForeColor = Color.FromArgb(150, 230, 150), Font = new Font("Segoe UI", 8.5f), AutoSize = true, Left = 70, Top = 60,
            Text = "● Administrador — acesso completo ao hardware" };

        // ---- bloco DIREITO (topo): ações do diagnóstico — aparecem conforme o estado ----
        var blocoTopo = new Panel { Dock = DockStyle.Right, Width = 520, Margin = new Padding(0), BackColor = Color.Transparent };
        _btnFix = NewBtn("CORREÇÃO", 150, Color.FromArgb(30, 130, 60), Color.White, 11.5f);
        // The fix button starts hidden and disabled; it appears once a diagnosis finishes or a
        // previous result is restored.
        _btnFix.Enabled = _btnFix.Visible = false;
        _btnFix.Click += async (_, _) => await RunFixesAsync();
        _btnAnalyze = NewBtn("DIAGNÓSTICO", 190, Color.FromArgb(0, 102, 204), Color.White, 11.5f);
        _btnAnalyze.Click += async (_, _) => await RunFullDiagnosisAsync();

        // Quadro do Nº da OS/pedido
        var osWrap = new Panel { Width = 145, Height = 52, Margin = new Padding(6, 0, 0, 0),
            BackColor = Color.FromArgb(20, 40, 70), Padding = new Padding(4, 2, 4, 4) };
        var lblOs = new Label { Text = "Nº PEDIDO / OS", ForeColor = Color.FromArgb(170, 205, 245),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), Dock = DockStyle.Top, Height = 18,
            TextAlign = ContentAlignment.MiddleCenter };
        // Pre-filled from the last saved order number so the technician does not retype it on
        // every launch.
        _txtPedido = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(12, 26, 48), ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center, Text = LoadPedido(), PlaceholderText = "Nº da OS",
        };
        // Every keystroke saves the text to disk and, if a run's writer exists, updates its order
        // number on the spot (blank becomes null).
        _txtPedido.TextChanged += (_, _) =>
        {
            SavePedido(_txtPedido.Text);
            if (_diagWriter != null) _diagWriter.Pedido = string.IsNullOrWhiteSpace(_txtPedido.Text) ? null : _txtPedido.Text.Trim();
        };
        osWrap.Controls.Add(lblOs);
        osWrap.Controls.Add(_txtPedido);

        // Positions inside the 520 px block: CORREÇÃO spans 13–163, the OS box 169–314 and
        // DIAGNÓSTICO 320–510, leaving about 10 px on the right.
        _btnAnalyze.Left = 320; _btnAnalyze.Top = 4;   // DIAGNÓSTICO à direita
        osWrap.Left = 169; osWrap.Top = 4;             // Nº OS ao lado
        _btnFix.Left = 13; _btnFix.Top = 4;            // CORREÇÃO à esquerda do quadro
        blocoTopo.Controls.AddRange(new Control[] { _btnFix, osWrap, _btnAnalyze });

        // ---- bloco DIREITO (base): utilitários ----
        var btnStop = NewSecondaryBtn("Parar", 62);
        // Only asks the runner to cancel; the button stays enabled even when nothing is running.
        btnStop.Click += (_, _) => _runner.Cancel();
        // Export and WhatsApp start disabled and are enabled after a run or a restored result
        // provides a report.
        _btnExport = NewSecondaryBtn("Relatório", 84); _btnExport.Enabled = false;
        _btnExport.Click += (_, _) => OpenReport();
        _btnWhatsApp = NewSecondaryBtn("WhatsApp", 84); _btnWhatsApp.Enabled = false;
        _btnWhatsApp.Click += (_, _) => SendWhatsAppSummary();
        var btnAi = NewSecondaryBtn("IA", 44);
        btnAi.Click += async (_, _) => await RunAiAnalysisAsync();
        var btnApps = NewSecondaryBtn("Apps", 56);
        btnApps.Click += (_, _) => ShowAppsDialog();
        _btnConta = NewSecondaryBtn("Entrar", 58);
        // The account button toggles: logged out it opens the login and refreshes the balance in
        // the background; logged in it asks for confirmation and then logs out.
        _btnConta.Click += (_, _) =>
        {
            // The balance refresh is fire-and-forget, so the click handler returns before the
            // title changes.
            if (DiagPcApi.SavedToken == null) { if (EnsureLogin()) _ = RefreshBalanceAsync(); return; }
            if (MessageBox.Show("Sair da conta? O app continua gratuito — o device_key autentica a biblioteca de drivers.",
                    "Sair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            DiagPcApi.Logout();
            _tecnicoContato = "";
            _btnConta.Text = "Entrar";
            SetTitle("100% gratuito (diagnóstico + correção)");
        };
        // Second row at Top 60: Parar 92–154, Relatório 160–244, WhatsApp 250–334, IA 340–384,
        // Apps 390–446 and the account button 452–510, matching the right edge of the top row.
        btnStop.Left = 92; btnStop.Top = 60;
        _btnExport.Left = 160; _btnExport.Top = 60;
        _btnWhatsApp.Left = 250; _btnWhatsApp.Top = 60;
        btnAi.Left = 340; btnAi.Top = 60;
        btnApps.Left = 390; btnApps.Top = 60;
        _btnConta.Left = 452; _btnConta.Top = 60;

        blocoTopo.Controls.AddRange(new Control[] { btnStop, _btnExport, _btnWhatsApp, btnAi, btnApps, _btnConta });

        // The right-docked block is added before the absolutely placed logo and labels, which keep
        // their fixed positions on the left.
        header.Controls.Add(blocoTopo);
        header.Controls.AddRange(new Control[] { logo, title, sub, _lblAdmin });

        // ---- rodapé de status: etapa atual · progresso · ações · temperaturas · sync · versão ----
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(15, 35, 65) };
        // Hidden until a diagnosis or fix run starts; the runner's progress events write into it.
        _progress = new ProgressBar { Dock = DockStyle.Left, Width = 220, Visible = false, Style = ProgressBarStyle.Continuous };
        _lblStatus = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(200, 215, 235), Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(8, 0, 0, 0) };
        var versao = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(110, 140, 175),
            Font = new Font("Segoe UI", 8), TextAlign = ContentAlignment.MiddleRight, Text = $"v{Updater.LocalVersion}   ",
            Padding = new Padding(0, 0, 4, 0) };
        var lblAgendar = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(140, 170, 210),
            Font = new Font("Segoe UI", 8, FontStyle.Underline), TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.Hand,
            Text = "⏰ agendar diário   ", Padding = new Padding(0, 0, 8, 0) };
        // Asks for confirmation, shows a busy caption while awaiting the scheduler call, then
        // restores the caption and shows the returned text.
        lblAgendar.Click += async (_, _) =>
        {
            if (MessageBox.Show("Criar tarefa agendada para rodar o diagnóstico diariamente às 09:00? (é tudo gratuito — diagnóstico e correção)",
                    "Agendamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            lblAgendar.Text = "agendando...";
            var r = await WindowsTweaks.ScheduleDailyAsync("09:00");
            lblAgendar.Text = "⏰ agendar diário   ";
            // The icon is chosen by text: a result starting with "Agendado" gets the information
            // icon, anything else the warning icon.
            MessageBox.Show(r, "Agendamento", MessageBoxButtons.OK, r.StartsWith("Agendado") ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        var lblKiosk = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(140, 170, 210),
            Font = new Font("Segoe UI", 8, FontStyle.Underline), TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.Hand,
            Text = "👁 modo cliente   ", Padding = new Padding(0, 0, 12, 0) };
        // Visão do cliente
        lblKiosk.Click += (_, _) =>
        {
            // Any previous client-view window is closed before a new one is created, so only one
            // is open at a time.
            _kiosk?.Close();
            // The client view receives the form's own steps panel, live log and temperature panel
            // rather than new controls.
            _kiosk = new KioskForm(_stepsPanel, _txtLive, _tempPanel);
            _kiosk.Show(this);
        };
        _lblTempStrip = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(140, 200, 140),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight,
            Text = "", Padding = new Padding(0, 0, 10, 0) };
        // Empty until the API reports sync health; AtualizaLblSync fills or clears it.
        _lblSync = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(255, 170, 90),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight,
            Cursor = Cursors.Hand, Text = "", Padding = new Padding(0, 0, 10, 0) };
        _lblSync.Click += (_, _) =>
        {
            // SyncOk is a nullable bool: only an explicit false opens the warning, while null
            // (status not known yet) and true do nothing on click.
            if (DiagPcApi.SyncOk == false)
                MessageBox.Show("O relatório NÃO está sincronizando com o servidor.\n\n"
                    + $"Motivo: {DiagPcApi.SyncError}\n\n"
                    + "O relatório local em Documents\\DiagPC continua completo — mas o painel web "
                    + "e o vínculo com OS não recebem este diagnóstico. Verifique a internet e avise "
                    + "o suporte se persistir.",
                    "Sync de relatórios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // atualiza o alerta de sync na hora que a API registra a falha/sucesso (sem esperar o relatório)
        DiagPcApi.SyncHealthChanged += () => { try { if (InvokeRequired) BeginInvoke(AtualizaLblSync); else AtualizaLblSync(); } catch { } };
        // The Fill label is added first; since WinForms docks in reverse z-order, the later docked
        // siblings claim their edges first and the status text takes what is left, with the
        // last-added version label ending up outermost on the right.
        footer.Controls.Add(_lblStatus);
        footer.Controls.Add(_progress);
        footer.Controls.Add(lblKiosk);
        footer.Controls.Add(lblAgendar);
        footer.Controls.Add(_lblTempStrip);
        footer.Controls.Add(_lblSync);
        footer.Controls.Add(versao);
        header.Controls.Add(footer);

        return header;
    }

    /// <summary>Botão padrão do cabeçalho.</summary>
    internal static Button NewBtn(string text, int w, Color bg, Color fg, float size = 9.5f)
    {
        // Shared factory for header buttons: 52 px tall, flat, bold Segoe UI, left margin of 6;
        // the border is removed on the next line.
        var b = new Button { Text = text, Width = w, Height = 52, Margin = new Padding(6, 0, 0, 0),
            BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", size, FontStyle.Bold) };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>Dimensiona os cards de etapa à largura do painel (scroll vertical só).</summary>
    private void FitStepCards()
    {
        // Leaves room for padding and about 26 px for the vertical scrollbar: a 370 px client
        // width with 8 px padding each side gives 370 − 16 − 26 = 328.
        int w = _stepsPanel.ClientSize.Width - _stepsPanel.Padding.Horizontal - 26;
        // Skips tiny widths that occur while the layout is still settling, so cards are never
        // shrunk to 120 px or less.
        if (w <= 120) return;
        foreach (var c in _cards.Values) c.Panel.Width = w;
    }

    private Control BuildLeftColumn()
    {
        // Three rows: a fixed 196 px temperature area, then the remaining height split 60/40
        // between step cards and manual tests.
        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.FromArgb(240, 242, 246), Margin = new Padding(0) };
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 196));  // temperaturas
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 60));    // etapas
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 40));    // botões manuais

        // ---- Temperaturas (painel com cards coloridos por faixa) ----
        var tempGrp = new Panel { Dock = DockStyle.Fill, Margin = new Padding(10, 10, 10, 4), BackColor = Color.White };
        var tempTitle = new Label { Text = "🌡️  TEMPERATURAS AO VIVO", Dock = DockStyle.Top, Height = 30,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Emoji", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(24, 52, 92), Padding = new Padding(10, 0, 0, 0) };
        // WrapContents is off, so the temperature cards sit in one horizontal row.
        _tempPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 4), WrapContents = false };
        _lblTempNote = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(85, 95, 110),
            Font = new Font("Segoe UI", 8), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), AutoEllipsis = true };
        // The Fill panel is added before the bottom note and top title so, by the same
        // reverse-order docking, those two take their edges first.
        tempGrp.Controls.Add(_tempPanel);
        tempGrp.Controls.Add(_lblTempNote);
        tempGrp.Controls.Add(tempTitle);
        left.Controls.Add(tempGrp, 0, 0);

        // ---- Etapas do diagnóstico ----
        var stepsGrp = new GroupBox
        {
            Text = "Etapas do diagnóstico (executadas em sequência — clique para detalhes)",
            Dock = DockStyle.Fill, Margin = new Padding(10, 4, 10, 4)
        };
        _stepsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8),
        };
        // One card per StepDefs entry; its name is the key the runner's results must match, while
        // the art and title are only what the card shows.
        foreach (var (stepName, art, title) in StepDefs)
        {
            var card = new StepCard(art, title);
            // The foreach variable is fresh on each iteration, so every card's click opens the
            // detail of its own step.
            card.OnClick += () => ShowStepDetail(stepName);
            _cards[stepName] = card;
            _stepsPanel.Controls.Add(card.Panel);
        }
        // Card widths follow the panel on each resize and once right away, so only a vertical
        // scrollbar appears.
        _stepsPanel.Resize += (_, _) => FitStepCards();
        FitStepCards();
        stepsGrp.Controls.Add(_stepsPanel);
        left.Controls.Add(stepsGrp, 0, 1);

        // ---- Testes manuais (as únicas etapas que exigem participação) ----
        var manualGrp = new GroupBox { Text = "Testes manuais — precisam da sua participação", Dock = DockStyle.Fill, Margin = new Padding(10, 4, 10, 10) };
        var manualPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(6, 4, 6, 4) };
        AddManualButton(manualPanel, "⌨️ Teclado", () => { using var f = new KeyboardTestForm(); f.ShowDialog(this); });
        AddManualButton(manualPanel, "🖱️ Mouse", () => { using var f = new MouseTestForm(); f.ShowDialog(this); });
        AddManualButton(manualPanel, "🔊 Som", TestSound);
        AddManualButton(manualPanel, "📷 Webcam", TestWebcam);
        AddManualButton(manualPanel, "🔌 USB", async () => await TestUsbAsync());
        AddManualButton(manualPanel, "🎮 GPU/VRAM", async () => await TestGpuVramAsync());
        AddManualButton(manualPanel, "🔍 Detectar", async () => await DetectPeripheralsAsync());
        AddManualButton(manualPanel, "⬇️ Drivers", async () => await UpdateDriversAsync());
        AddManualButton(manualPanel, "🧠 Liberar RAM", async () => {
            _lblStatus.Text = "Liberando RAM (esvaziando working sets)...";
            // Trimming runs on a pool thread to keep the window responsive; the returned number is
            // shown as megabytes.
            var freed = await Task.Run(MemoryOptimizer.TrimAllWorkingSets);
            _lblStatus.Text = $"RAM liberada: ~{freed} MB devolvidos ao sistema.";
            Append(_txtDetail, $"[Liberar RAM] ~{freed} MB devolvidos ao sistema.\n");
        });
        manualGrp.Controls.Add(manualPanel);
        left.Controls.Add(manualGrp, 0, 2);

        return left;
    }

    /// <summary>
    /// Creates a uniform 118 × 42 flat button; the click simply invokes the action, and the async
    /// tests are passed as lambdas that await their work.
    /// </summary>
    private void AddManualButton(FlowLayoutPanel panel, string text, Action action)
    {
        var b = new Button { Text = text, Width = 118, Height = 42, Margin = new Padding(3), FlatStyle = FlatStyle.Flat,
            BackColor = Color.White, Font = new Font("Segoe UI Emoji", 9), ForeColor = Color.FromArgb(24, 52, 92) };
        b.FlatAppearance.BorderColor = Color.FromArgb(190, 200, 215);
        b.Click += (_, _) => action();
        panel.Controls.Add(b);
    }

    private Control BuildRightColumn()
    {
        // A horizontal split: the top panel hosts the live log, the bottom panel the selected-step
        // detail, with the splitter starting at 320 px.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 320,
            Margin = new Padding(0, 10, 10, 10),
        };

        // ---- Live report ----
        var liveGrp = new GroupBox { Text = "Relatório ao vivo", Dock = DockStyle.Fill };
        _txtLive = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(18, 25, 38),
            ForeColor = Color.FromArgb(200, 220, 200), Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.None };
        liveGrp.Controls.Add(_txtLive);
        split.Panel1.Controls.Add(liveGrp);

        // ---- Detail panel ----
        var detailGrp = new GroupBox { Text = "Detalhe da etapa selecionada", Dock = DockStyle.Fill };
        _txtDetail = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Segoe UI", 9.5f), BorderStyle = BorderStyle.None };
        detailGrp.Controls.Add(_txtDetail);
        split.Panel2.Controls.Add(detailGrp);

        return split;
    }

    // ===== Nº do pedido/OS =====

    /// <summary>Último Nº do pedido/OS usado na ferramenta, para não digitar sempre.</summary>
    private static string PedidoPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagPC", "pedido.txt");

    private static string LoadPedido()
    {
        // A missing or unreadable file yields an empty box instead of an error.
        try { return File.ReadAllText(PedidoPath).Trim(); } catch { return ""; }
    }

    private static void SavePedido(string v)
    {
        // Creates the DiagPC folder if needed and writes the trimmed value; any failure is
        // swallowed so typing in the box never raises an error.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PedidoPath)!); File.WriteAllText(PedidoPath, v.Trim()); } catch { }
    }

    // ===== Monitor de temperatura =====

    private void StartTempMonitor()
    {
        // The monitor is initialised before the first read, then the timer polls every 4 s.
        _tempMon.Initialize();
        _tempTimer = new System.Windows.Forms.Timer { Interval = 4000 };
        _tempTimer.Tick += async (_, _) => await RefreshTempsAsync();
        _tempTimer.Start();
        // One read is started right away so the cards do not stay blank until the first tick.
        _ = RefreshTempsAsync();
    }

    private async Task RefreshTempsAsync()
    {
        // Skip if the previous read has not finished.
        if (_tempReading) return;
        _tempReading = true;
        try
        {
            // Sensor reading runs on a pool thread; after the await the code is back on the UI
            // thread, which is why labels can be set directly below.
            var temps = await Task.Run(() => _tempMon.ReadConsolidated());

            // PawnIO instalado DEPOIS do app abrir: sem sensores de CPU/GPU
            // — reinicializa a biblioteca de sensores uma vez.
            if (!_tempReinitDone && PawnIoInstaller.IsInstalled() && temps.Count > 0
                && temps.All(t => !t.Kind.StartsWith("Cpu") && !t.Kind.StartsWith("Gpu")))
            {
                // The flag is set before reinitialising, so even if the second read still finds no
                // CPU/GPU sensors this is not repeated on later ticks.
                _tempReinitDone = true;
                _tempMon.Reinitialize();
                temps = await Task.Run(() => _tempMon.ReadConsolidated());
            }

            // Faixa contínua (ordem de componentes) no rodapé
            _lblTempStrip.Text = temps.Count == 0 ? "" :
                "🌡 " + string.Join(" · ", temps.Take(6).Select(t => $"{ShortName(t)} {t.Celsius:F0}°"));

            // The footer strip lists at most six readings, while the cards below show all of them.
            RenderTemps(temps);
            // The early return still runs the finally block, so the guard flag is cleared on
            // success as well as on error.
            return;
        }
        catch (Exception ex)
        {
            // On a read error the existing cards are kept and only the note shows the message.
            _lblTempNote.Text = "Erro na leitura de sensores: " + ex.Message;
        }
        finally { _tempReading = false; }
    }

    /// <summary>Nome curto do componente para rótulos/faixa.</summary>
    private static string ShortName(TempReading t) => t.Kind switch
    {
        var k when k.StartsWith("Cpu") => "CPU",
        var k when k.StartsWith("Gpu") => "GPU",
        var k when k.StartsWith("Storage") => "SSD",
        var k when k.StartsWith("Motherboard") => "Placa",
        var k when k.StartsWith("Memory") => "RAM",
        "Acpi" => "Zona",
        _ => t.Component.Length <= 10 ? t.Component : t.Component[..10],
    };

    /// <summary>Ícone do componente por NOME (não por posição).</summary>
    private static string ComponentIcon(string component)
    {
        // Matching is on the lowercased name and the first match wins: "NVIDIA GeForce" has no
        // cpu/process text, so it gets the GPU icon; a name matching nothing gets the thermometer.
        var c = component.ToLowerInvariant();
        if (c.Contains("cpu") || c.Contains("process")) return "🖥️";
        if (c.Contains("gpu") || c.Contains("vídeo") || c.Contains("nvidia") || c.Contains("radeon")) return "🎮";
        if (c.Contains("nvme") || c.Contains("disco") || c.Contains("ssd")) return "💽";
        if (c.Contains("bater")) return "🔋";
        return "🌡️";
    }

    /// <summary>
    /// Cards are rebuilt only when the reading count changes or the "no sensors" note is showing;
    /// otherwise existing labels are updated in place by index.
    /// </summary>
    private void RenderTemps(List<TempReading> temps)
    {
        // Sem sensores — mostra a nota (e desfaz cards de um eventual refresh anterior)
        if (temps.Count == 0)
        {
            // Detects that the note is already the only control, so repeated empty reads do not
            // recreate it and cause flicker.
            bool jaNota = _tempPanel.Controls.Count == 1 && _tempPanel.Controls[0] is Label l && l.Text != null;
            if (!jaNota)
            {
                // Removes cards from an earlier read that did have sensors.
                _tempPanel.Controls.Clear();
                _tempPanel.Controls.Add(new Label { Text = "🌡️  Sem sensores de temperatura acessíveis", AutoSize = true,
                    ForeColor = Color.Gray, Margin = new Padding(6, 8, 6, 4) });
            }
            // With no readings the note line shows the monitor's status text instead.
            _lblTempNote.Text = _tempMon.Status;
            return;
        }

        // (re)cria os cards nomeados só quando a quantidade muda (ou ainda está a nota de "sem sensores")
        if (_tempPanel.Controls.Count != temps.Count || _tempPanel.Controls[0] is not Panel)
        {
            while (_tempPanel.Controls.Count > 0) _tempPanel.Controls[0].Dispose();   // Dispose also removes it
            // One card per reading; the three labels get the names "sensor", "comp" and "temp" so
            // the update loop can find them by key.
            foreach (var _ in temps)
            {
                var card = new Panel { Width = 135, Height = 92, Margin = new Padding(4), BackColor = Color.FromArgb(248, 249, 252), BorderStyle = BorderStyle.FixedSingle };
                card.Controls.Add(new Label { Name = "sensor", Dock = DockStyle.Bottom, Height = 14, Font = new Font("Segoe UI", 6.5f),
                    ForeColor = Color.FromArgb(110, 120, 135), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true });
                card.Controls.Add(new Label { Name = "comp", Dock = DockStyle.Bottom, Height = 17, Font = new Font("Segoe UI", 8, FontStyle.Bold),
                    ForeColor = Color.FromArgb(60, 75, 95), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true });
                card.Controls.Add(new Label { Name = "temp", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter });
                _tempPanel.Controls.Add(card);
            }
        }

        // Bounded by both counts, so a mismatch between readings and cards cannot index past
        // either list.
        for (int i = 0; i < temps.Count && i < _tempPanel.Controls.Count; i++)
        {
            var r = temps[i];
            var card = (Panel)_tempPanel.Controls[i];
            // Colour by level: Critical is red, Hot orange, Warm amber, and every other level
            // green.
            var color = r.Level switch
            {
                TempLevel.Critical => Color.FromArgb(178, 34, 34),
                TempLevel.Hot => Color.FromArgb(220, 90, 0),
                TempLevel.Warm => Color.FromArgb(190, 140, 0),
                _ => Color.FromArgb(30, 130, 30),
            };

            // Lookups by control Name, matching the names given when the card was built.
            var lblTemp = (Label)card.Controls["temp"];
            var lblComp = (Label)card.Controls["comp"];
            var lblName = (Label)card.Controls["sensor"];
            // The peak is appended only when it is above the current value: 71.4 now with a 88.2
            // peak gives "71°C ↗88°"; with no higher peak only "71°C" is shown.
            var tempText = $"{r.Celsius:F0}°C" + (r.Peak > r.Celsius ? $" ↗{r.Peak:F0}°" : "");
            var compText = ComponentIcon(r.Component) + " " + ShortComponentName(r.Component);
            // atualiza só o que mudou
            if (lblTemp.Text != tempText) lblTemp.Text = tempText;
            // Each property is written only when it changed, which avoids repainting every label
            // on every 4 s tick.
            if (lblTemp.ForeColor != color) lblTemp.ForeColor = color;
            if (lblComp.Text != compText) lblComp.Text = compText;
            if (lblName.Text != r.Sensor) lblName.Text = r.Sensor;
        }

        _lblTempNote.Text = _tempMon.Status;
    }

    /// <summary>Nome do componente abreviado a no máximo 22 caracteres.</summary>
    private static string ShortComponentName(string name)
    {
        // Blank names show a dash.
        if (string.IsNullOrWhiteSpace(name)) return "—";
        // Longer than 22 characters: the first 21 are kept, trailing spaces trimmed, then an
        // ellipsis added, so a 30-character name becomes at most 22 characters.
        if (name.Length > 22) return name[..21].TrimEnd() + "…";
        return name;
    }

    // ===== Run diagnosis =====

    private void ResetCards()
    {
        // Clears every step card before a new run so stale results from the restored report do not
        // stay visible.
        foreach (var c in _cards.Values) c.Reset();
    }

    /// <summary>
    /// The button path passes null, which makes the run ask the user for the diagnosis mode.
    /// </summary>
    private async Task RunFullDiagnosisAsync() => await RunFullDiagnosisAsync(null);

    /// <summary>Pergunta a OS na ferramenta (modal pequeno) — o laudo vai para o pedido certo.</summary>
    private static string? PromptOs()
    {
        // Small modal built in code; Enter triggers Confirmar and Esc triggers Pular through
        // AcceptButton and CancelButton.
        using var f = new Form { Text = "Vincular à OS da loja", Width = 420, Height = 190, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.FromArgb(24, 30, 42), ForeColor = Color.FromArgb(200, 215, 235) };
        var lbl = new Label { Text = "Número da OS/pedido (opcional) — o laudo entra no pedido no sistema.\nDeixe vazio e confirme para pular.",
            Left = 14, Top = 12, Width = 370, Height = 40, AutoSize = false };
        var txt = new TextBox { Left = 14, Top = 56, Width = 370 };
        var ok = new Button { Text = "Confirmar", Left = 14, Top = 92, Width = 120, Height = 32, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 125, 90), ForeColor = Color.White, DialogResult = DialogResult.OK };
        var skip = new Button { Text = "Pular", Left = 146, Top = 92, Width = 100, Height = 32, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { lbl, txt, ok, skip });
        f.AcceptButton = ok; f.CancelButton = skip;
        // Returns the trimmed text only when confirmed with something typed; skipping or
        // confirming a blank box both give null.
        return f.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txt.Text) ? txt.Text.Trim() : null;
    }

    /// <param name="includeStress">null = perguntar (interativo); valor fixo = automático (--full/--auto)</param>
    private async Task RunFullDiagnosisAsync(bool? includeStress, bool forceResume = false)
    {
        // A second click while a diagnosis or fix is running is ignored.
        if (_diagRunning) return;
        // The flag is set before any dialog or await, so repeated clicks during the prompts below
        // cannot start a second run.
        _diagRunning = true;
        _btnAnalyze.Enabled = false;
        _btnFix.Enabled = false;

        // Checkpoint de retomada
        string? resumePath = null;
        // Looks for a report left unfinished by an earlier run before deciding between resuming
        // and starting over.
        var interrompido = ReportWriter.FindInterruptedReport();
        // --resume retoma sem perguntar
        if (interrompido != null && forceResume)
            resumePath = interrompido;
        else if (interrompido != null)
        {
            // Reads the interrupted report and extracts the step name between "etapa atual: " and
            // the next "]"; the lazy match stops at the first bracket, and a missing marker shows
            // "desconhecida".
            var probeTxt = File.ReadAllText(interrompido);
            var m = System.Text.RegularExpressions.Regex.Match(probeTxt, @"etapa atual: (.+?)\]");
            var etapa = m.Success ? m.Groups[1].Value : "desconhecida";
            // Yes resumes from the interrupted file, No leaves resumePath null and starts a fresh
            // run.
            if (MessageBox.Show(
                    "Encontrei um diagnóstico INTERROMPIDO na etapa:\n" +
                    $"   '{etapa}'\n\n" +
                    "SIM = CONTINUAR de onde parou: as etapas já feitas são mantidas\n" +
                    "      e a etapa que travou — registrada como suspeita.\n\n" +
                    "NÃO = começar um diagnóstico NOVO do zero (diagnóstico é gratuito).",
                    "DiagPC — retomar diagnóstico interrompido?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                resumePath = interrompido;
        }

        _lblStatus.Text = "Diagnóstico gratuito — correção também gratuita.";

        // Nº do pedido/OS antes de começar (muitas máquinas chegam sem a OS preenchida)
        if (string.IsNullOrWhiteSpace(_txtPedido.Text) && resumePath == null)
        {
            // Asks for the order number only on fresh runs with an empty box; a resumed run keeps
            // whatever it had.
            var os = PromptOs();
            // Writing to the text box also fires its TextChanged handler, which persists the value
            // to disk.
            if (!string.IsNullOrWhiteSpace(os)) _txtPedido.Text = os;
        }

        // Stress COMPLETO (aquece/estressa o computador). Na retomada herda a escolha da corrida original.
        if (resumePath != null)
            includeStress = File.ReadAllText(resumePath).Contains("Testes de estresse incluídos: SIM");
        else if (includeStress == null)
            includeStress = MessageBox.Show(
                    "Escolha o modo do diagnóstico (só analisa — não corrige nada):\n\n"
                    + "SIM = COMPLETO (~8-12 min) — todas as verificações + benchmark de disco\n"
                    + "      + estresse de CPU/GPU/RAM. Para máquina que fica na bancada.\n"
                    + "      O estresse pode travar PC instável — é o objetivo.\n\n"
                    + "NÃO = TRIAGEM RÁPIDA (~3 min) — SMART, eventos, telas azuis, temperatura,\n"
                    + "      boot, rede, bateria, drivers, periféricos. Ideal para avaliação\n"
                    + "      no balcão com o cliente esperando.\n\n"
                    + "As correções (SFC, DISM, TRIM, limpeza) ficam no botão 🔧 CORREÇÃO depois.",
                    "Diagnóstico — modo completo ou triagem rápida?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        // Resets the visible state: progress shown at 0, both text panes cleared and every card
        // reset.
        _btnAnalyze.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 0;
        _txtLive.Clear();
        _txtDetail.Clear();
        ResetCards();
        _lblStatus.ForeColor = Color.FromArgb(200, 215, 235);
        // Times the whole run; the elapsed minutes go into the end log entry.
        var diagSw = System.Diagnostics.Stopwatch.StartNew();
        // The start log tags the mode as resume, stress or quick.
        DiagPcApi.LogClient("diag_inicio", resumePath != null ? "resume" : (includeStress == true ? "stress" : "rapido"));

        try
        {
            // By this point includeStress is set in every branch (read from the resumed file,
            // answered in the dialog, or passed in), so the null-forgiving Value is filled.
            var (report, path) = await _runner.RunAsync(includeStress!.Value, false, resumePath);
            // The technician contact is attached to the returned report before it replaces
            // _report.
            report.TecnicoContato = _tecnicoContato;
            _report = report;
            _lastReportPath = path;
            _btnExport.Enabled = true;
            _btnWhatsApp.Enabled = true;
            // A completed run makes the fix step available.
            _btnFix.Enabled = _btnFix.Visible = true;
            // LastRunHadError switches the status between a partial and a complete message, both
            // showing the report path.
            _lblStatus.Text = _runner.LastRunHadError
                ? $"Diagnóstico PARCIAL (etapa com erro) — relatório: {path}"
                : $"Diagnóstico concluído — relatório: {path}";

            diagSw.Stop();
            // The overall grade is the Max over the Grade enum, so it takes the step with the
            // highest enum value; with no steps it falls back to Otimo.
            var grade = report.Steps.Count > 0 ? report.Steps.Max(s => s.Grade) : Grade.Otimo;
            // The int cast truncates, so a 9.8-minute run is logged as 9min.
            DiagPcApi.LogClient("diag_fim", $"{(int)diagSw.Elapsed.TotalMinutes}min nota={FullDiagnosticRunner.GradeName(grade)}"
                + (_runner.LastRunHadError ? " parcial" : ""));
            // Failures here are ignored so they cannot turn a finished diagnosis into an error.
            try { WindowsTweaks.DisableCrashPersistence(); } catch { }

            // Envio final do relatório ao servidor.
            if (_diagWriter != null) await DiagPcApi.SyncReportFinalAsync(DiagPcApi.SavedToken, _diagWriter);

            // The summary lists up to five suspects with up to three recommendations each, only
            // when the first suspect has a known category.
            _txtDetail.Clear();
            var pedidoTxt = !string.IsNullOrWhiteSpace(_txtPedido.Text) ? $"  —  OS #{_txtPedido.Text.Trim()}" : "";
            Append(_txtDetail, $"NOTA GERAL DO EQUIPAMENTO: {FullDiagnosticRunner.GradeName(grade)}{pedidoTxt}\n\n",
                   bold: true, size: 13);
            // A first suspect in the Unknown category skips the whole causes section.
            if (report.Suspects.Count > 0 && report.Suspects[0].Category != SuspectCategory.Unknown)
            {
                Append(_txtDetail, "CAUSAS PROVÁVEIS:\n\n", bold: true);
                foreach (var s in report.Suspects.Take(5))
                {
                    Append(_txtDetail, $"► {s.Title} — confiança {s.Confidence}%\n", bold: true);
                    foreach (var rec in s.Recommendations.Take(3))
                        Append(_txtDetail, $"   → {rec}\n");
                    Append(_txtDetail, "\n");
                }
            }
            Append(_txtDetail, "Clique numa etapa à esquerda para ver detalhes e recomendações.\n");

        }
        catch (Exception ex)
        {
            // On failure export stays available, so whatever report the run produced can still be
            // opened.
            _lblStatus.Text = "Erro na análise: " + ex.Message;
            _btnExport.Enabled = true;
        }
        finally
        {
            // The finally block restores the buttons on success, error or cancellation.
            _progress.Visible = false;
            _btnAnalyze.Enabled = true;
            // The fix button depends on _report, which keeps the previous result if this run threw
            // before replacing it.
            _btnFix.Enabled = _btnFix.Visible = _report.Steps.Count > 0;
            _diagRunning = false;
            // An update found during the run is applied now, without awaiting it.
            if (_updatePendenteUrl != null) _ = ApplyUpdateAsync(); // atualização que esperava
        }
    }

    /// <summary>Aplica as correções automáticas.</summary>
    private async Task RunFixesAsync()
    {
        // The same flag as the diagnosis blocks a fix run from starting while any run is active.
        if (_diagRunning)
        {
            MessageBox.Show("Já existe uma operação em andamento — aguarde terminar (ou use Parar).",
                "DiagPC", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Nothing is done unless the technician confirms the listed actions.
        if (MessageBox.Show(
                "As correções seráo aplicadas agora:\n\n" +
                "  — Ponto de restauração do sistema\n" +
                "  • Drivers via Windows Update + ferramenta do fabricante\n" +
                "  • SFC /scannow + DISM /RestoreHealth\n" +
                "  • Limpeza de temporários + TRIM em SSD / defrag em HDD\n" +
                "  • Plano Alto desempenho + GPU dedicada preferida\n" +
                "  — Pagefile gerenciado + compressão de memória + liberação de RAM\n" +
                "  — Resolução nativa + melhor Hz + escala de texto adequada\n" +
                "  — Desativação de BitLocker e transparência\n" +
                "  — Limitação de CPU se temperatura alta agora\n" +
                "  — Reset de rede + remoção de drivers órfãos\n" +
                "  — Windows Update normalizado (sem pausa), instalações às 03:00\n" +
                "  — Verificação NTFS do volume\n\n" +
                "A correção é GRATUITA — nenhum crédito é cobrado. Continuar?",
                "Correções", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        DiagPcApi.LogClient("fix_inicio", "correção solicitada");
        _lblStatus.Text = "Correção gratuita autorizada.";

        // From here the update logic treats the fix run like a diagnosis and defers any update.
        _diagRunning = true;
        _btnAnalyze.Enabled = _btnFix.Enabled = false;
        _progress.Visible = true;
        _txtLive.Clear();
        _txtDetail.Clear();
        // Only the fixes card is reset; the other step results stay on screen.
        if (_cards.TryGetValue("Correções automáticas", out var card)) card.Reset();
        _lblStatus.Text = "Executando correções...";

        try
        {
            // The fix run starts from the current report, which may be the result restored at
            // startup rather than one from this session.
            var (report, path) = await _runner.RunFixesAsync(_report);
            report.TecnicoContato = _tecnicoContato;
            _report = report;
            _lastReportPath = path;
            // envia o relatório final com as correções
            if (_diagWriter != null) await DiagPcApi.SyncReportFinalAsync(DiagPcApi.SavedToken, _diagWriter);
            // The summary sync above runs only when a writer exists for this session; after it,
            // export and WhatsApp are enabled.
            _btnExport.Enabled = true;
            _btnWhatsApp.Enabled = true;
            _lblStatus.Text = $"Correções concluídas — relatório: {path}";
            DiagPcApi.LogClient("fix_fim", "ok");
            try { WindowsTweaks.DisableCrashPersistence(); } catch { }
            // Opening the report is best effort; a failure does not replace the success message.
            try { OpenReport(); } catch { }
            MessageBox.Show("Correções aplicadas. Reinicie o PC para concluir.", "Concluído",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The exception message goes to the status bar and to the client log.
            _lblStatus.Text = "Erro nas correções: " + ex.Message;
            DiagPcApi.LogClient("fix_erro", ex.Message);
        }
        finally
        {
            _progress.Visible = false;
            _btnAnalyze.Enabled = true;
            // Like the diagnosis run, button visibility follows whether _report has any steps.
            _btnFix.Enabled = _btnFix.Visible = _report.Steps.Count > 0;
            _diagRunning = false;
            // An update that waited for the fixes is applied now.
            if (_updatePendenteUrl != null) _ = ApplyUpdateAsync();
        }
    }

    // ===== WhatsApp: envia o resumo do diagnóstico ao cliente (WhatsApp ou e-mail) =====

    private void SendWhatsAppSummary()
    {
        // With no steps there is nothing to summarise, so no dialog opens.
        if (_report.Steps.Count == 0) return;
        // The executive summary pre-fills an editable text box, so the technician can change it
        // before sending.
        var resumo = ReportWriter.BuildExecutiveSummary(_report);

        // Mini-diálogo: destinatário (WhatsApp ou e-mail) + resumo editável antes de enviar
        using var dlg = new Form
        {
            Text = "Enviar resumo por WhatsApp", Width = 480, Height = 420,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        var lblNum = new Label { Left = 12, Top = 10, Width = 430, Text = "WhatsApp (DDD + número) ou e-mail do cliente:" };
        var txtNum = new TextBox { Left = 12, Top = 30, Width = 430, PlaceholderText = "27999990000 ou cliente@email.com" };
        var txtResumo = new TextBox { Left = 12, Top = 62, Width = 430, Height = 260, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = resumo };
        // DialogResult.None keeps a click from closing the dialog before the async send finishes;
        // the dialog is closed explicitly on success.
        var btnSend = new Button { Left = 290, Top = 330, Width = 152, Height = 34, Text = "Enviar", DialogResult = DialogResult.None };
        var btnCancel = new Button { Left = 200, Top = 330, Width = 84, Height = 34, Text = "Cancelar", DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { lblNum, txtNum, txtResumo, btnSend, btnCancel });
        dlg.AcceptButton = btnSend; dlg.CancelButton = btnCancel;

        btnSend.Click += async (_, _) =>
        {
            var dest = txtNum.Text.Trim();
            // Any "@" makes the destination count as an e-mail address.
            bool isEmail = dest.Contains('@');
            // Keeps only digits for the length check, so "(27) 99999-0000" becomes "27999990000"
            // with 11 digits.
            var fone = new string(dest.Where(char.IsDigit).ToArray());
            // A non-e-mail with fewer than 10 digits is rejected; the value sent afterwards is the
            // trimmed text as typed, not the digit-only string.
            if (!isEmail && fone.Length < 10) { MessageBox.Show("Informe o número com DDD ou um e-mail.", "Enviar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The token can be null when logged out; it is passed on as it is.
            var token = DiagPcApi.SavedToken;
            btnSend.Enabled = false; btnSend.Text = "Enviando...";
            try
            {
                // The returned text is shown to the user as the result of the send.
                var r = await DiagPcApi.EnviarRelatorioAsync(token, dest, txtResumo.Text);
                MessageBox.Show(r, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.Close();
            }
            catch (Exception ex) { btnSend.Enabled = true; btnSend.Text = "Enviar"; MessageBox.Show(ex.Message, "Erro no envio", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        dlg.ShowDialog(this);
    }

    // ===== IA: analisa o relatório atual e devolve orientação para o técnico =====

    private async Task RunAiAnalysisAsync()
    {
        // The AI needs either a finished report or a writer from the current run.
        if (_report.Steps.Count == 0 && _diagWriter == null)
        {
            MessageBox.Show("Rode o diagnóstico primeiro — a IA analisa o relatório.", "IA",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var token = DiagPcApi.SavedToken;
        // Preferência: o relatório da corrida. Fallback: resumo executivo do último relatório.
        var resumo = _diagWriter?.Snapshot() ?? (_report.Steps.Count > 0 ? ReportWriter.BuildExecutiveSummary(_report) : "");
        if (string.IsNullOrWhiteSpace(resumo))
        {
            MessageBox.Show("Relatório vazio — rode o diagnóstico primeiro.", "IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _lblStatus.Text = "IA analisando o relatório...";
        try
        {
            // The call returns the analysis text and the provider name shown in the result
            // window's title.
            var (texto, provedor) = await DiagPcApi.AiAnaliseAsync(token, resumo);
            ShowAiResult(texto, provedor);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Análise falhou: " + ex.Message, "IA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _lblStatus.Text = "Pronto."; }
    }

    private void ShowAiResult(string texto, string provedor)
    {
        // An empty provider name leaves the title as just "Análise IA".
        using var dlg = new Form { Text = "Análise IA" + (provedor != "" ? " — via " + provedor : ""), Width = 620, Height = 480,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable };
        var txt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Segoe UI", 10), Text = texto, BackColor = Color.White };
        dlg.Controls.Add(txt);
        dlg.ShowDialog(this);
    }

    // ===== Apps essenciais: abre o instalador de apps =====

    private void ShowAppsDialog()
    {
        // A new installer window is created only when none exists or the old one was disposed by
        // closing.
        if (_appsForm == null || _appsForm.IsDisposed) _appsForm = new AppsInstallerForm();
        // Shown modeless, then brought to the front and activated so a reopened window is not left
        // behind the main form.
        _appsForm.Show();
        _appsForm.BringToFront();
        _appsForm.Activate();
    }

    // ===== show real stored result for any step =====

    private void ShowStepDetail(string stepName)
    {
        // Shows the stored result of the first step with that name; it reads _report and never
        // runs anything.
        var r = _report.Steps.FirstOrDefault(x => x.StepName == stepName);
        _txtDetail.Clear();
        if (r == null)
        {
            // A step without a stored result gets its name and a prompt to run the diagnosis.
            Append(_txtDetail, $"{stepName}\n\n", bold: true, size: 11);
            Append(_txtDetail, "Esta etapa ainda não foi executada — rode o diagnóstico completo.");
            return;
        }

        Append(_txtDetail, $"{r.StepName}\n\n", bold: true, size: 12);
        // The colour and font are set before AppendText so only the grade line is coloured; the
        // colour is reset to black right after.
        _txtDetail.SelectionColor = GradeColor(r.Grade);
        _txtDetail.SelectionFont = new Font("Segoe UI", 10, FontStyle.Bold);
        _txtDetail.AppendText($"NOTA: {FullDiagnosticRunner.GradeName(r.Grade)}\n\n");
        _txtDetail.SelectionColor = Color.Black;
        Append(_txtDetail, r.Summary + "\n\n");

        if (!string.IsNullOrWhiteSpace(r.Detail))
        {
            Append(_txtDetail, "Detalhes:\n", bold: true);
            Append(_txtDetail, r.Detail + "\n\n");
        }
        if (!string.IsNullOrWhiteSpace(r.Suggestion))
        {
            Append(_txtDetail, "O que fazer / recomendação:\n", bold: true);
            Append(_txtDetail, r.Suggestion + "\n");
        }
    }

    /// <summary>Mostra todas as instalações de driver registradas (antes/depois, fonte, situação)
    /// e permite reverter um driver para o que estava antes.</summary>
    public static void ShowDriverRollbackDialog(IWin32Window? owner = null)
    {
        // Lists every recorded driver install and lets the user restore the previous driver; it is
        // static and depends only on the owner window passed in.
        var dlg = new Form
        {
            Text = "Mapa de drivers — reversão", Width = 900, Height = 520,
            StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 9),
            BackColor = Color.White
        };
        var lv = new ListView
        {
            Left = 12, Top = 12, Width = 856, Height = 330, View = View.Details,
            FullRowSelect = true, GridLines = true, MultiSelect = false
        };
        // Column widths add up to 120 + 240 + 170 + 170 + 80 + 76 = 856, the list's width.
        lv.Columns.Add("Quando", 120);
        lv.Columns.Add("Dispositivo", 240);
        lv.Columns.Add("Antes", 170);
        lv.Columns.Add("Depois", 170);
        lv.Columns.Add("Fonte", 80);
        lv.Columns.Add("Situação", 76);

        var btnReverter = new Button
        {
            Left = 12, Top = 350, Width = 220, Height = 32, Text = "Reverter driver selecionado",
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold),
            BackColor = Color.FromArgb(140, 90, 50), ForeColor = Color.White
        };
        btnReverter.FlatAppearance.BorderSize = 0;
        var txtLog = new TextBox
        {
            Left = 12, Top = 390, Width = 856, Height = 82, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f),
            BackColor = Color.FromArgb(245, 245, 245)
        };
        // Guarda o MapEntry na Tag do item.
        void Atualiza()
        {
            // Rebuilds the list from the stored entries, so after a rollback the changed status
            // appears without reopening the dialog.
            lv.Items.Clear();
            foreach (var e in DriverRollback.ListEntries())
            {
                // A missing previous driver shows "(sem driver)"; a missing new driver shows "?".
                var dtAntes = e.Before is { } b ? $"v{b.Version} ({b.Date})" : "(sem driver)";
                var dtDepois = e.After is { } a ? $"v{a.Version} ({a.Date})" : "?";
                var it = new ListViewItem(e.When.ToString("dd/MM HH:mm"));
                it.SubItems.Add(e.DeviceName);
                it.SubItems.Add(dtAntes);
                it.SubItems.Add(dtDepois);
                it.SubItems.Add(e.Source);
                // A reverted entry shows "revertido" instead of its outcome and is greyed out.
                it.SubItems.Add(e.Reverted ? "revertido" : e.Outcome);
                if (e.Reverted) it.ForeColor = Color.Gray;
                // The Tag keeps the entry so the revert button can get it back from the selected
                // row.
                it.Tag = e;
                lv.Items.Add(it);
            }
        }
        Atualiza();

        btnReverter.Click += async (_, _) =>
        {
            // No row selected only writes a hint to the log box.
            if (lv.SelectedItems.Count == 0) { txtLog.AppendText("Selecione uma instalação na lista acima.\n"); return; }
            var e = (DriverRollback.MapEntry)lv.SelectedItems[0].Tag!;
            if (MessageBox.Show(dlg,
                    $"Reverter '{e.DeviceName}' para o driver anterior?\n\n" +
                    $"Volta para: {(e.Before is { } b ? $"v{b.Version} ({b.Date})" : "sem driver")}\n\n" +
                    "O driver novo será removido e o backup reinstalado.",
                    "Reverter driver", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Disabled during the rollback so it cannot be started twice; the finally block
            // enables it again.
            btnReverter.Enabled = false;
            try
            {
                txtLog.AppendText($"\n=== Revertendo {e.DeviceName} ===\n");
                // Each progress message from the rollback is appended to the log as it arrives.
                var msg = await DriverRollback.RollbackAsync(e, m => txtLog.AppendText(m + "\n"));
                txtLog.AppendText(msg + "\n");
                DiagPcApi.LogClient("driver_revertido", e.DeviceName);
                // Reloads the list so the reverted row changes state.
                Atualiza();
            }
            catch (Exception ex) { txtLog.AppendText("ERRO: " + ex.Message + "\n"); }
            finally { btnReverter.Enabled = true; }
        };

        dlg.Controls.AddRange(new Control[] { lv, btnReverter, txtLog });
        dlg.ShowDialog(owner);
    }

    /// <summary>Avisa se o diagnóstico anterior foi interrompido.</summary>
    private void CheckInterruptedReport()
    {
        // No interrupted report means no banner.
        var path = ReportWriter.FindInterruptedReport();
        if (path == null) return;

        // Uses the same "etapa atual: …]" pattern as RunFullDiagnosisAsync to name the step that
        // was running.
        var text = File.ReadAllText(path);
        var m = System.Text.RegularExpressions.Regex.Match(text, @"etapa atual: (.+?)\]");
        var lastStep = m.Success ? m.Groups[1].Value : "desconhecida";

        _txtDetail.Clear();
        Append(_txtDetail, "⚠ DIAGNÓSTICO ANTERIOR INTERROMPIDO\n\n", bold: true, size: 12);
        Append(_txtDetail, $"Um diagnóstico anterior foi interrompido na etapa '{lastStep}'.\n\n");
        Append(_txtDetail, "Se o PC travou ou reiniciou nesse momento, a etapa em execução — a principal suspeita.\n\n");
        Append(_txtDetail, "Ao clicar em ▶ DIAGNÓSTICO COMPLETO você poderá CONTINUAR de onde parou (sem novo débito) — as etapas concluídas sóo mantidas e a etapa que travou — marcada como suspeita.\n\n");
        Append(_txtDetail, $"Relatório parcial:\n{path}\n");
        // An orange status line makes the interrupted state stand out in the footer.
        _lblStatus.Text = "ATENÇÃO: diagnóstico anterior interrompido — veja o painel de detalhes.";
        _lblStatus.ForeColor = Color.FromArgb(255, 180, 80);
    }

    /// <summary>Escreve o estado "pronto" no relatório ao vivo (fresco ou com último resultado).</summary>
    private void WriteLiveEmptyState(string? ultimoResumo)
    {
        // Writes the idle help text into the live log with its own colours; it does not clear the
        // box first.
        var dim = Color.FromArgb(125, 145, 175);
        var dim2 = Color.FromArgb(85, 105, 135);
        AppendLive("\n  DiagPC pronto.\n\n", Color.FromArgb(150, 190, 235), bold: true, size: 12);
        // The optional line carries either the last-result summary or the interrupted-run notice.
        if (ultimoResumo != null)
            AppendLive("  " + ultimoResumo + "\n\n", Color.FromArgb(170, 200, 150));
        AppendLive("  Como usar:\n", dim, bold: true);
        AppendLive("    1. Digite o Nº do pedido/OS no canto superior direito\n", dim);
        AppendLive("    2. Clique em DIAGNÓSTICO e aguarde as etapas\n", dim);
        AppendLive("    3. Este painel mostra o relatório em tempo real\n", dim);
        AppendLive("    4. Ao final, clique numa etapa à esquerda para ver\n", dim);
        AppendLive("       detalhes e recomendações\n\n", dim);
        AppendLive("  O resultado fica salvo mesmo se o app fechar e é enviado\n", dim2);
        AppendLive("  automaticamente para a loja.\n", dim2);
    }

    /// <summary>Ao abrir, restaura o último diagnóstico concluído (cards + detalhe) para o
    /// técnico não encontrar o app vazio. Não refaz nada.</summary>
    private void RestoreLastReport()
    {
        // An interrupted run takes priority: no old result is restored, and the detail pane keeps
        // the banner written by CheckInterruptedReport.
        if (ReportWriter.FindInterruptedReport() != null)
        {
            // Interrompido: o banner (CheckInterruptedReport) já explica — não restaura.
            WriteLiveEmptyState("Há um diagnóstico INTERROMPIDO aguardando\n  retomada — veja o painel de detalhes abaixo.");
            return;
        }

        // Loads the newest finished report together with its text path and a display time; null
        // means none was saved.
        var last = ReportWriter.LoadLastReport();
        if (last == null)
        {
            WriteLiveEmptyState(null);
            return;
        }
        var (report, txtPath, quando) = last.Value;
        _report = report;
        // The path is kept only if the file still exists, so OpenReport's second fallback does not
        // chase a deleted file.
        if (!string.IsNullOrEmpty(txtPath) && File.Exists(txtPath)) _lastReportPath = txtPath;

        // Cards are filled only for step names that exist in StepDefs.
        foreach (var r in report.Steps)
            if (_cards.TryGetValue(r.StepName, out var c)) c.SetResult(r);
        // Same rule as after a run: the highest Grade value among the steps, or Otimo when there
        // are none.
        var grade = report.Steps.Count > 0 ? report.Steps.Max(s => s.Grade) : Grade.Otimo;

        _txtDetail.Clear();
        Append(_txtDetail, $"ÚLTIMO RESULTADO — {quando}\n\n", bold: true, size: 12);
        // The order number shown comes from the stored report, not from the current text box.
        var pedidoTxt = !string.IsNullOrWhiteSpace(report.PedidoId) ? $"  —  OS #{report.PedidoId.Trim()}" : "";
        Append(_txtDetail, $"NOTA GERAL: {FullDiagnosticRunner.GradeName(grade)}{pedidoTxt}\n\n", bold: true, size: 13);
        if (report.Suspects.Count > 0 && report.Suspects[0].Category != SuspectCategory.Unknown)
        {
            Append(_txtDetail, "CAUSAS PROVÁVEIS:\n\n", bold: true);
            foreach (var s in report.Suspects.Take(5))
            {
                Append(_txtDetail, $"► {s.Title} — confiança {s.Confidence}%\n", bold: true);
                foreach (var rec in s.Recommendations.Take(3))
                    Append(_txtDetail, $"   → {rec}\n");
                Append(_txtDetail, "\n");
            }
        }
        Append(_txtDetail, "Clique numa etapa à esquerda para ver detalhes e recomendações.\nPara atualizar este resultado, execute ▶ DIAGNÓSTICO COMPLETO novamente.\n");

        // A restored result enables the same actions as a fresh diagnosis, including fixes.
        _btnExport.Enabled = true;
        _btnWhatsApp.Enabled = true;
        _btnFix.Enabled = _btnFix.Visible = true;
        _lblStatus.Text = $"Último resultado de {quando} — execute o diagnóstico para atualizar.";
        _lblStatus.ForeColor = Color.FromArgb(200, 215, 235);

        // Relatório ao vivo → estado "pronto" legível.
        WriteLiveEmptyState($"Último resultado: {quando} — nota {FullDiagnosticRunner.GradeName(grade)}.");
    }

    // ===== manual tests =====

    private async Task DetectPeripheralsAsync()
    {
        _txtDetail.Clear();
        Append(_txtDetail, "Detectando periféricos...\n\n");
        // Detection runs on a pool thread; the list is then written on the UI thread with one
        // colour per device.
        var list = await Task.Run(PeripheralChecker.DetectAll);
        // Counts devices that report an error, for the closing line.
        int erros = 0;
        foreach (var p in list)
        {
            if (p.HasError) erros++;
            // Red for devices with an error, green for the others.
            _txtDetail.SelectionColor = p.HasError ? Color.FromArgb(178, 34, 34) : Color.FromArgb(30, 130, 30);
            _txtDetail.AppendText($"  {p.Category}: {p.Name} — {p.Status}\n");
        }
        // Resets the colour so later text is not red or green.
        _txtDetail.SelectionColor = Color.Black;
        Append(_txtDetail, erros == 0 ? "\nTodos os periféricos sem erro de driver. Para testes físicos, use os botões de teste."
            : $"\n{erros} dispositivo(s) com erro — verifique drivers ou portas.");
    }

    private void TestSound()
    {
        _txtDetail.Clear();
        Append(_txtDetail, "Tocando som de teste...\n");
        // Any playback failure is ignored; the user's answer decides the result text.
        try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        var r = MessageBox.Show("Você ouviu um som de alerta agora?", "Teste de som", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        Append(_txtDetail, r == DialogResult.Yes ? "Áudio OK — saída funcionando." : "Sem áudio. Verifique: volume, dispositivo de saída padrão (ícone de som na bandeja), drivers de áudio.");
    }

    private void TestWebcam()
    {
        _txtDetail.Clear();
        // Detection runs synchronously on the UI thread here, keeping only entries in the Webcam
        // category whose name does not contain "Nenhum".
        var cams = PeripheralChecker.DetectAll().Where(p => p.Category == "Webcam" && !p.Name.Contains("Nenhum")).ToList();
        if (cams.Count == 0)
        {
            Append(_txtDetail, "Nenhuma webcam detectada pelo sistema.");
            return;
        }
        Append(_txtDetail, $"Webcam detectada: {string.Join(", ", cams.Select(c => c.Name))}\n\n");
        // Only the first detected camera is named in the question.
        var r = MessageBox.Show($"Webcam detectada: {cams[0].Name}\n\nAbra o app 'Câmera' do Windows e verifique se a imagem aparece.\n\nA imagem funcionou?",
            "Teste de Webcam", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        Append(_txtDetail, r == DialogResult.Yes ? "Webcam OK." : "Webcam detectada mas sem imagem — verifique driver, privacidade (Configurações > Câmera) ou defeito físico.");
    }

    private async Task TestUsbAsync()
    {
        _txtDetail.Clear();
        Append(_txtDetail, "Contando dispositivos USB presentes...\n");
        // Baseline count taken before the user plugs anything in.
        int before = PeripheralChecker.CountUsbDevices();
        Append(_txtDetail, $"{before} dispositivo(s) USB conectados.\n\n" +
            "Conecte um pen drive ou periférico USB na porta que deseja testar e clique em OK.\n");
        // The modal box blocks until the user confirms the device is connected.
        MessageBox.Show("Conecte um dispositivo USB na porta que quer testar e clique em OK.", "Teste USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Gives the system 1.5 s to enumerate the new device before counting again.
        await Task.Delay(1500);
        int after = PeripheralChecker.CountUsbDevices();
        // Any increase counts as a working port: 7 before and 8 after reports one new device; an
        // equal or lower count reports failure.
        Append(_txtDetail, after > before
            ? $"\n✓ Nova porta respondeu: {after - before} dispositivo(s) novo(s) — porta USB funcionando."
            : "\n✗ Nenhum dispositivo novo detectado — teste outra porta ou o dispositivo em outro PC.");
    }

    private void AtualizaLblSync()
    {
        // Failed sync shows the consecutive-failure count when above one, so three failures read
        // "×3"; a successful sync clears the label, and an unknown state leaves it unchanged.
        if (DiagPcApi.SyncOk == false)
            _lblSync.Text = DiagPcApi.SyncFalhasSeguidas > 1 ? $"⚠ sync falhou ×{DiagPcApi.SyncFalhasSeguidas}   " : "⚠ relatório não sincronizado   ";
        else if (DiagPcApi.SyncOk == true)
            _lblSync.Text = "";
    }

    private async Task TestGpuVramAsync()
    {
        // Nothing runs unless the user accepts the on-screen warning about load and slowdown.
        if (MessageBox.Show("O teste de GPU + VRAM carrega a placa de vídeo ao máximo por ~1 minuto:\n\n" +
            "• Verifica a memória de vídeo (VRAM) byte a byte — detecta defeito mesmo sem erro visível\n" +
            "• Stress de memória: cópias VRAM↔VRAM medindo a banda real\n" +
            "• Stress dos núcleos gráficos com shader pesado\n" +
            "• Monitora temperatura e queda de driver (TDR)\n\n" +
            "A máquina pode ficar lenta durante o teste. Continuar?",
            "Estresse de GPU + VRAM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _txtDetail.Clear();
        Append(_txtDetail, "Iniciando estresse de GPU + VRAM (Direct3D 11)...\n\n");
        _lblStatus.Text = "Estressando GPU + VRAM...";
        try
        {
            // A new tester per run; the awaited call returns one result object that the checks
            // below read.
            var tester = new StressTester();
            var r = await tester.StressGpuVramAsync(40);
            Append(_txtDetail, "\n═══ RESULTADO — GPU + VRAM ═══\n\n");
            foreach (var line in r.SpecLines) Append(_txtDetail, line + "\n");
            Append(_txtDetail, "\n");
            // Checked in order: setup error, driver removal, then VRAM mismatches; the first that
            // applies writes its message and ends the method.
            if (r.Error != null) { Append(_txtDetail, "✗ Teste não executado: " + r.Error + "\n"); _lblStatus.Text = "Teste de GPU falhou — ver detalhes."; return; }
            if (r.DeviceRemovedReason != null) { Append(_txtDetail, "✗ CRÍTICO: o driver de vídeo caiu durante o teste (código " + r.DeviceRemovedReason + ") — driver corrompido ou GPU instável.\n"); _lblStatus.Text = "GPU: driver caiu sob carga — CRÍTICO."; return; }
            if (r.VramMismatches > 0) { Append(_txtDetail, "✗ CRÍTICO: VRAM DEFEITUOSA — " + r.VramMismatches + " bytes divergiram na verificação. Artefatos/travamentos vêm da memória de vídeo.\n"); _lblStatus.Text = "VRAM defeituosa — CRÍTICO."; return; }
            // Bytes are divided by 1,048,576 with integer division, so 2,147,483,648 verified
            // bytes print as 2048 MB.
            Append(_txtDetail, "✓ GPU e VRAM íntegras — " + (r.VramVerifiedBytes / 1048576) + " MB verificados sem nenhuma divergência; banda " + r.VramBandwidthGBs.ToString("F1") + " GB/s.\n");
            _lblStatus.Text = "GPU + VRAM íntegras.";
        }
        catch (Exception ex)
        {
            Append(_txtDetail, "Erro no teste: " + ex.Message + "\n");
            _lblStatus.Text = "Teste de GPU com erro — ver detalhes.";
        }
    }

    private async Task UpdateDriversAsync()
    {
        _txtDetail.Clear();
        Append(_txtDetail, "Consultando Windows Update por drivers pendentes...\n(pode levar 1-2 minutos)\n\n");
        try
        {
            // Progress messages are posted to the status label with BeginInvoke, whichever thread
            // reports them; the final result text goes to the detail pane.
            var r = await DriverUpdater.InstallDriversAsync(msg => BeginInvoke(() => _lblStatus.Text = msg));
            Append(_txtDetail, r + "\n");
        }
        catch (Exception ex) { Append(_txtDetail, "Erro: " + ex.Message); }
    }

    private void OpenReport()
    {
        // 1) Regenera o HTML da análise atual
        string? path = null;
        // Tries, in order: fresh HTML from the current report, the HTML next to the last text
        // report, then the newest saved HTML; if none exists it opens the report folder.
        if (_report != null && _report.Steps.Count > 0)
        {
            // An export failure is ignored and the next fallback is tried.
            try { path = ReportWriter.ExportHtml(_report, null, false); } catch { }
        }
        // 2) Fallback: o HTML do último relatório salvo
        if (path == null || !File.Exists(path))
            path = _lastReportPath != null ? Path.ChangeExtension(_lastReportPath, ".html") : null;
        // 3) Fallback final: o HTML mais recente em Documents\DiagPC
        if (path == null || !File.Exists(path))
        {
            // The newest file by last write time that does not contain "_tecnico" in its name.
            if (Directory.Exists(ReportWriter.ReportDir))
                path = Directory.GetFiles(ReportWriter.ReportDir, "Diagnostico_*.html")
                    .Where(f => !f.Contains("_tecnico"))
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
        }
        // Opens the file found, or the folder if no file exists; with neither, nothing happens.
        if (path != null && File.Exists(path))
            System.Diagnostics.Process.Start(OpenWith(path));
        else if (Directory.Exists(ReportWriter.ReportDir))
            System.Diagnostics.Process.Start(OpenWith(ReportWriter.ReportDir));
    }

    // O Mono não abre arquivos pelo shell (tenta executá-los): fora do Windows quem abre é o xdg-open.
    private static System.Diagnostics.ProcessStartInfo OpenWith(string path) =>
        Environment.OSVersion.Platform == PlatformID.Unix ? new("xdg-open", $"\"{path}\"") : new(path) { UseShellExecute = true };

    /// <summary>Cor da nota da etapa.</summary>
    private static Color GradeColor(Grade g) => g switch
    {
        Grade.Otimo => Color.FromArgb(30, 130, 30),
        Grade.Bom => Color.FromArgb(70, 130, 160),
        Grade.Alerta => Color.FromArgb(190, 140, 0),
        Grade.Ruim => Color.FromArgb(220, 90, 0),
        _ => Color.FromArgb(178, 34, 34),
    };

    /// <summary>Escreve no painel de detalhe com fonte Segoe UI.</summary>
    private void Append(RichTextBox rtb, string text, bool bold = false, float size = 9.5f)
    {
        // Every call resets the colour to black and the font to Segoe UI, so a colour a caller
        // sets just before calling Append is overwritten.
        rtb.SelectionColor = Color.Black;
        rtb.SelectionFont = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        rtb.AppendText(text);
    }

    // ===== etapas do diagnóstico =====

    private static readonly (string name, string art, string title)[] StepDefs =
    {
        ("Saúde dos discos (SMART)", "💽", "Sistema e Discos"),
        ("Histórico de falhas (Event Viewer)", "📋", "Eventos Críticos"),
        ("Telas azuis (BSOD)", "💥", "Tela Azul / Dumps"),
        ("Temperatura", "🌡️", "Temperatura"),
        ("Desempenho do sistema", "🐌", "Desempenho e Lentidão"),
        ("Tempo de boot", "⏱️", "Inicialização"),
        ("Programas de inicialização", "📥", "Programas no Boot"),
        ("Rede", "📶", "Rede e Conectividade"),
        ("Pentes de RAM", "🧩", "Pentes de RAM"),
        ("Bateria", "🔋", "Bateria"),
        ("Benchmark de disco", "💿", "Benchmark de Disco"),
        ("Latência DPC", "⏱️", "Latência DPC"),
        ("Estresse de CPU", "🔥", "Estresse de CPU"),
        ("Estresse de GPU", "🎮", "Estresse de GPU"),
        ("Memória RAM", "🧠", "Memória RAM"),
        ("Fragmentação de disco", "🧩", "Fragmentação"),
        ("Periféricos", "🔌", "Periféricos"),
        ("Drivers", "💾", "Drivers"),
        ("Tela e resolução", "📺", "Tela / Resolução"),
        ("BitLocker", "🔒", "BitLocker"),
        ("Placa de vídeo dedicada", "🖥️", "GPU Dedicada"),
        ("Correções automáticas", "🔧", "Correções Aplicadas"),
        ("Comparativo de máquinas", "🏆", "Comparativo vs. outras máquinas"),
    };

    // ===== helpers =====

    /// <summary>Checagem periódica de atualização.</summary>
    private async void OnUpdateTick(object? _, EventArgs __)
    {
        // Event handlers may be async void; the await keeps the check on the UI thread between its
        // steps.
        await CheckForUpdateAsync();
    }

    /// <summary>Botão do cabeçalho (ação secundária, fundo escuro).</summary>
    private static Button NewSecondaryBtn(string text, int w)
    {
        // Reuses the header button style with a darker colour and smaller font, then shrinks it to
        // 30 px so two rows fit in the header.
        var b = NewBtn(text, w, Color.FromArgb(52, 72, 100), Color.FromArgb(215, 225, 240), 8.5f);
        b.Height = 30;
        return b;
    }

    /// <summary>Escreve no relatório ao vivo com cor e estilo próprios.</summary>
    private void AppendLive(string text, Color color, bool bold = false, float size = 9.5f)
    {
        // Unlike Append, the caller picks the colour, and the font is Consolas to match the live
        // log.
        _txtLive.SelectionColor = color;
        _txtLive.SelectionFont = new Font("Consolas", size, bold ? FontStyle.Bold : FontStyle.Regular);
        _txtLive.AppendText(text);
    }
}
