/*
 * Builds a window that lists every ProgramInstaller catalogue entry with a checkbox, category,
 * install status and install source, and installs either the checked entries or every pending one,
 * one after another. Each install goes through InstallOneAsync, which writes ProgramInstaller's
 * progress messages to the log box and maps keywords in them to status text through SetFase.
 * SetFase and LogText re-post themselves with BeginInvoke when called off the UI thread. While a
 * batch runs, _isInstalling is set and the install and refresh buttons are disabled, and
 * OnFormClosing asks before the window closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DiagPC;

/// <summary>Janela independente de instalação de programas da bancada (catálogo ProgramInstaller).</summary>
public class AppsInstallerForm : Form
{
    /// <summary>
    /// Each item's Tag holds its catalogue AppItem, and SetFase finds rows by comparing that
    /// reference.
    /// </summary>
    private readonly ListView _lv;
    private readonly TextBox _txtLog;
    private readonly Button _btnInst, _btnTodos, _btnComuns, _btnDesmarcar, _btnRefresh, _btnLogs, _btnRollback;
    /// <summary>
    /// Set for the whole of a batch and cleared in its finally block, so OnFormClosing knows
    /// whether to ask before closing.
    /// </summary>
    private volatile bool _isInstalling = false;

    public AppsInstallerForm()
    {
        // The title gains a note when KitDisponivel reports the local technician kit.
        Text = "Instalador de Programas — BRAVOFEN" + (ProgramInstaller.KitDisponivel() ? "  (kit técnico local ativo)" : "");
        if (Brand.AppIcon != null) Icon = Brand.AppIcon;
        Width = 860; Height = 600;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(240, 242, 246);

        // ── Cabeçalho ──
        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(15, 44, 89), Padding = new Padding(16, 8, 16, 8) };
        pnlHeader.Controls.Add(new Label
        {
            Text = "Você pode instalar programas e executar o Diagnóstico ou Correção ao mesmo tempo.",
            ForeColor = Color.FromArgb(200, 220, 245), Font = new Font("Segoe UI", 8.5f), Dock = DockStyle.Top, Height = 18
        });
        // Top-docked controls are laid out from the last one added, so this title label sits above
        // the subtitle added before it.
        pnlHeader.Controls.Add(new Label
        {
            Text = "Instalação Independente de Programas da Bancada",
            ForeColor = Color.White, Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), Dock = DockStyle.Top, Height = 22
        });

        // ── Lista de programas ──
        _lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
            CheckBoxes = true, Font = new Font("Segoe UI", 9.5f), BackColor = Color.White
        };
        // Column order matters: SetFase writes the status into SubItems[2], the third column.
        _lv.Columns.Add("Programa", 240);
        _lv.Columns.Add("Categoria", 110);
        _lv.Columns.Add("Status", 130);
        _lv.Columns.Add("Fonte", 240);

        // ── Painel de ações + log ──
        var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 220, BackColor = Color.FromArgb(240, 242, 246), Padding = new Padding(12, 8, 12, 12) };

        // Barra de botões
        var pnlBtns = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Color.Transparent };
        _btnInst = NewButton("▶ Instalar marcados", 155, Color.FromArgb(40, 140, 60), Color.White, true);
        _btnTodos = NewButton("⚡ Instalar pendentes", 160, Color.FromArgb(30, 90, 160), Color.White, true);
        _btnComuns = NewButton("★ Pacote Comum", 130, Color.FromArgb(80, 100, 125), Color.White);
        _btnDesmarcar = NewButton("Desmarcar", 95, Color.FromArgb(110, 120, 135), Color.White);
        _btnRefresh = NewButton("🔄 Atualizar", 100, Color.FromArgb(110, 120, 135), Color.White);
        _btnLogs = NewButton("📁 Logs", 80, Color.FromArgb(110, 120, 135), Color.White);
        _btnRollback = NewButton("↩ Reverter Driver", 125, Color.FromArgb(140, 90, 50), Color.White);
        pnlBtns.Controls.AddRange(new Control[] { _btnInst, _btnTodos, _btnComuns, _btnDesmarcar, _btnRefresh, _btnLogs, _btnRollback });

        _txtLog = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(248, 250, 252), ForeColor = Color.FromArgb(30, 41, 59)
        };
        var pnlLog = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        pnlLog.Controls.Add(_txtLog);
        pnlBottom.Controls.Add(pnlLog);
        pnlBottom.Controls.Add(pnlBtns);

        // The Fill list is added first so that it docks last and takes whatever space the bottom
        // panel and header leave.
        Controls.Add(_lv);
        Controls.Add(pnlBottom);
        Controls.Add(pnlHeader);

        // Installs are awaited, so the UI thread stays free and the log and status column keep
        // updating while a batch runs.
        _btnInst.Click += async (_, _) => await InstallMarcadosAsync();
        _btnTodos.Click += async (_, _) => await InstallTodosPendentesAsync();
        _btnComuns.Click += (_, _) => CheckComuns();
        _btnDesmarcar.Click += (_, _) => CheckAll(false);
        _btnRefresh.Click += (_, _) => PopulateList();
        // Any failure to start Explorer on the log folder is swallowed.
        _btnLogs.Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", ProgramInstaller.InstallLogDir); } catch { } };
        _btnRollback.Click += (_, _) => MainForm.ShowDriverRollbackDialog(this);

        PopulateList();
    }

    /// <summary>
    /// Rebuilds every row from the catalogue and re-checks install state for each entry, which also
    /// resets the checkboxes.
    /// </summary>
    private void PopulateList()
    {
        _lv.Items.Clear();
        foreach (var a in ProgramInstaller.Catalogo)
        {
            // The source is chosen in order: local kit path, then winget id, then web URL, then
            // command install, else a dash. A winget id of exactly 12 characters with no dot is
            // labelled "Microsoft Store", while an id such as "Vendor.App" shows as winget.
            string src = ProgramInstaller.ResolveLocalPath(a) != null ? "kit local"
                       : !string.IsNullOrEmpty(a.WingetId) ? (a.WingetId.Length == 12 && !a.WingetId.Contains('.') ? "Microsoft Store" : "winget")
                       : a.WebUrl != null ? "download oficial"
                       : !string.IsNullOrEmpty(a.CmdInstall) ? "recurso do Windows" : "—";
            bool ok = ProgramInstaller.IsInstalled(a);
            string fase = ok ? "✔ instalado" : "não instalado";
            // Entries marked Comum get a star, and they start checked only while they are not
            // installed.
            var li = new ListViewItem(new[] { a.Nome + (a.Comum ? "  ★" : ""), a.Categoria, fase, src })
            {
                Tag = a, Checked = a.Comum && !ok
            };
            if (ok) li.ForeColor = Color.FromArgb(20, 120, 40);
            _lv.Items.Add(li);
        }
    }

    /// <summary>
    /// Applies the same rule as PopulateList, calling IsInstalled again, so every other row is
    /// unchecked.
    /// </summary>
    private void CheckComuns()
    {
        foreach (ListViewItem li in _lv.Items)
            if (li.Tag is ProgramInstaller.AppItem a)
                li.Checked = a.Comum && !ProgramInstaller.IsInstalled(a);
    }

    private void CheckAll(bool check) { foreach (ListViewItem li in _lv.Items) li.Checked = check; }

    private void SetFase(ProgramInstaller.AppItem app, string fase)
    {
        // Row updates must run on the UI thread, so a call from another thread is re-posted and
        // returns at once.
        if (InvokeRequired) { BeginInvoke(() => SetFase(app, fase)); return; }
        foreach (ListViewItem li in _lv.Items)
            if (li.Tag == app)
            {
                li.SubItems[2].Text = fase;
                // Only final states change the colour: green for ✔ and red for ✘. Intermediate
                // phases keep the row's current colour.
                if (fase.Contains("✔")) li.ForeColor = Color.FromArgb(20, 120, 40);
                else if (fase.Contains("✘")) li.ForeColor = Color.FromArgb(180, 40, 40);
            }
    }

    private void LogText(string s)
    {
        if (InvokeRequired) { BeginInvoke(() => LogText(s)); return; }
        _txtLog.AppendText(s + "\r\n");
        // Moving the caret to the end and scrolling keeps the newest line visible.
        _txtLog.SelectionStart = _txtLog.TextLength;
        _txtLog.ScrollToCaret();
    }

    private async Task InstallOneAsync(ProgramInstaller.AppItem app)
    {
        LogText("\r\n═══ " + app.Nome + " ═══");
        SetFase(app, "… preparando");
        // Keyword checks run in order and the first match wins, so a message that has both
        // "verificando" and "winget" shows "✎ verificando". A message with no keyword only goes to
        // the log.
        string r = await ProgramInstaller.InstallAsync(app, m =>
        {
            LogText(m);
            if (m.Contains("copiando")) SetFase(app, "⇩ copiando");
            else if (m.Contains("Kit local:")) SetFase(app, "⚙ instalando");
            else if (m.Contains("segundo plano")) SetFase(app, "⚙ instalando…");
            else if (m.Contains("verificando")) SetFase(app, "✎ verificando");
            else if (m.Contains("winget", StringComparison.OrdinalIgnoreCase)) SetFase(app, "⇩ winget");
            else if (m.Contains("download", StringComparison.OrdinalIgnoreCase)) SetFase(app, "⇩ baixando");
        });
        LogText(r);
        // Success is judged only from the returned text containing ": instalado" or ": ativado com
        // sucesso". Any other result marks the row as failed and is reported together with that
        // text.
        if (r.Contains(": instalado") || r.Contains(": ativado com sucesso"))
        { SetFase(app, "✔ instalado"); DiagPcApi.LogClient("app_instalado", app.Id); }
        else
        { SetFase(app, "✘ falhou"); DiagPcApi.LogClient("app_falhou", app.Id + " | " + r); }
    }

    private async Task InstallMarcadosAsync()
    {
        // Checked rows that are already installed are dropped by calling IsInstalled again at
        // click time.
        var sel = _lv.CheckedItems.Cast<ListViewItem>().Select(i => (ProgramInstaller.AppItem)i.Tag!)
                     .Where(a => !ProgramInstaller.IsInstalled(a)).ToList();
        if (sel.Count == 0) { LogText("Nenhum programa pendente está marcado para instalar."); return; }
        _isInstalling = true;
        _btnInst.Enabled = _btnTodos.Enabled = _btnRefresh.Enabled = false;
        // The inner try lets one program's exception be logged without stopping the rest. The
        // finally block clears the flag and re-enables the buttons even if the loop throws.
        try { foreach (var app in sel) try { await InstallOneAsync(app); } catch (Exception ex) { LogText("ERRO: " + ex.Message); } LogText("\r\nInstalação dos marcados concluída."); }
        finally { _isInstalling = false; _btnInst.Enabled = _btnTodos.Enabled = _btnRefresh.Enabled = true; }
    }

    private async Task InstallTodosPendentesAsync()
    {
        // Ignores the checkboxes and takes every catalogue entry that is not installed, and asks
        // first, showing the count.
        var all = ProgramInstaller.Catalogo.Where(a => !ProgramInstaller.IsInstalled(a)).ToList();
        if (all.Count == 0) { LogText("Todos os programas do catálogo já estão instalados."); return; }
        if (MessageBox.Show(this, $"Instalar {all.Count} programa(s) pendente(s)?\n\n" +
            "A instalação roda em segundo plano. Você pode continuar usando o DiagPC para diagnóstico ou correção.",
            "Instalação em lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _isInstalling = true;
        _btnInst.Enabled = _btnTodos.Enabled = _btnRefresh.Enabled = false;
        try { foreach (var app in all) try { await InstallOneAsync(app); } catch (Exception ex) { LogText("ERRO: " + ex.Message); } LogText("\r\nInstalação em lote concluída."); }
        finally { _isInstalling = false; _btnInst.Enabled = _btnTodos.Enabled = _btnRefresh.Enabled = true; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is questioned; other close reasons go straight to the base handler.
        if (_isInstalling && e.CloseReason == CloseReason.UserClosing)
        {
            if (MessageBox.Show(this,
                "Uma instalação de programas ainda está em andamento.\n\nDeseja fechar a janela? (A instalação continuará rodando em segundo plano)",
                "Instalação em andamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                // Cancelling keeps the window open and the batch running.
                e.Cancel = true;
                return;
            }
        }
        base.OnFormClosing(e);
    }

    // Estilo dos botões
    internal static Button NewButton(string text, int w, Color bg, Color fg, bool bold = false)
    {
        var b = new Button { Text = text, Width = w, Height = 34, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.0f, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }
}
