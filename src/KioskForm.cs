/*
 * Shows a full-screen, borderless, always-on-top copy of three controls owned by another window:
 * the step panel, the live report text box and the temperature card panel. The constructor
 * receives those sources and builds its own copies of them. A 500 ms timer then calls Mirror,
 * which rebuilds a copy whenever its count of children differs from the source's and otherwise
 * updates colors and text in place. Escape closes the window, and closing stops the timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DiagPC;

/// <summary>Janela cheia do diagnóstico: mostra os mesmos progress e log do programa.</summary>
public class KioskForm : Form
{
    /// <summary>
    /// Copies of the sources, filled only by Mirror; the source controls themselves are never
    /// reparented or changed.
    /// </summary>
    private readonly FlowLayoutPanel _mirrorSteps;
    private readonly FlowLayoutPanel _mirrorTemps;
    private readonly RichTextBox _mirrorLive;
    private readonly Label _lblClock;
    private readonly System.Windows.Forms.Timer _timer;

    public KioskForm(FlowLayoutPanel stepsSource, RichTextBox liveSource, FlowLayoutPanel tempSource)
    {
        Text = "DiagPC v" + MainForm.AppVersion + " — Diagnóstico em andamento";
        BackColor = Color.FromArgb(10, 20, 40);
        ForeColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        // KeyPreview lets the form see Escape even while the read-only text box or another child
        // has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = BackColor };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));

        // Esquerda: etapas
        var left = new Panel { Dock = DockStyle.Fill, BackColor = BackColor, Padding = new Padding(20) };
        var lblSteps = new Label
        {
            Text = "ETAPAS DO DIAGNÓSTICO",
            ForeColor = Color.FromArgb(120, 160, 220),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 30
        };
        _mirrorSteps = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // Adding the Fill panel before the Top label keeps the label at the top and gives the
        // remaining space to the list, because WinForms docks controls in reverse order of
        // addition.
        left.Controls.Add(_mirrorSteps);
        left.Controls.Add(lblSteps);

        // Direita: relatório ao vivo
        var right = new Panel { Dock = DockStyle.Fill, BackColor = BackColor, Padding = new Padding(20) };
        var lblLog = new Label
        {
            Text = "RELATÓRIO AO VIVO",
            ForeColor = Color.FromArgb(120, 160, 220),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 30
        };
        _mirrorLive = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(15, 30, 55),
            ForeColor = Color.FromArgb(200, 220, 240),
            Font = new Font("Consolas", 10)
        };
        right.Controls.Add(_mirrorLive);
        right.Controls.Add(lblLog);

        // Bottom: temperaturas (cards)
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = Color.FromArgb(15, 30, 55) };
        _mirrorTemps = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = bottom.BackColor,
            Padding = new Padding(16, 6, 16, 6),
            WrapContents = false,
        };
        bottom.Controls.Add(_mirrorTemps);

        // Footer
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(20, 40, 80) };
        var brand = new PictureBox { Image = Brand.Emblem, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 60, Padding = new Padding(12, 4, 4, 4) };
        _lblClock = new Label { ForeColor = Color.FromArgb(140, 170, 210), Font = new Font("Segoe UI", 10), Dock = DockStyle.Right, Width = 140, TextAlign = ContentAlignment.MiddleRight };
        var lblHint = new Label
        {
            Text = "ESC para voltar",
            ForeColor = Color.FromArgb(100, 130, 170),
            Font = new Font("Segoe UI", 8),
            Dock = DockStyle.Right,
            Width = 100,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 16, 0)
        };
        footer.Controls.Add(brand);
        footer.Controls.Add(lblHint);
        // Both hint and clock dock Right; the clock, added last, takes the far right edge and the
        // hint sits to its left.
        footer.Controls.Add(_lblClock);

        grid.Controls.Add(left, 0, 0);
        grid.Controls.Add(right, 1, 0);
        // The grid is added first so it fills what is left after the footer (docked at the very
        // bottom) and the temperature strip above it.
        Controls.Add(grid);
        Controls.Add(bottom);
        Controls.Add(footer);

        _timer = new System.Windows.Forms.Timer { Interval = 500 };
        // Mirror runs on the UI thread through this WinForms timer, so reading the source controls
        // needs no Invoke.
        _timer.Tick += (_, _) => Mirror(stepsSource, liveSource, tempSource);
        _timer.Start();
        // Runs once at once so the window has content before the first tick, 500 ms later.
        Mirror(stepsSource, liveSource, tempSource);
    }

    private void Mirror(FlowLayoutPanel steps, RichTextBox live, FlowLayoutPanel temps)
    {
        // Espelha etapas
        if (_mirrorSteps.Controls.Count != steps.Controls.Count)
        {
            // Any change in the number of steps throws away every copied card and rebuilds them
            // all. Each copy is a panel holding one label per child of the source card, taking its
            // text, colors, width, font and dock.
            _mirrorSteps.Controls.Clear();
            foreach (Control c in steps.Controls)
            {
                // The width is set again on every tick below, once the window has its size.
                var p = new Panel { Width = _mirrorSteps.Width - 20, Height = 60, BackColor = c.BackColor, Margin = new Padding(0, 0, 0, 6) };
                foreach (Control inner in c.Controls)
                {
                    p.Controls.Add(new Label
                    {
                        Text = inner.Text,
                        ForeColor = inner.ForeColor,
                        BackColor = inner.BackColor,
                        Width = inner.Width,
                        Font = inner.Font,
                        Dock = inner.Dock,
                        TextAlign = ContentAlignment.MiddleLeft
                    });
                }
                _mirrorSteps.Controls.Add(p);
            }
        }
        else
        {
            // With equal counts, cards are matched by index. Only the card's back color and width,
            // and the text and colors of its children, are refreshed; the inner loop stops at the
            // shorter child list.
            for (int i = 0; i < steps.Controls.Count; i++)
            {
                var src = steps.Controls[i];
                var dst = _mirrorSteps.Controls[i];
                // Each property is written only when it differs, so an idle tick does not repaint
                // every control.
                if (dst.BackColor != src.BackColor) dst.BackColor = src.BackColor;
                if (dst.Width != _mirrorSteps.Width - 20) dst.Width = _mirrorSteps.Width - 20;
                for (int j = 0; j < src.Controls.Count && j < dst.Controls.Count; j++)
                {
                    if (dst.Controls[j].Text != src.Controls[j].Text) dst.Controls[j].Text = src.Controls[j].Text;
                    if (dst.Controls[j].ForeColor != src.Controls[j].ForeColor) dst.Controls[j].ForeColor = src.Controls[j].ForeColor;
                    if (dst.Controls[j].BackColor != src.Controls[j].BackColor) dst.Controls[j].BackColor = src.Controls[j].BackColor;
                }
            }
        }

        // Espelha relatório
        string full = live.Text, mirror = _mirrorLive.Text;
        // If the source still begins with what is shown, only the new tail is appended. For
        // example, shown "abc" and source "abcdef" appends "def", while a source of "xyz" replaces
        // everything. Only plain text is copied, not the source's formatting.
        if (full.StartsWith(mirror, StringComparison.Ordinal))
        {
            if (full.Length > mirror.Length) _mirrorLive.AppendText(full[mirror.Length..]);
        }
        else
        {
            _mirrorLive.Text = full;
        }
        // Moves the caret to the end and scrolls there, so the newest report lines stay in view on
        // every tick.
        _mirrorLive.SelectionStart = _mirrorLive.TextLength;
        _mirrorLive.ScrollToCaret();

        // Espelha temperaturas (cards)
        if (_mirrorTemps.Controls.Count != temps.Controls.Count)
        {
            // Cards are rebuilt as fixed 150×62 labels, one per source card, whenever the count
            // changes.
            _mirrorTemps.Controls.Clear();
            foreach (Control c in temps.Controls)
            {
                string text = GetCardText(c, out Color fore, out Color back);
                _mirrorTemps.Controls.Add(new Label
                {
                    Text = text,
                    ForeColor = fore,
                    BackColor = back,
                    AutoSize = false,
                    Width = 150,
                    Height = 62,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI Emoji", 9, FontStyle.Bold),
                    Margin = new Padding(4)
                });
            }
        }
        else
        {
            for (int i = 0; i < temps.Controls.Count; i++)
            {
                // The cast holds because the count check above guarantees the copies were built as
                // Labels by the branch above.
                var mirrorLbl = (Label)_mirrorTemps.Controls[i];
                string text = GetCardText(temps.Controls[i], out Color fore, out Color back);
                if (mirrorLbl.Text != text) mirrorLbl.Text = text;
                if (mirrorLbl.ForeColor != fore) mirrorLbl.ForeColor = fore;
                if (mirrorLbl.BackColor != back) mirrorLbl.BackColor = back;
            }
        }

        // The clock refreshes on every tick, even when nothing else changed.
        _lblClock.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the ticks so Mirror no longer reads the source controls once this window is gone.
        _timer.Stop();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Flattens a source card into three lines: "comp", "temp" and "sensor", found by control name.
    /// The text color comes from the temp label and the background from the card. A missing comp or
    /// sensor label leaves its line empty.
    /// </summary>
    internal static string GetCardText(Control c, out Color fore, out Color back)
    {
        if (c is Panel p)
        {
            if (p.Controls["temp"] is Label t)
            {
                fore = t.ForeColor;
                back = p.BackColor;
                return $"{p.Controls["comp"]?.Text}\n{t.Text}\n{p.Controls["sensor"]?.Text}";
            }
        }
        // Any control that is not a panel with a "temp" label is copied by its own text and
        // colors.
        fore = c.ForeColor;
        back = c.BackColor;
        return c.Text;
    }
}
