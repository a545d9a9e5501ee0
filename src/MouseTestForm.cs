/*
 * Tracks whether left, right and middle clicks, the wheel and movement have each happened, and
 * turns the matching grid label green through Mark. It keeps mouse-down times for each button and
 * writes a warning to _lblWarn when clicks on one button come too close together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiagPC;

public class MouseTestForm : Form
{
    /// <summary>
    /// Set only by Mark; once all five are true, the final OK note is added.
    /// </summary>
    private bool _left, _right, _middle, _wheel, _move;
    private readonly Label _lblWarn;
    private readonly Dictionary<string, Label> _marks = new();
    /// <summary>
    /// Only ever appended to; the 1500 ms window is applied when reading.
    /// </summary>
    private readonly Dictionary<MouseButtons, List<long>> _clickTimes = new();   // detecta chattering

    public MouseTestForm()
    {
        Text = "Teste de Mouse — clique e role dentro da área";
        Width = 640; Height = 480; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f); BackColor = Color.FromArgb(245, 246, 248);

        var area = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(20) };
        _lblWarn = new Label { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(178, 34, 34), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Text = "" };

        var grid = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 90, ColumnCount = 5 };
        for (int i = 0; i < 5; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        // Each label starts with a "—" second line that Mark replaces; key is the name Mark looks
        // up.
        void Add(string key, string label, int col) { var l = new Label { Text = label + "\n—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray }; _marks[key] = l; grid.Controls.Add(l, col, 0); }
        Add("left", "Clique Esq.", 0); Add("right", "Clique Dir.", 1); Add("middle", "Botão Meio", 2);
        Add("wheel", "Scroll", 3); Add("move", "Movimento", 4);

        // detecta chattering: cliques absurdamente próximos no mesmo botão
        area.MouseDown += (_, e) => {
            long now = Environment.TickCount64;
            if (!_clickTimes.TryGetValue(e.Button, out var times)) _clickTimes[e.Button] = times = new List<long>();
            times.Add(now);
            var recent = times.Where(t => now - t < 1500).ToList();
            // Needs three clicks within 1.5 s; e.g. clicks at 0, 30 and 400 give gaps of 30 and
            // 370, so minGap 30 < 50 sets the warning. Buttons other than left, right and middle
            // are timed but mark nothing.
            if (recent.Count >= 3)
            {
                long minGap = recent.Skip(1).Select((t, i) => t - recent[i]).Min();
                if (minGap < 50) _lblWarn.Text = $"⚠ Botão {e.Button} registrou cliques a {minGap}ms — " +
                                                $"provável chattering (duplo clique involuntário). Troque o mouse.";
            }
            if (e.Button == MouseButtons.Left) Mark("left", "Clique Esq.");
            if (e.Button == MouseButtons.Right) Mark("right", "Clique Dir.");
            if (e.Button == MouseButtons.Middle) Mark("middle", "Botão Meio");
        };
        area.MouseWheel += (_, _) => Mark("wheel", "Scroll");
        area.MouseMove += (_, _) => Mark("move", "Movimento");

        var done = new Button { Text = "Concluir teste", Dock = DockStyle.Bottom, Height = 44 };
        done.Click += (_, _) => Close();
        // No Mono a roda do mouse vai para o controle com foco (este botão), não para a área.
        done.MouseWheel += (_, _) => Mark("wheel", "Scroll");

        // The Fill area, added first, takes what remains; done, added last, sits at the very
        // bottom, with _lblWarn and then the grid above it.
        Controls.Add(area); Controls.Add(grid); Controls.Add(_lblWarn); Controls.Add(done);
    }

    private void Mark(string key, string label)
    {
        switch (key) { case "left": _left = true; break; case "right": _right = true; break;
            case "middle": _middle = true; break; case "wheel": _wheel = true; break; case "move": _move = true; break; }
        _marks[key].Text = label + "\nOK ✓"; _marks[key].ForeColor = Color.FromArgb(30, 130, 30);
        // Mark first rewrites its own label, so each move clears the suffix and it is appended
        // again; the EndsWith check keeps it from stacking when another item is marked after move
        // is done.
        if (_left && _right && _middle && _wheel && _move && !_marks["move"].Text.EndsWith(" — Mouse OK!")) _marks["move"].Text += " — Mouse OK!";
    }
}
